/*
 * Records an order posted as JSON into the Orders sheet of App_Data/sample.xlsx, the workbook that
 * Checkout's PayPal path also writes. The body is read raw, deserialized case-insensitively, and
 * each product is repriced from ProductCatalog. Under the OrderWorkbook lock, the file is probed
 * for exclusive access with retries, then EPPlus appends a formatted row. Success returns JSON
 * with the new order id; every failure returns a 400 with a message.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using OfficeOpenXml;
using System.Text;
using System.Text.Json;

namespace Website.Pages
{
    /// <summary>
    /// With antiforgery validation off, a JSON post without a token still reaches OnPostAsync.
    /// </summary>
    [IgnoreAntiforgeryToken]
    public class SaveOrderModel : PageModel
    {
        private readonly IConfiguration _configuration;
        private readonly IWebHostEnvironment _environment;
        private readonly ILogger<SaveOrderModel> _logger;

        public SaveOrderModel(IConfiguration configuration, IWebHostEnvironment environment, ILogger<SaveOrderModel> logger)
        {
            _configuration = configuration;
            _environment = environment;
            _logger = logger;
            // This is a static, process-wide EPPlus setting, assigned again each time the model is
            // constructed.
            ExcelPackage.LicenseContext = LicenseContext.Commercial;
        }

        /// <summary>
        /// Inner catches cover the workbook write, and outer catches cover parsing and everything
        /// else. Each failure path logs and returns success false.
        /// </summary>
        public async Task<IActionResult> OnPostAsync()
        {
            try
            {
                // Read raw JSON from request body
                string json;
                // The body is read directly instead of model-bound, so the raw JSON can be logged
                // when it deserializes to null.
                using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    json = await reader.ReadToEndAsync();
                }
                
                // Case-insensitive matching lets camelCase fields from the page bind to the
                // PascalCase properties.
                var orderData = JsonSerializer.Deserialize<OrderDataRequest>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                
                // A literal JSON null yields null here; malformed JSON throws a JsonException
                // instead, which the outer catch handles.
                if (orderData == null)
                {
                    _logger.LogError("Failed to deserialize order data. JSON: {Json}", json);
                    return BadRequest(new { success = false, message = "Invalid order data. Could not parse request." });
                }
                
                _logger.LogInformation("Received order: FullName='{FullName}', Payment='{Payment}', Products={Count}", 
                    orderData.FullName, orderData.PaymentMethod, orderData.Products?.Count ?? 0);

                // Each product is priced from the catalogue, whatever price the cart sent
                foreach (var product in orderData.Products)
                {
                    // An unknown product name rejects the order before the file is touched.
                    var price = ProductCatalog.PriceOf(_configuration, product.Name);
                    if (price == null)
                    {
                        return BadRequest(new { success = false, message = $"No price is set for {product.Name}." });
                    }
                    // The client's price is replaced, so the products text and the total below use
                    // catalogue prices only.
                    product.Price = price.Value;
                }

                var excelPath = Path.Combine(_environment.ContentRootPath, "App_Data", "sample.xlsx");
                var directory = Path.GetDirectoryName(excelPath);
                
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory!);
                }

                // Held until the handler returns. Checkout's SaveOrderToExcel takes the same lock
                // before it opens the file.
                using var workbookWriter = await OrderWorkbook.LockAsync();
                FileInfo fileInfo = new FileInfo(excelPath);
                // Existence is checked once; a file that does not exist yet skips the
                // exclusive-open probe entirely.
                bool fileExists = fileInfo.Exists;

                // Check if file is locked (being used by Excel or another process)
                int maxRetries = 3;
                int retryCount = 0;
                bool fileLocked = false;
                
                // Up to three tries to open the file with FileShare.None, and any success clears
                // fileLocked. Each IOException counts one attempt and waits 500 ms, then 1000 ms,
                // before tries two and three, with no wait after the third.
                while (retryCount < maxRetries)
                {
                    try
                    {
                        if (fileExists)
                        {
                            // Try to open the file to check if it's locked
                            using (var testStream = new FileStream(excelPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                            {
                                testStream.Close();
                            }
                        }
                        fileLocked = false;
                        break;
                    }
                    catch (IOException)
                    {
                        retryCount++;
                        fileLocked = true;
                        if (retryCount < maxRetries)
                        {
                            _logger.LogWarning("Excel file is locked, retrying... (attempt {RetryCount}/{MaxRetries})", retryCount, maxRetries);
                            await Task.Delay(500 * retryCount); // Backoff: 500ms, 1s
                        }
                    }
                }
                
                // Still true only when all three opens threw IOException.
                if (fileLocked)
                {
                    _logger.LogError("Excel file is locked after {MaxRetries} attempts. Please close Excel if the file is open.", maxRetries);
                    return BadRequest(new { 
                        success = false, 
                        message = "The order file is currently in use. Please close Excel if it's open and try again." 
                    });
                }

                try
                {
                    // A FileInfo for a missing file gives an empty workbook, which SaveAsync then
                    // creates on disk.
                    using (var package = new ExcelPackage(fileInfo))
                    {
                        ExcelWorksheet worksheet;

                        // Check if worksheet exists, if not create it with headers
                        if (package.Workbook.Worksheets.Count == 0 || !package.Workbook.Worksheets.Any(w => w.Name == "Orders"))
                        {
                            // Runs when no sheet is named exactly Orders. The header row is bold,
                            // gray-filled and underlined with a thin border.
                            worksheet = package.Workbook.Worksheets.Add("Orders");
                            
                            // Headers
                            var headers = new[]
                            {
                                "Order Number", "Date", "Full Name", "Phone Number", "Email", "Billing Address", 
                                "Shipping Address", "Payment Method", "Products", "Total Amount", "Region", "Status"
                            };

                            for (int i = 0; i < headers.Length; i++)
                            {
                                worksheet.Cells[1, i + 1].Value = headers[i];
                                worksheet.Cells[1, i + 1].Style.Font.Bold = true;
                                worksheet.Cells[1, i + 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                                worksheet.Cells[1, i + 1].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightGray);
                                worksheet.Cells[1, i + 1].Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                            }

                            // Auto-fit columns
                            worksheet.Cells.AutoFitColumns();
                        }
                        else
                        {
                            worksheet = package.Workbook.Worksheets["Orders"];
                        }

                        // Generate unique order ID (GUID)
                        string orderId = Guid.NewGuid().ToString("N").ToUpper(); // Full 32-character GUID without hyphens

                        // Find next row
                        int nextRow = worksheet.Dimension?.Rows ?? 1;
                        // Dimension is null on an empty sheet, so the first order lands on row 2.
                        // With a header and five orders, Rows is 6 and the new row is 7.
                        nextRow++; // Start after headers

                        // Separate billing and shipping addresses
                        string billingAddress = "";
                        string shippingAddress = "";
                        
                        // Example: "12 Oak St\nBILLING: 9 Elm Rd" gives billing "9 Elm Rd" and
                        // shipping "12 Oak St". In this branch the separate BillingAddress field
                        // is ignored.
                        if (orderData.ShippingAddress.Contains("BILLING: "))
                        {
                            // The form prefixes billing addresses with "BILLING: "
                            // and orderData.ShippingAddress contains ALL addresses joined by newline
                            // So we need to split them:
                            // - Lines starting with "BILLING: " go to billing column
                            // - All other lines (including lines without prefix) go to shipping column
                            var allAddresses = orderData.ShippingAddress.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                            
                            foreach (var addr in allAddresses)
                            {
                                var trimmedAddr = addr.Trim();
                                // The prefix test runs after Trim, so leading spaces do not stop a
                                // match. Substring(9) drops exactly the nine characters of
                                // "BILLING: ".
                                if (trimmedAddr.StartsWith("BILLING: "))
                                {
                                    // Remove "BILLING: " prefix for billing column
                                    var billingAddr = trimmedAddr.Substring(9).Trim();
                                    // A bare prefix line with nothing after it adds nothing to
                                    // billing.
                                    if (!string.IsNullOrEmpty(billingAddr))
                                    {
                                        billingAddress += (string.IsNullOrEmpty(billingAddress) ? "" : "\n") + billingAddr;
                                    }
                                }
                                else
                                {
                                    // All non-prefixed addresses go to shipping
                                    shippingAddress += (string.IsNullOrEmpty(shippingAddress) ? "" : "\n") + trimmedAddr;
                                }
                            }
                        }
                        else if (!string.IsNullOrEmpty(orderData.BillingAddress))
                        {
                            // With separate fields, each is trimmed and stored as given.
                            billingAddress = orderData.BillingAddress.Trim();
                            shippingAddress = orderData.ShippingAddress.Trim();
                        }
                        else
                        {
                            // Fallback: use shipping address for both
                            billingAddress = orderData.ShippingAddress.Trim();
                            shippingAddress = orderData.ShippingAddress.Trim();
                        }

                        // Format products
                        var productsText = string.Join(", ", orderData.Products.Select(p => 
                            $"{p.Name} (x{p.Quantity}) - ${p.Price:F2}"));
                        
                        // Calculate total
                        var totalAmount = orderData.Products.Sum(p => p.Price * p.Quantity);

                        // Write data
                        worksheet.Cells[nextRow, 1].Value = orderId;
                        // UTC timestamp, given a date-time display format on the next line.
                        worksheet.Cells[nextRow, 2].Value = DateTime.UtcNow;
                        worksheet.Cells[nextRow, 2].Style.Numberformat.Format = "yyyy-mm-dd hh:mm:ss";
                        worksheet.Cells[nextRow, 3].Value = orderData.FullName;
                        worksheet.Cells[nextRow, 4].Value = orderData.PhoneNumber;
                        worksheet.Cells[nextRow, 5].Value = orderData.Email;
                        worksheet.Cells[nextRow, 6].Value = billingAddress;
                        worksheet.Cells[nextRow, 7].Value = shippingAddress;
                        worksheet.Cells[nextRow, 8].Value = orderData.PaymentMethod;
                        worksheet.Cells[nextRow, 9].Value = productsText;
                        // The total is recomputed from catalogue prices, for example 25.00 x2 plus
                        // 10.00 x1 gives 60.00. It is displayed with a currency format.
                        worksheet.Cells[nextRow, 10].Value = totalAmount;
                        worksheet.Cells[nextRow, 10].Style.Numberformat.Format = "$#,##0.00";
                        // Region falls back to US when the JSON omits it. Column 12, Status, is
                        // left empty.
                        worksheet.Cells[nextRow, 11].Value = orderData.Region;
                        
                        // Set wrap text for address columns to display line breaks
                        worksheet.Cells[nextRow, 6].Style.WrapText = true;
                        worksheet.Cells[nextRow, 7].Style.WrapText = true;

                        // Set row height based on number of address lines (auto-adjust)
                        var billingLines = billingAddress.Split('\n').Length;
                        var shippingLines = shippingAddress.Split('\n').Length;
                        // An empty address still splits into one element, so each count is at
                        // least one.
                        var maxAddressLines = Math.Max(billingLines, Math.Max(shippingLines, 1)); // At least 1 line
                        
                        // Set row height: base height of 15 + (lines * 15) for more space
                        // Maximum height of 150 to prevent extremely tall rows
                        var calculatedHeight = 15 + (maxAddressLines * 15);
                        // Height is 15 plus 15 per address line, capped at 150: three lines give
                        // 60, and nine or more give 150.
                        worksheet.Row(nextRow).Height = Math.Min(calculatedHeight, 150);
                        // Marks the row height as set explicitly, so it keeps the value computed
                        // above.
                        worksheet.Row(nextRow).CustomHeight = true;

                        // Set custom column widths instead of AutoFit (to support large addresses)
                        // Column F (Billing Address) and G (Shipping Address) - wider for address text
                        worksheet.Column(6).Width = 50; // Billing Address column
                        worksheet.Column(7).Width = 50; // Shipping Address column
                        
                        // Auto-fit other columns (A-E, H-K) but limit width to prevent very wide columns
                        var columnsToAutoFit = new[] { 1, 2, 3, 4, 5, 8, 9, 10, 11 };
                        // Columns 6 and 7 are left out so their fixed width of 50 stays. Every
                        // other written column is autofit on each save and then capped at 60.
                        foreach (var colIndex in columnsToAutoFit)
                        {
                            var column = worksheet.Column(colIndex);
                            column.AutoFit();
                            // Limit maximum width to 60 characters to prevent extremely wide columns
                            if (column.Width > 60)
                            {
                                column.Width = 60;
                            }
                        }

                        // Nothing reaches disk until this save, so an exception before it leaves
                        // the file unchanged.
                        await package.SaveAsync();
                        _logger.LogInformation("Order saved successfully: {OrderId}", orderId);

                        return new JsonResult(new { success = true, orderId = orderId });
                    }
                }
                catch (IOException ioEx)
                {
                    // An IOException during the write, such as another program opening the file
                    // after the probe, becomes the close-Excel message.
                    _logger.LogError(ioEx, "File access error while saving Excel order");
                    return BadRequest(new { 
                        success = false, 
                        message = "Cannot save order: The Excel file is currently open or locked by another program. Please close Excel and try again." 
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error saving Excel order");
                    return BadRequest(new { success = false, message = $"Error saving order: {ex.Message}" });
                }
            }
            catch (JsonException jsonEx)
            {
                // Malformed JSON lands here, and the parser's message is returned to the caller.
                _logger.LogError(jsonEx, "JSON deserialization error");
                return BadRequest(new { success = false, message = $"Invalid order data format: {jsonEx.Message}" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error in SaveOrder");
                return BadRequest(new { success = false, message = $"Unexpected error: {ex.Message}" });
            }
        }

        /// <summary>
        /// Shape of the posted body. ShippingAddress may carry every address, with billing lines
        /// marked by the "BILLING: " prefix handled above.
        /// </summary>
        public class OrderDataRequest
        {
            public string FullName { get; set; } = string.Empty;
            public string PhoneNumber { get; set; } = string.Empty;
            public string Email { get; set; } = string.Empty;
            public string ShippingAddress { get; set; } = string.Empty;
            public string BillingAddress { get; set; } = string.Empty;
            public string PaymentMethod { get; set; } = string.Empty;
            public string Region { get; set; } = "US";
            /// <summary>
            /// Prices sent by the client are overwritten from the catalogue before any use.
            /// </summary>
            public List<ProductItem> Products { get; set; } = new();
        }

        /// <summary>
        /// A nested type, distinct from the Website.Pages.ProductItem used by Checkout; inside this
        /// class, an unqualified ProductItem refers to this one.
        /// </summary>
        public class ProductItem
        {
            public string Name { get; set; } = string.Empty;
            public decimal Price { get; set; }
            public int Quantity { get; set; }
        }
    }
}
