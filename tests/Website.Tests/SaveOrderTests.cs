/*
 * Posts orders straight to /SaveOrder and checks the reply and the Orders sheet in
 * App_Data/sample.xlsx, written under a fresh site's content root per test. Order builds the body
 * Checkout posts, with two products whose cart prices match the catalogue's, and other tests vary
 * the addresses or the ProductPrices settings.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using OfficeOpenXml;

namespace Website.Tests;

public class SaveOrderTests : IDisposable
{
    private readonly SiteFactory site = new();

    public void Dispose() => site.Dispose();

    /// <summary>An order as Checkout.cshtml posts it.</summary>
    public static object Order(string fullName = "Ana Cruz", string shippingAddress = "1 Main St", string billingAddress = "1 Main St") => new
    {
        fullName,
        phoneNumber = "555-0100",
        email = "ana@example.com",
        shippingAddress,
        billingAddress,
        paymentMethod = "Facebook Messenger",
        region = "US",
        products = new[]
        {
            new { name = "Blue Bottle", price = 49.5m, quantity = 2 },
            new { name = "Red Bottle", price = 20m, quantity = 1 }
        }
    };

    [Fact]
    public async Task PostedOrderIsSavedIntoAWorkbook()
    {
        var response = await site.CreateClient().PostAsJsonAsync("/SaveOrder", Order());

        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(body.GetProperty("success").GetBoolean());
        // The id is 32 uppercase hex digits, and exactly one workbook exists anywhere under the
        // content root.
        Assert.Matches("^[0-9A-F]{32}$", body.GetProperty("orderId").GetString());
        Assert.Single(Directory.GetFiles(site.ContentRoot, "*.xlsx", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task BodyThatIsNotJsonIsRefused()
    {
        var response = await site.CreateClient().PostAsync("/SaveOrder", new StringContent("not json", Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Invalid order data format", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Opens the workbook afresh on each call; row 1 holds headers and the first order sits in row
    /// 2.
    /// </summary>
    private ExcelRange SavedCells() =>
        new ExcelPackage(new FileInfo(Path.Combine(site.ContentRoot, "App_Data", "sample.xlsx"))).Workbook.Worksheets["Orders"].Cells;

    private async Task<ExcelRange> SavedRowAsync(object order)
    {
        await site.CreateClient().PostAsJsonAsync("/SaveOrder", order);
        return SavedCells();
    }

    [Fact]
    public async Task BillingLinesOfTheShippingTextGoToTheBillingColumn()
    {
        // With billing empty, the line marked BILLING: moves to column 6 without its marker, and
        // the other lines stay in column 7 joined by a newline.
        var cells = await SavedRowAsync(Order(shippingAddress: "1 Ship St\nBILLING: 2 Bill Ave\n3 Ship Rd", billingAddress: ""));

        Assert.Equal("2 Bill Ave", cells[2, 6].Text);
        Assert.Equal("1 Ship St\n3 Ship Rd", cells[2, 7].Text);
    }

    [Fact]
    public async Task EachAddressLandsInItsOwnColumnAndTheTotalIsSummed()
    {
        var cells = await SavedRowAsync(Order(shippingAddress: "1 Ship St", billingAddress: "2 Bill Ave"));

        Assert.Equal("2 Bill Ave", cells[2, 6].Text);
        Assert.Equal("1 Ship St", cells[2, 7].Text);
        // 119 is 2 × 49.50 + 20, summed from the products, and row 1 column 12 holds the Status
        // header.
        Assert.Equal(119d, cells[2, 10].Value);
        Assert.Equal("Status", cells[1, 12].Text);
    }

    [Fact]
    public async Task TheCatalogueNotTheCartPricesTheOrder()
    {
        // The price went up after the shopper put the bottles in the cart
        site.Settings["ProductPrices:Blue_Bottle.png"] = "55";

        // Blue_Bottle.png names the product Blue Bottle once the extension goes and the underscore
        // becomes a space; the total is 2 × 55 + 20 = 130.
        var cells = await SavedRowAsync(Order());

        Assert.Equal("Blue Bottle (x2) - $55.00, Red Bottle (x1) - $20.00", cells[2, 9].Text);
        Assert.Equal(130d, cells[2, 10].Value);
    }

    [Fact]
    public async Task AProductWithNoPriceIsRefused()
    {
        site.Settings.Remove("ProductPrices:Red_Bottle.png");

        var response = await site.CreateClient().PostAsJsonAsync("/SaveOrder", Order());

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("No price is set for Red Bottle.", await response.Content.ReadAsStringAsync());
        // The refusal comes before any write, so no workbook file exists.
        Assert.Empty(Directory.GetFiles(site.ContentRoot, "*.xlsx", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task OrdersPostedAtOnceAreAllSaved()
    {
        // Off the test's own context, the site serves requests side by side, as it does when started
        var client = await Task.Run(() => site.CreateClient());
        var names = Enumerable.Range(1, 10).Select(number => $"Shopper {number}").ToList();

        // Each post must end in its own row: rows 2 to 11 are compared sorted, since the order of
        // completion varies.
        await Task.WhenAll(names.Select(name => client.PostJsonAsync("/SaveOrder", Order(name))));

        var cells = SavedCells();
        Assert.Equal(names.Order(), Enumerable.Range(2, 10).Select(row => cells[row, 3].Text).Order());
    }
}
