/*
 * Page model for the cart page, whose GET handler does nothing of its own.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Website.Pages
{
    public class CartModel : PageModel
    {
        public void OnGet()
        {
        }
    }
}
