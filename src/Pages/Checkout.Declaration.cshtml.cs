using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using System.ComponentModel.DataAnnotations;
using Stripe;
using Microsoft.AspNetCore.Http;

namespace Website.Pages
{
    public partial class CheckoutModel : PageModel
    {
    }
}
