/*
 * Runs Checkout's Stripe and PayPal handlers against PaymentStandIn, started on its own loopback
 * port before each test and disposed after it. Configure writes only the payment settings a test
 * enables, pointed at that port, and then creates the client. PayPal orders are approved through
 * PaymentStandIn's approve route with a separate client, as a buyer would, and the saved row is
 * read back from the workbook.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using OfficeOpenXml;

namespace Website.Tests;

/// <summary>Checkout's payment handlers, against the payment stand-in on a loopback port of the test's own.</summary>
public class PaymentTests : IAsyncLifetime
{
    private readonly SiteFactory site = new();
    /// <summary>
    /// Port 0 gets a free port; Urls.First() gives the bound address only once InitializeAsync has
    /// started it.
    /// </summary>
    private readonly WebApplication standIn = PaymentStandIn.Program.Build(["--urls", "http://127.0.0.1:0"]);
    private HttpClient client = null!;

    public async Task InitializeAsync() => await standIn.StartAsync();

    public async Task DisposeAsync()
    {
        await standIn.DisposeAsync();
        site.Dispose();
    }

    /// <summary>
    /// Must run after the start, which fixes the address, and before CreateClient builds the site
    /// on these settings.
    /// </summary>
    private void Configure(bool stripe = false, bool payPal = false)
    {
        if (stripe)
        {
            site.Settings["PaymentSettings:Stripe:SecretKey"] = "sk_test_stand_in";
            // With ApiBase set, Program.cs routes the Stripe library to this address with this
            // key.
            site.Settings["PaymentSettings:Stripe:ApiBase"] = standIn.Urls.First();
        }
        if (payPal)
        {
            site.Settings["PaymentSettings:PayPal:ClientId"] = "client-id";
            site.Settings["PaymentSettings:PayPal:ClientSecret"] = "client-secret";
            site.Settings["PaymentSettings:PayPal:BaseUrl"] = standIn.Urls.First();
        }
        client = site.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    /// <summary>An order from a cart filled before Blue Bottle's price rose to the catalogue's 49.50.</summary>
    private static readonly object PayPalOrder = new
    {
        fullName = "Ana Cruz",
        email = "ana@example.com",
        phoneNumber = "555-0100",
        shippingAddress = "1 Main St",
        billingAddress = "1 Main St",
        products = new[] { new { name = "Blue Bottle", price = 40m, quantity = 2 } },
        totalAmount = 80m
    };

    private async Task<string> RedirectOfPayPalReturnAsync(string query)
    {
        var response = await client.GetAsync("/Checkout?handler=PayPalReturn" + query);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // The location is URL-decoded so error messages compare as plain text.
        return WebUtility.UrlDecode(response.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task PaymentIntentNeedsAStripeKey()
    {
        Configure();

        var answer = await client.PostJsonAsync("/Checkout?handler=CreatePaymentIntent", new { amount = 1999 });

        // No Stripe settings at all, so the handler answers an error instead of calling out.
        Assert.Equal("Stripe is not configured", answer.GetProperty("error").GetString());
    }

    [Fact]
    public async Task PaymentIntentAnswersTheClientSecretOfTheStandIn()
    {
        Configure(stripe: true);

        var answer = await client.PostJsonAsync("/Checkout?handler=CreatePaymentIntent", new { amount = 1999 });

        var clientSecret = answer.GetProperty("clientSecret").GetString()!;
        // PaymentStandIn builds both parts from GUIDs in N format, 32 lowercase hex digits each,
        // around pi_ and _secret_.
        Assert.Matches("^pi_[0-9a-f]{32}_secret_[0-9a-f]{32}$", clientSecret);
    }

    [Fact]
    public async Task PayPalOrderNeedsCredentials()
    {
        Configure();

        var answer = await client.PostJsonAsync("/Checkout?handler=CreatePayPalOrder", PayPalOrder);

        Assert.False(answer.GetProperty("success").GetBoolean());
        Assert.Equal("PayPal is not configured", answer.GetProperty("error").GetString());
    }

    [Fact]
    public async Task PayPalOrderIsCapturedOnlyOnceApproved()
    {
        Configure(payPal: true);
        // Without a token in the query the handler redirects with an error before any PayPal call.
        Assert.Equal("/Checkout?error=Missing payment token", await RedirectOfPayPalReturnAsync(""));

        var order = await client.PostJsonAsync("/Checkout?handler=CreatePayPalOrder", PayPalOrder);
        Assert.True(order.GetProperty("success").GetBoolean());
        var orderId = order.GetProperty("orderId").GetString()!;
        // The approve link is passed on as PaymentStandIn wrote it, from its own scheme and host.
        Assert.Equal($"{standIn.Urls.First()}/checkoutnow?token={orderId}", order.GetProperty("approveUrl").GetString());

        // Before approval the capture answers 422, so no order is saved and the workbook is not
        // created.
        Assert.Equal("/Checkout?error=Payment was not completed", await RedirectOfPayPalReturnAsync($"&token={orderId}"));
        var workbook = new FileInfo(Path.Combine(site.ContentRoot, "App_Data", "sample.xlsx"));
        Assert.False(workbook.Exists);

        using var buyer = new HttpClient();
        (await buyer.PostAsync($"{standIn.Urls.First()}/stand-in/approve/{orderId}", null)).EnsureSuccessStatusCode();
        Assert.Equal($"/Checkout?success=paypal&orderId={orderId}", await RedirectOfPayPalReturnAsync($"&token={orderId}"));
        var cells = new ExcelPackage(workbook).Workbook.Worksheets["Orders"].Cells;
        // The saved price is the catalogue's 49.50, not the cart's 40: 2 × 49.50 = 99 rather than
        // 80.
        Assert.Equal(["Ana Cruz", "PayPal", "Blue Bottle (x2) - $49.50", "99"], new[] { 3, 8, 9, 10 }.Select(column => cells[2, column].Text));
        // The order is saved once.
        Assert.Null(cells[3, 3].Value);
    }

    [Fact]
    public async Task PayPalReturnInANewSessionStillSavesTheCapturedOrder()
    {
        Configure(payPal: true);
        var orderId = (await client.PostJsonAsync("/Checkout?handler=CreatePayPalOrder", PayPalOrder)).GetProperty("orderId").GetString()!;
        using var buyer = new HttpClient();
        (await buyer.PostAsync($"{standIn.Urls.First()}/stand-in/approve/{orderId}", null)).EnsureSuccessStatusCode();

        // The session ended while the buyer was at PayPal
        client = site.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        // The new client carries no cookies from the first, yet the capture still saves every
        // column, so the row cannot rest on the earlier session.
        Assert.Equal($"/Checkout?success=paypal&orderId={orderId}", await RedirectOfPayPalReturnAsync($"&token={orderId}"));
        var cells = new ExcelPackage(new FileInfo(Path.Combine(site.ContentRoot, "App_Data", "sample.xlsx"))).Workbook.Worksheets["Orders"].Cells;
        Assert.Equal(["Ana Cruz", "1 Main St", "PayPal", "Blue Bottle (x2) - $49.50", "99"], new[] { 3, 7, 8, 9, 10 }.Select(column => cells[2, column].Text));
    }
}
