/*
 * Runs the site on a real loopback port and drives its pages in headless Chromium, checking the
 * cart script's arithmetic, the checkout form's validation and the admin page's buttons end to
 * end. The constructor writes image files and their prices into the site's settings before the
 * server starts, then launches a browser that can resolve only 127.0.0.1. Results are read from
 * the DOM, from alerts and, for saved orders, straight from the workbook under the content root.
 */
using System.Net;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using OfficeOpenXml;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Support.UI;

namespace Website.Tests;

/// <summary>The pages' scripts in headless Chromium, against the site on a loopback port with images of the test's own.</summary>
public class BrowserTests : IDisposable
{
    private readonly SiteFactory site = new();
    private readonly string previousDirectory = Directory.GetCurrentDirectory();
    /// <summary>
    /// A throwaway profile per instance, deleted in Dispose after the browser has quit.
    /// </summary>
    private readonly string userDataDirectory = Directory.CreateTempSubdirectory("chromium-").FullName;
    private readonly string baseUrl;
    private readonly ChromeDriver driver;
    private readonly WebDriverWait wait;

    public BrowserTests()
    {
        // ProductPrices is keyed by file name, and ProductCatalog turns Alpha.png into the product
        // name Alpha, so empty files are enough.
        var images = Directory.CreateDirectory(Path.Combine(site.ContentRoot, "wwwroot", "images")).FullName;
        File.WriteAllBytes(Path.Combine(images, "Alpha.png"), []);
        File.WriteAllBytes(Path.Combine(images, "Beta.png"), []);
        site.Settings["ProductPrices:Alpha.png"] = "30";
        site.Settings["ProductPrices:Beta.png"] = "20";
        // Port 0 lets the system pick a free port; the real address is read back from the server's
        // addresses feature once it has started.
        site.UseKestrel(options => options.Listen(IPAddress.Loopback, 0));
        site.StartServer();
        baseUrl = site.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // The current directory is process-wide; Dispose puts it back.
        Directory.SetCurrentDirectory(site.ContentRoot);

        var options = new ChromeOptions { BinaryLocation = "/usr/bin/chromium" };
        options.AddArguments("--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
            "--disable-background-networking", "--disable-component-update", "--disable-sync",
            $"--user-data-dir={userDataDirectory}", "--host-resolver-rules=MAP * ~NOTFOUND , EXCLUDE 127.0.0.1");
        driver = new ChromeDriver(ChromeDriverService.CreateDefaultService("/usr/bin", "chromedriver"), options);
        wait = new WebDriverWait(driver, TimeSpan.FromSeconds(10));
        // Until keeps polling through these: no alert yet, or a row the page's script replaced
        // between finding and reading it.
        wait.IgnoreExceptionTypes(typeof(NoAlertPresentException), typeof(StaleElementReferenceException));
    }

    public void Dispose()
    {
        // The browser quits first so its profile directory is free to delete last.
        driver.Quit();
        Directory.SetCurrentDirectory(previousDirectory);
        site.Dispose();
        Directory.Delete(userDataDirectory, recursive: true);
    }

    private void Open(string path) => driver.Navigate().GoToUrl(baseUrl + path);

    private string Text(string id) => driver.FindElement(By.Id(id)).Text;

    private IReadOnlyList<IWebElement> Rows(string selector) => driver.FindElements(By.CssSelector(selector));

    private string AcceptAlert()
    {
        var alert = wait.Until(d => d.SwitchTo().Alert());
        var text = alert.Text;
        alert.Accept();
        return text;
    }

    private IWebElement Quantity(int row) => Rows(".cart-item")[row].FindElement(By.CssSelector(".quantity-input-cart"));

    [Fact]
    public void ShopperFillsTheCartAndChecksOut()
    {
        Open("/Products");
        foreach (var name in new[] { "Alpha", "Alpha", "Beta" })
        {
            driver.FindElement(By.CssSelector($"button[data-name='{name}']")).Click();
        }
        // Alpha is added twice and Beta once; the message names the last product added.
        Assert.Equal("Beta was added to your cart.", Text("cartMessage"));

        Open("/Cart");
        Assert.Equal(["Alpha", "Beta"], Rows(".cart-item-name").Select(item => item.Text));
        Assert.Equal("2", Quantity(0).GetDomProperty("value"));

        // The second quantity button on the first row raises Alpha from 2 to 3.
        Rows(".cart-item")[0].FindElements(By.CssSelector(".quantity-btn-cart"))[1].Click();
        Assert.Equal("3", Quantity(0).GetDomProperty("value"));

        Quantity(0).SendKeys(Keys.Control + "a");
        // Typing 0 and leaving the field brings the quantity back up to 1.
        Quantity(0).SendKeys("0" + Keys.Tab);
        Assert.Equal("1", Quantity(0).GetDomProperty("value"));

        Rows(".cart-item-remove")[1].Click();
        Assert.True(driver.FindElement(By.Id("confirmModal")).Displayed);
        // Removal waits on the confirm dialog: both rows stay until confirmBtn is clicked.
        Assert.Equal(2, Rows(".cart-item").Count);
        driver.FindElement(By.Id("confirmBtn")).Click();
        Assert.Equal(["Alpha"], Rows(".cart-item-name").Select(item => item.Text));
        // One Alpha at 30 gives a subtotal of 30, and 15 shipping makes 45.
        Assert.Equal(("$30.00", "$15.00", "$45.00"), (Text("subtotal"), Text("shipping"), Text("total")));

        driver.FindElement(By.CssSelector("#regionSelect option[value='PH']")).Click();
        Assert.Equal("₱1,680 per bottle", Rows(".cart-item-price")[0].Text);
        // In pesos the same cart shows 1,680 for the bottle and 840 shipping, 1,680 + 840 = 2,520
        // in all.
        Assert.Equal(("₱840", "₱2,520"), (Text("shipping"), Text("total")));

        driver.FindElement(By.Id("checkoutBtn")).Click();
        wait.Until(d => d.Url.StartsWith(baseUrl + "/Checkout?cart="));
        driver.FindElement(By.Id("fullName")).SendKeys("Ana Cruz");
        driver.FindElement(By.Id("email")).SendKeys("ana@example");
        driver.FindElement(By.Id("phoneNumber")).SendKeys("555-0100");
        driver.FindElement(By.Id("shippingAddress")).SendKeys("1 Main St");
        driver.FindElement(By.Id("submitBtn")).Click();
        // The email has no domain ending yet, so the form refuses it with an alert and no workbook
        // is written.
        Assert.Equal("Please fill in all required fields correctly.", AcceptAlert());
        var workbook = new FileInfo(Path.Combine(site.ContentRoot, "App_Data", "sample.xlsx"));
        Assert.False(workbook.Exists);

        driver.FindElement(By.Id("email")).SendKeys(".com");
        driver.FindElement(By.Id("submitBtn")).Click();
        // The Messenger tab opens in front, which pauses this page's fade-in: its class says the window shows
        wait.Until(d => d.FindElement(By.Id("orderSuccessModal")).GetDomProperty("className")!.Contains("show"));
        // A completed order empties the guest cart kept in localStorage.
        Assert.Null(driver.ExecuteScript("return localStorage.getItem('cart_guest')"));
        var cells = new ExcelPackage(workbook).Workbook.Worksheets["Orders"].Cells;
        // Row 2 is the first order under the header; column 10 holds the total as a number, 30 for
        // one Alpha.
        Assert.Equal(("Ana Cruz", "Alpha (x1) - $30.00", 30d), (cells[2, 3].Text, cells[2, 9].Text, cells[2, 10].Value));
    }

    [Fact]
    public async Task AdminManagesTheOrdersOnThePage()
    {
        var http = site.CreateClient();
        await http.PostJsonAsync("/SaveOrder", SaveOrderTests.Order("First Buyer"));
        await http.PostJsonAsync("/SaveOrder", SaveOrderTests.Order("Second Buyer"));

        Open("/AdminLogin");
        driver.FindElement(By.Id("username")).SendKeys("YOUR_ADMIN_USERNAME");
        driver.FindElement(By.Id("password")).SendKeys("YOUR_ADMIN_PASSWORD");
        driver.FindElement(By.CssSelector(".btn-login")).Click();
        wait.Until(d => d.Url == baseUrl + "/Admin");
        var names = Rows(".order-row td:nth-child(3)").Select(cell => cell.Text).ToList();
        // Names are compared sorted, since the page's row order is not fixed here; names[0] keeps
        // the first shown row's name.
        Assert.Equal(["First Buyer", "Second Buyer"], names.Order());

        Rows(".order-row")[0].FindElement(By.XPath(".//button[text()='Complete']")).Click();
        Assert.Equal("Order completed successfully.", AcceptAlert());
        // The status cell changes after the alert is accepted, so the test waits for it.
        wait.Until(_ => Rows(".order-status")[0].Text == "Complete");

        Rows(".order-row")[0].FindElement(By.XPath(".//button[text()='Cancel']")).Click();
        Assert.Equal("Order canceled successfully.", AcceptAlert());
        wait.Until(_ => Rows(".order-status")[0].Text == "Canceled");

        // Selects only the second shown row, so the first, names[0], must be the one left.
        Rows(".order-select")[1].Click();
        driver.FindElement(By.XPath("//button[text()='Delete selected']")).Click();
        Assert.Equal("1 order(s) deleted successfully.", AcceptAlert());
        wait.Until(_ => Rows(".order-row").Count == 1);
        Assert.Equal(names[0], Rows(".order-row td:nth-child(3)")[0].Text);

        driver.FindElement(By.XPath("//button[text()='Clear all']")).Click();
        // Clear all raises two dialogs: the first is accepted unchecked, the second reports the
        // result.
        AcceptAlert();
        Assert.Equal("All orders cleared successfully.", AcceptAlert());
        wait.Until(_ => Rows(".order-row").Count == 0);
    }
}
