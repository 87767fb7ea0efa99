/*
 * Serves the chatbot page; its GET handler only renders the view.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Website.Pages
{
    public class ChatbotModel : PageModel
    {
        public void OnGet()
        {
        }
    }
}
