/*
 * Model for the terms of use page; GET only renders the view.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Website.Pages
{
    public class TermsOfUseModel : PageModel
    {
        public void OnGet()
        {
        }
    }
}
