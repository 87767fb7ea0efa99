/*
 * Model for the order page; GET only renders the view.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Website.Pages
{
    public class OrderNowModel : PageModel
    {
        public void OnGet()
        {
        }
    }
}
