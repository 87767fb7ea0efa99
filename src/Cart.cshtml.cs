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
