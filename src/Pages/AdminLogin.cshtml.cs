/*
 * Sets and clears the IsAdmin session flag that the admin page checks: a matching POST sets it to
 * "true" and redirects to /Admin, and a GET removes it.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Website.Pages
{
    public class AdminLoginModel : PageModel
    {
        /// <summary>
        /// Bound from the posted form only, since BindProperty does not bind on GET by default.
        /// </summary>
        [BindProperty]
        public string Username { get; set; } = string.Empty;

        [BindProperty]
        public string Password { get; set; } = string.Empty;

        public string? ErrorMessage { get; set; }
        public string? SuccessMessage { get; set; }

        /// <summary>
        /// Opening this page by GET removes the flag, which logs the admin out.
        /// </summary>
        public void OnGet()
        {
            // Clear any existing admin session
            HttpContext.Session.Remove("IsAdmin");
        }

        public IActionResult OnPost()
        {
            // Simple hardcoded authentication
            if (Username == "YOUR_ADMIN_USERNAME" && Password == "YOUR_ADMIN_PASSWORD")
            {
                // Set admin session
                HttpContext.Session.SetString("IsAdmin", "true");
                return RedirectToPage("/Admin");
            }
            else
            {
                // A failed login re-renders the form with this message and leaves the session flag
                // unset.
                ErrorMessage = "Invalid username or password. Please try again.";
                return Page();
            }
        }
    }
}
