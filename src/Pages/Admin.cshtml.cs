/*
 * Backs an admin page that lists customer orders kept as rows of the first worksheet in
 * App_Data/sample.xlsx, and lets an admin delete, complete, cancel or clear them through JSON POST
 * handlers. The GET path checks the IsAdmin session value and reads the sheet into Orders. Each
 * POST handler checks that same value and holds the object from OrderWorkbook.LockAsync for its
 * whole run. It then reopens the workbook and rebuilds the order list with the same columns,
 * blank-name filter and date sort the loader uses, maps the client's list positions back to sheet
 * rows, edits them and writes the file back. Reads and writes retry up to three times with
 * doubling delays when the file is held by another process. The positions a client sends pick the
 * intended rows only if the sheet has not changed since the page was rendered.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using OfficeOpenXml;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace Website.Pages
{
    /// <summary>
    /// Applies antiforgery validation to non-GET requests, so the JSON POST handlers below are
    /// rejected before they run unless the request carries a valid token.
    /// </summary>
    [AutoValidateAntiforgeryToken]
    public class AdminModel : PageModel
    {
        /// <summary>
        /// Used only for ContentRootPath, the base of the fixed workbook path that every handler
        /// and the loader build.
        /// </summary>
        private readonly IWebHostEnvironment _environment;
        private readonly ILogger<AdminModel> _logger;

        /// <summary>
        /// Starts empty so the page can render when the file is missing or unreadable; only
        /// LoadOrdersFromExcel fills it, and the POST handlers never touch it because they return
        /// JSON.
        /// </summary>
        public List<OrderViewModel> Orders { get; set; } = new List<OrderViewModel>();
        /// <summary>
        /// Set only on the GET path, for read failures; the POST handlers report errors in their
        /// JSON instead.
        /// </summary>
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Set for the non-error cases of a missing or empty workbook, so the view can tell "no
        /// data yet" apart from a failure.
        /// </summary>
        public string? InfoMessage { get; set; }

        /// <summary>
        /// Besides storing injected services, assigns EPPlus's static license context, a
        /// process-wide setting that is reassigned on every page construction, so it is in place
        /// before any handler opens a package.
        /// </summary>
        public AdminModel(IWebHostEnvironment environment, ILogger<AdminModel> logger)
        {
            _environment = environment;
            _logger = logger;
            
            // Set EPPlus license context
            ExcelPackage.LicenseContext = LicenseContext.Commercial;
        }

        /// <summary>
        /// Unauthenticated visitors are redirected to the login page; otherwise the orders are
        /// loaded and the page renders, with load problems shown through ErrorMessage or
        /// InfoMessage rather than thrown.
        /// </summary>
        public IActionResult OnGet()
        {
            // Check admin authentication
            var isAdmin = HttpContext.Session.GetString("IsAdmin");
            // The session value must be exactly "true"; a session without the key yields null and
            // fails this check.
            if (isAdmin != "true")
            {
                return RedirectToPage("/AdminLogin");
            }

            // Runs synchronously, and on lock retries it sleeps 500 ms and then 1000 ms, so a
            // locked file can hold this request for about 1.5 seconds before the error message is
            // set.
            LoadOrdersFromExcel();
            return Page();
        }

        /// <summary>
        /// Razor Pages routes a POST with handler=DeleteRows here and binds the JSON body to the
        /// request; every outcome, failures included, is an HTTP 200 JSON object with success and
        /// message fields.
        /// </summary>
        public async Task<IActionResult> OnPostDeleteRowsAsync([FromBody] DeleteRowsRequest request)
        {
            // Check admin authentication
            var isAdmin = HttpContext.Session.GetString("IsAdmin");
            if (isAdmin != "true")
            {
                // Returns JSON rather than a redirect, so the calling script reads the failure
                // from the success field.
                return new JsonResult(new { success = false, message = "Unauthorized" });
            }

            // Any exception not matched by the inner lock filter ends in the outer catch,
            // including a null body, which fails at request.RowIndices, and EPPlus errors; those
            // are not retried.
            try
            {
                // The using declaration keeps this object alive until the method returns, so it
                // spans the existence check, every retry and the save.
                using var workbookWriter = await OrderWorkbook.LockAsync();
                var excelPath = Path.Combine(_environment.ContentRootPath, "App_Data", "sample.xlsx");
                var fileInfo = new FileInfo(excelPath);
                
                // Checked once before the retry loop; a missing file returns at once and is not
                // retried.
                if (!fileInfo.Exists)
                {
                    return new JsonResult(new { success = false, message = "Excel file not found" });
                }

                // Sort in descending order to delete from bottom to top
                var sortedIndices = request.RowIndices.OrderByDescending(x => x).ToList();

                // Three attempts with waits of 500 ms and then 1000 ms between them; the delay
                // doubles after each locked attempt.
                int maxRetries = 3;
                int retryDelay = 500;
                bool success = false;
                int deletedCount = 0;

                // Each attempt opens a fresh package, so edits from an attempt that failed while
                // saving are discarded rather than applied twice.
                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    try
                    {
                        using (var package = new ExcelPackage(fileInfo))
                        {
                            var worksheet = package.Workbook.Worksheets.FirstOrDefault();
                            // Dimension is null when the sheet has no used cells; this returns
                            // without retrying or saving.
                            if (worksheet == null || worksheet.Dimension == null)
                            {
                                return new JsonResult(new { success = false, message = "Excel file is empty" });
                            }

                            // First, load all orders with their row numbers to match displayed order
                            var allOrders = new List<(int rowNumber, OrderViewModel order)>();
                            // Row 1 is the header and End.Row is the last used row, so rows 2
                            // through End.Row are scanned.
                            for (int row = 2; row <= worksheet.Dimension.End.Row; row++)
                            {
                                // Rows with a blank column-3 name get no list position, so
                                // positions and sheet rows drift apart; for example, if row 3 is
                                // blank, row 4 holds position 1 before sorting.
                                var fullName = worksheet.Cells[row, 3].Value?.ToString() ?? "";
                                if (!string.IsNullOrWhiteSpace(fullName))
                                {
                                    // The whole model is built so that the Date text, the same
                                    // sort key the loader uses, orders this list; the row number
                                    // travels with it so a position can be turned back into a
                                    // sheet row.
                                    allOrders.Add((row, new OrderViewModel
                                    {
                                        FullName = fullName,
                                        PhoneNumber = worksheet.Cells[row, 4].Value?.ToString() ?? "",
                                        Date = worksheet.Cells[row, 2].Text,
                                        Product = worksheet.Cells[row, 9].Value?.ToString() ?? "",
                                        Address = worksheet.Cells[row, 7].Value?.ToString() ?? "",
                                        TotalAmount = worksheet.Cells[row, 10].Value?.ToString() ?? "",
                                        Status = worksheet.Cells[row, 12].Value?.ToString() ?? "Pending"
                                    }));
                                }
                            }

                            // Sort by date to match the display order
                            allOrders = allOrders.OrderByDescending(o => o.order.Date).ToList();

                            // Get the actual row numbers for the selected indices
                            var actualRowsToDelete = new List<int>();
                            // Positions outside 0 to Count-1 are skipped silently, so deletedCount
                            // can be lower than the number of indices sent; an empty list deletes
                            // nothing but still saves the file and reports 0.
                            foreach (var index in sortedIndices)
                            {
                                if (index >= 0 && index < allOrders.Count)
                                {
                                    // Turns a position in the date-sorted list into the sheet row
                                    // it came from.
                                    actualRowsToDelete.Add(allOrders[index].rowNumber);
                                }
                            }

                            // Delete rows from bottom to top to maintain row indices
                            var actualRowsDescending = actualRowsToDelete.OrderByDescending(x => x).ToList();
                            // Deleting shifts every lower row up by one, so rows go bottom first;
                            // for rows 3 and 5, deleting 5 first leaves 3 in place, whereas
                            // deleting 3 first would move the old row 5 to row 4.
                            foreach (var actualRow in actualRowsDescending)
                            {
                                worksheet.DeleteRow(actualRow);
                            }
                            // Counts the rows actually mapped and deleted, not the indices the
                            // client sent.
                            deletedCount = actualRowsDescending.Count;

                            // FileMode.Create truncates or creates the file at the same path, and
                            // the modified package is written in full; FileShare.ReadWrite lets
                            // other handles stay open on the file meanwhile.
                            using (var fileStream = new FileStream(excelPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                            {
                                await package.SaveAsAsync(fileStream);
                                // Flushes before the stream is disposed, so a write failure
                                // surfaces inside this attempt's try, where a lock error can still
                                // be retried.
                                await fileStream.FlushAsync();
                            }
                        }

                        // Reached only after the save returns; the break skips the remaining
                        // attempts.
                        success = true;
                        break;
                    }
                    catch (IOException ioEx) when (ioEx.Message.Contains("being used by another process") || ioEx.Message.Contains("locked") || ioEx.HResult == -2147024864)
                    {
                        // Reached only for IOExceptions whose message mentions another process or
                        // "locked", or that carry the HResult in the filter; other IOExceptions go
                        // to the outer catch without retry.
                        _logger.LogWarning("File is locked during delete (attempt {Attempt}/{MaxRetries})", attempt, maxRetries);
                        
                        if (attempt < maxRetries)
                        {
                            await Task.Delay(retryDelay);
                            // Doubles the wait, giving 500 ms before the second attempt and 1000
                            // ms before the third.
                            retryDelay *= 2;
                        }
                        else
                        {
                            // After the third locked attempt the handler gives up with this
                            // message, and the file keeps whatever state it had.
                            return new JsonResult(new { success = false, message = "Excel file is locked. Please close it and try again." });
                        }
                    }
                }

                if (success)
                {
                    return new JsonResult(new { success = true, message = $"{deletedCount} order(s) deleted successfully." });
                }
                else
                {
                    return new JsonResult(new { success = false, message = "Failed to delete orders after retries." });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting rows: {Message}", ex.Message);
                // The exception message is returned to the client after the "Error: " prefix.
                return new JsonResult(new { success = false, message = "Error: " + ex.Message });
            }
        }

        /// <summary>
        /// Same lock, reload, map and retry flow as DeleteRows, but it writes "Complete" into the
        /// status column of one row chosen by its list position.
        /// </summary>
        public async Task<IActionResult> OnPostCompleteOrderAsync([FromBody] CompleteOrderRequest request)
        {
            // Check admin authentication
            var isAdmin = HttpContext.Session.GetString("IsAdmin");
            if (isAdmin != "true")
            {
                return new JsonResult(new { success = false, message = "Unauthorized" });
            }

            try
            {
                // Held until the method returns, covering every retry and the save.
                using var workbookWriter = await OrderWorkbook.LockAsync();
                var excelPath = Path.Combine(_environment.ContentRootPath, "App_Data", "sample.xlsx");
                var fileInfo = new FileInfo(excelPath);
                
                if (!fileInfo.Exists)
                {
                    return new JsonResult(new { success = false, message = "Excel file not found" });
                }

                int maxRetries = 3;
                int retryDelay = 500;
                bool success = false;

                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    try
                    {
                        using (var package = new ExcelPackage(fileInfo))
                        {
                            var worksheet = package.Workbook.Worksheets.FirstOrDefault();
                            if (worksheet == null || worksheet.Dimension == null)
                            {
                                return new JsonResult(new { success = false, message = "Excel file is empty" });
                            }

                            // First, load all orders with their row numbers to match displayed order
                            var allOrders = new List<(int rowNumber, OrderViewModel order)>();
                            // Rebuilds the list with the same header skip, blank-name filter and
                            // date sort as the loader, so request.RowIndex refers to the same
                            // ordering the admin saw.
                            for (int row = 2; row <= worksheet.Dimension.End.Row; row++)
                            {
                                var fullName = worksheet.Cells[row, 3].Value?.ToString() ?? "";
                                if (!string.IsNullOrWhiteSpace(fullName))
                                {
                                    allOrders.Add((row, new OrderViewModel
                                    {
                                        FullName = fullName,
                                        PhoneNumber = worksheet.Cells[row, 4].Value?.ToString() ?? "",
                                        Date = worksheet.Cells[row, 2].Text,
                                        Product = worksheet.Cells[row, 9].Value?.ToString() ?? "",
                                        Address = worksheet.Cells[row, 7].Value?.ToString() ?? "",
                                        TotalAmount = worksheet.Cells[row, 10].Value?.ToString() ?? "",
                                        Status = worksheet.Cells[row, 12].Value?.ToString() ?? "Pending"
                                    }));
                                }
                            }

                            // Sort by date to match the display order
                            allOrders = allOrders.OrderByDescending(o => o.order.Date).ToList();

                            // Get the actual row number for the selected index
                            if (request.RowIndex >= 0 && request.RowIndex < allOrders.Count)
                            {
                                // RowIndex is a position from 0 to Count-1 in the date-sorted
                                // list; this recovers the sheet row it maps to.
                                var actualRowNumber = allOrders[request.RowIndex].rowNumber;
                                // Column 12 is the column the loader reads as Status; any earlier
                                // value, including "Canceled", is overwritten.
                                worksheet.Cells[actualRowNumber, 12].Value = "Complete";
                            }
                            else
                            {
                                // Returning here disposes the package without saving, so the file
                                // is left unchanged.
                                return new JsonResult(new { success = false, message = "Invalid row index" });
                            }

                            // Saving through a FileMode.Create stream replaces the whole file with
                            // the edited package.
                            using (var fileStream = new FileStream(excelPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                            {
                                await package.SaveAsAsync(fileStream);
                                await fileStream.FlushAsync();
                            }
                        }

                        success = true;
                        break;
                    }
                    catch (IOException ioEx) when (ioEx.Message.Contains("being used by another process") || ioEx.Message.Contains("locked") || ioEx.HResult == -2147024864)
                    {
                        // Only lock-type IOExceptions reach here; the same 500 ms then 1000 ms
                        // backoff applies.
                        _logger.LogWarning("File is locked during complete order (attempt {Attempt}/{MaxRetries})", attempt, maxRetries);
                        
                        if (attempt < maxRetries)
                        {
                            await Task.Delay(retryDelay);
                            retryDelay *= 2;
                        }
                        else
                        {
                            // The third locked attempt ends the handler here.
                            return new JsonResult(new { success = false, message = "Excel file is locked. Please close it and try again." });
                        }
                    }
                }

                if (success)
                {
                    return new JsonResult(new { success = true, message = "Order completed successfully." });
                }
                else
                {
                    return new JsonResult(new { success = false, message = "Failed to complete order after retries." });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error completing order: {Message}", ex.Message);
                // The exception text goes back to the client behind the "Error: " prefix.
                return new JsonResult(new { success = false, message = "Error: " + ex.Message });
            }
        }

        /// <summary>
        /// Same flow as CompleteOrder, writing "Canceled" instead, with the retry counter kept
        /// outside the loop.
        /// </summary>
        public async Task<IActionResult> OnPostCancelOrderAsync([FromBody] CancelOrderRequest request)
        {
            // Check admin authentication
            var isAdmin = HttpContext.Session.GetString("IsAdmin");
            if (isAdmin != "true")
            {
                return new JsonResult(new { success = false, message = "Unauthorized" });
            }

            try
            {
                using var workbookWriter = await OrderWorkbook.LockAsync();
                var excelPath = Path.Combine(_environment.ContentRootPath, "App_Data", "sample.xlsx");
                var fileInfo = new FileInfo(excelPath);
                
                if (!fileInfo.Exists)
                {
                    return new JsonResult(new { success = false, message = "Excel file not found" });
                }

                int maxRetries = 3;
                int retryDelay = 500;
                bool success = false;
                // Declared outside the while loop so the increment at its end drives the three
                // attempts.
                int attempt = 1;

                while (attempt <= maxRetries)
                {
                    try
                    {
                        using (var package = new ExcelPackage(fileInfo))
                        {
                            var worksheet = package.Workbook.Worksheets.FirstOrDefault();
                            if (worksheet == null || worksheet.Dimension == null)
                            {
                                return new JsonResult(new { success = false, message = "Excel file is empty" });
                            }

                            // First, load all orders with their row numbers to match displayed order
                            var allOrders = new List<(int rowNumber, OrderViewModel order)>();
                            // Same row scan and filter as the other handlers; the positions must
                            // line up with the loader's list.
                            for (int row = 2; row <= worksheet.Dimension.End.Row; row++)
                            {
                                var fullName = worksheet.Cells[row, 3].Value?.ToString() ?? "";
                                if (!string.IsNullOrWhiteSpace(fullName))
                                {
                                    allOrders.Add((row, new OrderViewModel
                                    {
                                        FullName = fullName,
                                        PhoneNumber = worksheet.Cells[row, 4].Value?.ToString() ?? "",
                                        Date = worksheet.Cells[row, 2].Text,
                                        Product = worksheet.Cells[row, 9].Value?.ToString() ?? "",
                                        Address = worksheet.Cells[row, 7].Value?.ToString() ?? "",
                                        TotalAmount = worksheet.Cells[row, 10].Value?.ToString() ?? "",
                                        Status = worksheet.Cells[row, 12].Value?.ToString() ?? "Pending"
                                    }));
                                }
                            }

                            // Sort by date to match the display order
                            allOrders = allOrders.OrderByDescending(o => o.order.Date).ToList();

                            // Get the actual row number for the selected index
                            if (request.RowIndex >= 0 && request.RowIndex < allOrders.Count)
                            {
                                // Maps the client's list position back to its sheet row.
                                var actualRowNumber = allOrders[request.RowIndex].rowNumber;
                                // Overwrites the status cell, including one already set to
                                // "Complete".
                                worksheet.Cells[actualRowNumber, 12].Value = "Canceled";
                            }
                            else
                            {
                                // Out-of-range positions return before any save, so the file is
                                // not touched.
                                return new JsonResult(new { success = false, message = "Invalid row index" });
                            }

                            // The whole edited package replaces the file through a truncating
                            // stream.
                            using (var fileStream = new FileStream(excelPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                            {
                                await package.SaveAsAsync(fileStream);
                                await fileStream.FlushAsync();
                            }
                        }

                        success = true;
                        break;
                    }
                    catch (IOException ioEx) when (ioEx.Message.Contains("being used by another process") || ioEx.Message.Contains("locked") || ioEx.HResult == -2147024864)
                    {
                        // Only lock-type IOExceptions are caught here; others reach the outer
                        // catch without retry.
                        _logger.LogWarning("File is locked during cancel order (attempt {Attempt}/{MaxRetries})", attempt, maxRetries);
                        
                        if (attempt < maxRetries)
                        {
                            await Task.Delay(retryDelay);
                            retryDelay *= 2;
                        }
                        else
                        {
                            return new JsonResult(new { success = false, message = "Excel file is locked. Please close it and try again." });
                        }
                    }
                    // Runs only after a caught lock with attempts left; the success path breaks
                    // before it and the final locked attempt returns.
                    attempt++;
                }

                if (success)
                {
                    return new JsonResult(new { success = true, message = "Order canceled successfully." });
                }
                else
                {
                    return new JsonResult(new { success = false, message = "Failed to cancel order after retries." });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error cancelling order: {Message}", ex.Message);
                return new JsonResult(new { success = false, message = "Error: " + ex.Message });
            }
        }

        /// <summary>
        /// Removes every data row and keeps the header; it takes no request body and does not need
        /// the date mapping.
        /// </summary>
        public async Task<IActionResult> OnPostClearAllAsync()
        {
            // Check admin authentication
            var isAdmin = HttpContext.Session.GetString("IsAdmin");
            if (isAdmin != "true")
            {
                return new JsonResult(new { success = false, message = "Unauthorized" });
            }

            try
            {
                // Held until the method returns, covering every retry and the save.
                using var workbookWriter = await OrderWorkbook.LockAsync();
                var excelPath = Path.Combine(_environment.ContentRootPath, "App_Data", "sample.xlsx");
                var fileInfo = new FileInfo(excelPath);
                
                if (!fileInfo.Exists)
                {
                    return new JsonResult(new { success = false, message = "Excel file not found" });
                }

                int maxRetries = 3;
                int retryDelay = 500;
                bool success = false;

                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    try
                    {
                        using (var package = new ExcelPackage(fileInfo))
                        {
                            var worksheet = package.Workbook.Worksheets.FirstOrDefault();
                            // A workbook with no sheets gets an "Orders" sheet, so the save still
                            // yields a workbook the loader can open, which then reports it as
                            // empty.
                            if (worksheet == null)
                            {
                                worksheet = package.Workbook.Worksheets.Add("Orders");
                            }

                            // Delete all rows except header (row 1)
                            if (worksheet.Dimension != null && worksheet.Dimension.End.Row > 1)
                            {
                                // The second argument is a row count: with End.Row = 10 this
                                // removes 9 rows, rows 2 through 10.
                                worksheet.DeleteRow(2, worksheet.Dimension.End.Row - 1);
                            }

                            using (var fileStream = new FileStream(excelPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                            {
                                await package.SaveAsAsync(fileStream);
                                await fileStream.FlushAsync();
                            }
                        }

                        success = true;
                        break;
                    }
                    catch (IOException ioEx) when (ioEx.Message.Contains("being used by another process") || ioEx.Message.Contains("locked") || ioEx.HResult == -2147024864)
                    {
                        // The same lock filter and backoff as the other handlers.
                        _logger.LogWarning("File is locked during clear all (attempt {Attempt}/{MaxRetries})", attempt, maxRetries);
                        
                        if (attempt < maxRetries)
                        {
                            await Task.Delay(retryDelay);
                            retryDelay *= 2;
                        }
                        else
                        {
                            // The third locked attempt ends the handler here.
                            return new JsonResult(new { success = false, message = "Excel file is locked. Please close it and try again." });
                        }
                    }
                }

                if (success)
                {
                    return new JsonResult(new { success = true, message = "All orders cleared successfully." });
                }
                else
                {
                    return new JsonResult(new { success = false, message = "Failed to clear orders after retries." });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error clearing all orders: {Message}", ex.Message);
                return new JsonResult(new { success = false, message = "Error: " + ex.Message });
            }
        }

        /// <summary>
        /// Fills Orders or sets one of the message properties and never throws; any failure outside
        /// the retry loop ends in the outer catch.
        /// </summary>
        private void LoadOrdersFromExcel()
        {
            try
            {
                var excelPath = Path.Combine(_environment.ContentRootPath, "App_Data", "sample.xlsx");
                var fileInfo = new FileInfo(excelPath);
                
                if (!fileInfo.Exists)
                {
                    // A missing file counts as "no orders yet" rather than an error.
                    InfoMessage = "Excel file not found. Orders will appear here once customers start placing orders.";
                    _logger.LogInformation("Excel file not found at: {Path}", excelPath);
                    return;
                }

                // Try to read the file multiple times with delays if locked
                int maxRetries = 3;
                // The waits here use Thread.Sleep, which blocks the request thread rather than
                // yielding it.
                int retryDelay = 500;
                bool success = false;

                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    try
                    {
                        // A new package on each attempt means a failed read leaves nothing behind
                        // to reuse.
                        using (var package = new ExcelPackage(fileInfo))
                        {
                            var worksheet = package.Workbook.Worksheets.FirstOrDefault();
                            
                            if (worksheet == null || worksheet.Dimension == null)
                            {
                                // Returns from inside the loop, so the !success check below is
                                // skipped and no error is shown.
                                InfoMessage = "Excel file is empty. No orders found.";
                                return;
                            }

                            // Skip header row (row 1), read data starting from row 2
                            var rowCount = worksheet.Dimension.End.Row;
                            // Reset on each attempt, so rows added before a failed read do not
                            // pile up across retries.
                            Orders = new List<OrderViewModel>();

                            // Starts at row 2 to skip the header.
                            for (int row = 2; row <= rowCount; row++)
                            {
                                var fullName = worksheet.Cells[row, 3].Value?.ToString() ?? "";
                                var phoneNumber = worksheet.Cells[row, 4].Value?.ToString() ?? "";
                                // Text is the cell's formatted display text, not its raw value;
                                // the sort below compares these strings, and the POST handlers
                                // sort on the same key so their positions match this list.
                                var date = worksheet.Cells[row, 2].Text;
                                var product = worksheet.Cells[row, 9].Value?.ToString() ?? "";
                                var address = worksheet.Cells[row, 7].Value?.ToString() ?? "";
                                var totalAmount = worksheet.Cells[row, 10].Value?.ToString() ?? "";
                                // An empty status cell reads as "Pending", the same default
                                // OrderViewModel carries.
                                var status = worksheet.Cells[row, 12].Value?.ToString() ?? "Pending";

                                // Only add rows with data (skip empty rows)
                                if (!string.IsNullOrWhiteSpace(fullName))
                                {
                                    Orders.Add(new OrderViewModel
                                    {
                                        FullName = fullName,
                                        PhoneNumber = phoneNumber,
                                        Date = date,
                                        Product = product,
                                        Address = address,
                                        TotalAmount = totalAmount,
                                        Status = status
                                    });
                                }
                            }

                            // Sort by date (newest first) - assuming date format is comparable
                            Orders = Orders.OrderByDescending(o => o.Date).ToList();
                        }

                        success = true;
                        break;
                    }
                    catch (IOException ioEx) when (ioEx.Message.Contains("being used by another process") || ioEx.Message.Contains("locked") || ioEx.HResult == -2147024864)
                    {
                        // The log records the delay that is about to be used: 500 ms on the first
                        // lock and 1000 ms on the second.
                        _logger.LogWarning("File is locked during read (attempt {Attempt}/{MaxRetries}). Waiting {Delay}ms...", attempt, maxRetries, retryDelay);
                        
                        if (attempt < maxRetries)
                        {
                            // Blocks the thread for the backoff period, then doubles it for the
                            // next attempt.
                            Thread.Sleep(retryDelay);
                            retryDelay *= 2; // Exponential backoff
                        }
                        else
                        {
                            // After the third locked attempt the page renders with this message
                            // and no orders.
                            ErrorMessage = "Unable to read Excel file. It may be open in another application. Please close it and refresh.";
                            _logger.LogError(ioEx, "Failed to read Excel file after retries");
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Unlike the POST handlers, this catch retries any other failure too, with
                        // the same backoff, and shows its message only on the last attempt.
                        _logger.LogError(ex, "Error reading Excel file (attempt {Attempt}): {Message}", attempt, ex.Message);
                        if (attempt == maxRetries)
                        {
                            ErrorMessage = "Error reading orders: " + ex.Message;
                            return;
                        }
                        Thread.Sleep(retryDelay);
                        retryDelay *= 2;
                    }
                }

                // Set only if the loop ends without a successful read and without one of the early
                // returns.
                if (!success)
                {
                    ErrorMessage = "Failed to load orders. Please try refreshing the page.";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading orders from Excel: {Message}", ex.Message);
                // Errors outside the retry loop, such as path construction, are shown here.
                ErrorMessage = "Error loading orders: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// One sheet row as display text; every field is a string exactly as read from the cells, and
    /// Status defaults to "Pending" to match the loader's fallback.
    /// </summary>
    public class OrderViewModel
    {
        public string FullName { get; set; } = string.Empty;
        public string PhoneNumber { get; set; } = string.Empty;
        public string Date { get; set; } = string.Empty;
        public string Product { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Quantity { get; set; } = string.Empty;
        public string Price { get; set; } = string.Empty;
        public string TotalAmount { get; set; } = string.Empty;
        public string Status { get; set; } = "Pending";
    }

    /// <summary>
    /// Body of the DeleteRows POST; the values are positions in the date-sorted order list, not
    /// sheet row numbers.
    /// </summary>
    public class DeleteRowsRequest
    {
        /// <summary>
        /// Defaults to an empty list when the JSON omits the property, which deletes nothing.
        /// </summary>
        public List<int> RowIndices { get; set; } = new List<int>();
    }

    /// <summary>
    /// Body of the CompleteOrder POST.
    /// </summary>
    public class CompleteOrderRequest
    {
        /// <summary>
        /// A position in the date-sorted list; if the JSON omits it, it binds to 0, the first order
        /// in that list.
        /// </summary>
        public int RowIndex { get; set; }
    }

    /// <summary>
    /// Body of the CancelOrder POST, with the same position rules as CompleteOrderRequest.
    /// </summary>
    public class CancelOrderRequest
    {
        /// <summary>
        /// Defaults to 0, the first listed order, when absent from the JSON.
        /// </summary>
        public int RowIndex { get; set; }
    }
}
