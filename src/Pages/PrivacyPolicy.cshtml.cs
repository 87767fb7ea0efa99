/*
 * Model for the privacy policy page; GET only renders the view.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Website.Pages
{
    public class PrivacyPolicyModel : PageModel
    {
        public void OnGet()
        {
        }
    }
}
