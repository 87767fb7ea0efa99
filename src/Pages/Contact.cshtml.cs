/*
 * Model for a static contact page; GET only renders the view.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Website.Pages
{
    public class ContactModel : PageModel
    {
        public void OnGet()
        {
        }
    }
}
