/*
 * Takes checkout payments by two routes. The Stripe handler turns a posted amount in cents into a
 * PaymentIntent client secret. The PayPal route creates an order, sends the buyer to PayPal to
 * approve it, and captures it when PayPal redirects back. The create handler reprices each cart
 * line from ProductCatalog and keeps the repriced request in session under the PayPal order id.
 * The return handler reads that entry back by the returned token, or rebuilds the order from the
 * capture response, and appends it to the Orders sheet of App_Data/sample.xlsx, the workbook
 * SaveOrder also writes.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Stripe;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using OfficeOpenXml;

namespace Website.Pages;

[IgnoreAntiforgeryToken]
public partial class CheckoutModel : PageModel
{
    /// <summary>
    /// Source of every PaymentSettings value; handlers read keys from it per request rather than
    /// caching them in fields.
    /// </summary>
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Gives ContentRootPath, under which the order workbook lives in App_Data.
    /// </summary>
    private readonly IWebHostEnvironment _environment;
    private readonly ILogger<CheckoutModel> _logger;

    /// <summary>
    /// Only the publishable key is exposed to the page; it is an empty string, not null, when
    /// unset.
    /// </summary>
    public string StripePublishableKey { get; set; } = string.Empty;

    public CheckoutModel(IConfiguration configuration, IWebHostEnvironment environment, ILogger<CheckoutModel> logger)
    {
        _configuration = configuration;
        _environment = environment;
        _logger = logger;
        
        // Configure Stripe API key
        var stripeSecretKey = _configuration["PaymentSettings:Stripe:SecretKey"];
        // StripeConfiguration.ApiKey is static and shared by every request, so each construction
        // of this model sets it for the whole process; an empty key leaves whatever value was
        // there before.
        if (!string.IsNullOrEmpty(stripeSecretKey))
        {
            StripeConfiguration.ApiKey = stripeSecretKey;
        }
        
        // Load Stripe publishable key for client-side
        StripePublishableKey = _configuration["PaymentSettings:Stripe:PublishableKey"] ?? string.Empty;
    }

    public IActionResult OnGet()
    {
        return Page();
    }

    /// <summary>
    /// Returns JSON with either clientSecret, for client-side confirmation, or an error message.
    /// Failures still come back as a 200 JSON body, so the caller must look for the error property.
    /// </summary>
    public async Task<IActionResult> OnPostCreatePaymentIntentAsync([FromBody] PaymentIntentRequest request)
    {
        try
        {
            var stripeSecretKey = _configuration["PaymentSettings:Stripe:SecretKey"];
            // The key is checked again here so that missing configuration yields a JSON error
            // rather than a Stripe exception.
            if (string.IsNullOrEmpty(stripeSecretKey))
            {
                return new JsonResult(new { error = "Stripe is not configured" });
            }

            // Create PaymentIntent with amount in cents
            var options = new PaymentIntentCreateOptions
            {
                Amount = request.Amount, // Amount in cents
                Currency = "usd",
                PaymentMethodTypes = new List<string> { "card" },
                AutomaticPaymentMethods = new PaymentIntentAutomaticPaymentMethodsOptions
                {
                    Enabled = true,
                    AllowRedirects = "always"
                }
            };

            // A service built without a client uses the static StripeConfiguration.ApiKey set in
            // the constructor.
            var service = new PaymentIntentService();
            var paymentIntent = await service.CreateAsync(options);

            return new JsonResult(new { clientSecret = paymentIntent.ClientSecret });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating Stripe payment intent");
            // The exception message is passed back to the browser as the error text.
            return new JsonResult(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Creates a PayPal v2 order for the cart and returns its approval URL and id as JSON. The
    /// browser then goes to approveUrl, and after approval PayPal redirects to the PayPalReturn
    /// handler with the order id as token. Every outcome, failures included, is a 200 JSON body
    /// with success true or false.
    /// </summary>
    public async Task<IActionResult> OnPostCreatePayPalOrderAsync([FromBody] PayPalOrderRequest request)
    {
        try
        {
            // PayPal v2 Orders API - Create order using REST API
            var clientId = _configuration["PaymentSettings:PayPal:ClientId"];
            var clientSecret = _configuration["PaymentSettings:PayPal:ClientSecret"];
            var mode = _configuration["PaymentSettings:PayPal:Mode"] ?? "sandbox";
            
            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
            {
                return new JsonResult(new { success = false, error = "PayPal is not configured" });
            }

            // Each product is priced from the catalogue, whatever price the cart sent, and the total is theirs
            foreach (var product in request.Products)
            {
                // A product missing from the catalogue rejects the whole order before any PayPal
                // call.
                var price = ProductCatalog.PriceOf(_configuration, product.Name);
                if (price == null)
                {
                    return new JsonResult(new { success = false, error = $"No price is set for {product.Name}." });
                }
                // The client's price is overwritten in place, so both the session copy and the
                // order sent to PayPal carry catalogue prices.
                product.Price = price.Value;
            }
            // The total is recomputed from the repriced lines: for example, 25.00 x2 plus 10.00 x1
            // gives 60.00. amount.value and item_total below both come from this number, and the
            // item lines come from the same prices, so the three agree.
            request.TotalAmount = request.Products.Sum(p => p.Price * p.Quantity);

            // Determine PayPal API base URL
            var baseUrl = mode == "live" 
                ? "https://api-m.paypal.com" 
                : "https://api-m.sandbox.paypal.com";
            // A BaseUrl setting, when present, replaces the host chosen from mode. Any mode other
            // than exactly "live", including a missing one, selects sandbox.
            baseUrl = _configuration["PaymentSettings:PayPal:BaseUrl"] ?? baseUrl;

            // Get PayPal access token
            using var httpClient = new HttpClient();
            // Client id and secret go as HTTP Basic auth, the base64 of "id:secret", for the OAuth
            // client-credentials call.
            var authValue = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{clientId}:{clientSecret}"));
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authValue);

            var tokenRequest = new StringContent("grant_type=client_credentials", Encoding.UTF8, "application/x-www-form-urlencoded");
            var tokenResponse = await httpClient.PostAsync($"{baseUrl}/v1/oauth2/token", tokenRequest);
            var tokenContent = await tokenResponse.Content.ReadAsStringAsync();
            
            using var tokenDoc = JsonDocument.Parse(tokenContent);
            // The token response status is not checked. A body without access_token makes
            // GetProperty throw, and the outer catch turns that into a JSON error.
            var accessToken = tokenDoc.RootElement.GetProperty("access_token").GetString();

            if (string.IsNullOrEmpty(accessToken))
            {
                return new JsonResult(new { success = false, error = "Failed to get PayPal access token" });
            }

            // Create PayPal order
            httpClient.DefaultRequestHeaders.Clear();
            // Headers were cleared just above, so only the Bearer token remains. Prefer
            // return=representation asks PayPal for the full order, whose links are read below.
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            httpClient.DefaultRequestHeaders.Add("Prefer", "return=representation");

            // Build return URLs - redirect back to checkout to process after returning from PayPal
            var returnUrl = $"{Request.Scheme}://{Request.Host}/Checkout?handler=PayPalReturn";
            // Both URLs use the incoming request's scheme and host, so they follow whatever host
            // the site was reached on. The return URL lands on OnGetPayPalReturnAsync.
            var cancelUrl = $"{Request.Scheme}://{Request.Host}/Checkout";

            var orderData = new
            {
                intent = "CAPTURE",
                purchase_units = new[]
                {
                    new
                    {
                        // Each order gets a fresh reference id. custom_id carries the customer's
                        // full name, which CapturedOrder reads back when the session entry is
                        // gone.
                        reference_id = Guid.NewGuid().ToString(),
                        description = "CalteRen Order",
                        // Use customer's full name for PayPal (prominent display)
                        custom_id = request.FullName,
                        amount = new
                        {
                            currency_code = "USD",
                            value = request.TotalAmount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                            breakdown = new
                            {
                                item_total = new
                                {
                                    currency_code = "USD",
                                    value = request.TotalAmount.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                                }
                            }
                        },
                        items = request.Products.Select(p => new
                        {
                            name = p.Name,
                            description = p.Name,
                            sku = p.Name,
                            unit_amount = new
                            {
                                currency_code = "USD",
                                value = p.Price.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                            },
                            quantity = p.Quantity.ToString()
                        }).ToArray(),
                        shipping = new
                        {
                            name = new 
                            { 
                                full_name = request.PayPalName ?? request.FullName 
                            },
                            address = new 
                            { 
                                address_line_1 = request.ShippingAddress,
                                country_code = "US" 
                            }
                        }
                    }
                },
                application_context = new
                {
                    brand_name = "CalteRen",
                    landing_page = "BILLING",
                    shipping_preference = "SET_PROVIDED_ADDRESS",
                    user_action = "PAY_NOW",
                    return_url = returnUrl,
                    cancel_url = cancelUrl
                }
            };

            // Anonymous-type property names serialize as written, which gives PayPal's snake_case
            // field names directly.
            var orderJson = JsonSerializer.Serialize(orderData);
            var orderContent = new StringContent(orderJson, Encoding.UTF8, "application/json");

            var orderResponse = await httpClient.PostAsync($"{baseUrl}/v2/checkout/orders", orderContent);
            var orderResponseContent = await orderResponse.Content.ReadAsStringAsync();

            // The failing response body is logged, while the client only sees a generic message.
            if (!orderResponse.IsSuccessStatusCode)
            {
                _logger.LogError("PayPal order creation failed: {Response}", orderResponseContent);
                return new JsonResult(new { success = false, error = "Failed to create PayPal order" });
            }

            using var orderDoc = JsonDocument.Parse(orderResponseContent);
            // This id becomes the session key suffix and, after approval, the token query value
            // that PayPal sends back.
            var orderId = orderDoc.RootElement.GetProperty("id").GetString();
            
            // Get approve links from the response
            var links = orderDoc.RootElement.GetProperty("links").EnumerateArray();
            string? approveUrl = null;
            // Only the first link with rel "approve" is used; if there is none, approveUrl stays
            // null and the request fails below.
            foreach (var link in links)
            {
                if (link.GetProperty("rel").GetString() == "approve")
                {
                    approveUrl = link.GetProperty("href").GetString();
                    break;
                }
            }

            if (string.IsNullOrEmpty(approveUrl))
            {
                return new JsonResult(new { success = false, error = "Failed to get PayPal approval URL" });
            }

            // Store order data in session for later processing
            HttpContext.Session.SetString($"PayPalOrder_{orderId}", JsonSerializer.Serialize(request));

            // The repriced request was stored just above under PayPalOrder_{orderId};
            // OnGetPayPalReturnAsync reads it back and removes it after saving.
            return new JsonResult(new { success = true, approveUrl, orderId });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating PayPal order");
            return new JsonResult(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// PayPal redirects here after approval with the order id in the token query value. The handler
    /// repeats the configuration and token steps of the create handler, then captures the order. On
    /// COMPLETED it records the order in the workbook and redirects to Checkout with success
    /// values; otherwise it redirects with an error value.
    /// </summary>
    public async Task<IActionResult> OnGetPayPalReturnAsync()
    {
        try
        {
            var token = Request.Query["token"].ToString();
            if (string.IsNullOrEmpty(token))
            {
                return RedirectToPage("/Checkout", new { error = "Missing payment token" });
            }

            var clientId = _configuration["PaymentSettings:PayPal:ClientId"];
            var clientSecret = _configuration["PaymentSettings:PayPal:ClientSecret"];
            var mode = _configuration["PaymentSettings:PayPal:Mode"] ?? "sandbox";
            
            var baseUrl = mode == "live" 
                ? "https://api-m.paypal.com" 
                : "https://api-m.sandbox.paypal.com";
            // Same host rule as in the create handler: "live" picks the live host, anything else
            // sandbox, and BaseUrl overrides both.
            baseUrl = _configuration["PaymentSettings:PayPal:BaseUrl"] ?? baseUrl;

            // Get PayPal access token
            using var httpClient = new HttpClient();
            var authValue = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{clientId}:{clientSecret}"));
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authValue);

            var tokenRequest = new StringContent("grant_type=client_credentials", Encoding.UTF8, "application/x-www-form-urlencoded");
            var tokenResponse = await httpClient.PostAsync($"{baseUrl}/v1/oauth2/token", tokenRequest);
            var tokenContent = await tokenResponse.Content.ReadAsStringAsync();
            
            using var tokenDoc = JsonDocument.Parse(tokenContent);
            var accessToken = tokenDoc.RootElement.GetProperty("access_token").GetString();

            // Capture the order
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            httpClient.DefaultRequestHeaders.Add("Prefer", "return=representation");

            var captureContentBody = new StringContent(string.Empty, Encoding.UTF8, "application/json");
            // The capture is sent with an empty JSON body and is addressed by the order id taken
            // from the token query value.
            var captureResponse = await httpClient.PostAsync($"{baseUrl}/v2/checkout/orders/{token}/capture", captureContentBody);
            var captureContent = await captureResponse.Content.ReadAsStringAsync();

            if (captureResponse.IsSuccessStatusCode)
            {
                using var captureDoc = JsonDocument.Parse(captureContent);
                var status = captureDoc.RootElement.GetProperty("status").GetString();
                
                // Any other status, or a non-success HTTP response, falls through to the "not
                // completed" redirect without writing a row.
                if (status == "COMPLETED")
                {
                    // Get stored order data
                    var storedData = HttpContext.Session.GetString($"PayPalOrder_{token}");
                    // The session copy holds the contact details and catalogue prices from the
                    // create step.
                    if (!string.IsNullOrEmpty(storedData))
                    {
                        var request = JsonSerializer.Deserialize<PayPalOrderRequest>(storedData);
                        await SaveOrderToExcel(request!);
                        
                        // The entry is removed only after the row is saved, so a save that throws
                        // leaves it in place.
                        HttpContext.Session.Remove($"PayPalOrder_{token}");
                        
                        return RedirectToPage("/Checkout", new { success = "paypal", orderId = token });
                    }

                    // The session can end while the buyer is at PayPal: the captured order itself still holds what was ordered
                    await SaveOrderToExcel(CapturedOrder(captureDoc.RootElement));
                    return RedirectToPage("/Checkout", new { success = "paypal", orderId = token });
                }
            }

            return RedirectToPage("/Checkout", new { error = "Payment was not completed" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing PayPal return");
            // Any exception, including a failed workbook save after a completed capture, redirects
            // with the exception message as the error.
            return RedirectToPage("/Checkout", new { error = ex.Message });
        }
    }

    /// <summary>
    /// Appends one row to the Orders sheet and creates the sheet with its header row when absent.
    /// It follows the same twelve-column layout SaveOrder uses, with Payment Method fixed to PayPal
    /// and Region and Status left empty.
    /// </summary>
    private async Task SaveOrderToExcel(PayPalOrderRequest order)
    {
        var excelPath = Path.Combine(_environment.ContentRootPath, "App_Data", "sample.xlsx");
        // Creates App_Data if it is missing; an existing directory is left as is.
        Directory.CreateDirectory(Path.GetDirectoryName(excelPath)!);

        // The lock from OrderWorkbook.LockAsync stays held until this method returns, covering
        // load, append and save. SaveOrder takes the same lock before it opens the file.
        using var workbookWriter = await OrderWorkbook.LockAsync();
        // On a file that does not exist yet, the package starts as an empty workbook, and
        // SaveAsync creates the file.
        using var package = new ExcelPackage(new FileInfo(excelPath));
        var worksheet = package.Workbook.Worksheets["Orders"];
        if (worksheet == null)
        {
            worksheet = package.Workbook.Worksheets.Add("Orders");
            worksheet.Cells[1, 1].LoadFromArrays(new[] { new object[] { "Order Number", "Date", "Full Name", "Phone Number", "Email",
                "Billing Address", "Shipping Address", "Payment Method", "Products", "Total Amount", "Region", "Status" } });
        }

        // Dimension is null on an empty sheet, which gives row 2. Otherwise the new row follows
        // the last used one: a header plus three orders gives Rows 4 and nextRow 5.
        int nextRow = (worksheet.Dimension?.Rows ?? 1) + 1;
        // A new 32-character uppercase hex id without hyphens, separate from the PayPal order id.
        worksheet.Cells[nextRow, 1].Value = Guid.NewGuid().ToString("N").ToUpper();
        // The UTC time, displayed through the cell format as date and time.
        worksheet.Cells[nextRow, 2].Value = DateTime.UtcNow;
        worksheet.Cells[nextRow, 2].Style.Numberformat.Format = "yyyy-mm-dd hh:mm:ss";
        worksheet.Cells[nextRow, 3].Value = order.FullName;
        worksheet.Cells[nextRow, 4].Value = order.PhoneNumber;
        worksheet.Cells[nextRow, 5].Value = order.Email;
        worksheet.Cells[nextRow, 6].Value = order.BillingAddress;
        worksheet.Cells[nextRow, 7].Value = order.ShippingAddress;
        worksheet.Cells[nextRow, 8].Value = "PayPal";
        // All products are flattened into one text cell, for example "Item A (x2) - $25.00, Item B
        // (x1) - $10.00".
        worksheet.Cells[nextRow, 9].Value = string.Join(", ", order.Products.Select(p => $"{p.Name} (x{p.Quantity}) - ${p.Price:F2}"));
        // This is the total carried on the order, either recomputed in the create step or read
        // from PayPal's amount in the fallback.
        worksheet.Cells[nextRow, 10].Value = order.TotalAmount;

        await package.SaveAsync();
    }

    /// <summary>The order as PayPal's full representation of the capture holds it: what CreatePayPalOrder sent.</summary>
    private static PayPalOrderRequest CapturedOrder(JsonElement capture)
    {
        // Reads only the first purchase unit, the single unit the create step sends. Amount
        // strings such as "25.00" and quantities such as "2" are parsed with the invariant
        // culture, matching how they were sent. Email, phone and billing address are not in this
        // shape, so they stay empty.
        var unit = capture.GetProperty("purchase_units")[0];
        return new PayPalOrderRequest
        {
            FullName = unit.GetProperty("custom_id").GetString() ?? string.Empty,
            ShippingAddress = unit.GetProperty("shipping").GetProperty("address").GetProperty("address_line_1").GetString() ?? string.Empty,
            Products = unit.GetProperty("items").EnumerateArray().Select(item => new ProductItem
            {
                Name = item.GetProperty("name").GetString() ?? string.Empty,
                Price = decimal.Parse(item.GetProperty("unit_amount").GetProperty("value").GetString()!, CultureInfo.InvariantCulture),
                Quantity = int.Parse(item.GetProperty("quantity").GetString()!, CultureInfo.InvariantCulture)
            }).ToList(),
            TotalAmount = decimal.Parse(unit.GetProperty("amount").GetProperty("value").GetString()!, CultureInfo.InvariantCulture)
        };
    }
}

/// <summary>
/// Carries only an amount; nothing else from the cart reaches the Stripe handler.
/// </summary>
public class PaymentIntentRequest
{
    public long Amount { get; set; } // Amount in cents
}

/// <summary>
/// Bound from the JSON cart body, rewritten with catalogue prices and a computed total, then stored
/// in session as JSON and read back on return.
/// </summary>
public class PayPalOrderRequest
{
    /// <summary>
    /// Sent as custom_id to PayPal, and used as the shipping name when PayPalName is null.
    /// </summary>
    public string FullName { get; set; } = string.Empty;
    public string? PayPalName { get; set; } // PayPal account name (optional, separate from customer name)
    public string Email { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    /// <summary>
    /// Sent as PayPal address_line_1, with the country fixed to US.
    /// </summary>
    public string ShippingAddress { get; set; } = string.Empty;
    public string BillingAddress { get; set; } = string.Empty;
    public List<ProductItem> Products { get; set; } = new();
    /// <summary>
    /// Any value sent by the client is replaced by the computed total before use.
    /// </summary>
    public decimal TotalAmount { get; set; }
}

/// <summary>
/// Cart line used by the PayPal request; SaveOrder declares its own nested ProductItem with the
/// same shape.
/// </summary>
public class ProductItem
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Overwritten from ProductCatalog before any use.
    /// </summary>
    public decimal Price { get; set; }
    public int Quantity { get; set; }
}
