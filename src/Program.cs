/*
 * Sets up Razor Pages with an in-memory session store, optionally sends the Stripe library to
 * another API base, then builds the request pipeline and runs the site.
 */
using Stripe;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddRazorPages();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();

var app = builder.Build();

// A Stripe API base other than Stripe's own, such as the payment stand-in's
var stripeApiBase = app.Configuration["PaymentSettings:Stripe:ApiBase"];
if (!string.IsNullOrEmpty(stripeApiBase))
{
    var stripeSecretKey = app.Configuration["PaymentSettings:Stripe:SecretKey"];
    // The key goes both to the global ApiKey and into the client that carries apiBase; without an
    // ApiBase setting neither is set here.
    StripeConfiguration.ApiKey = stripeSecretKey;
    StripeConfiguration.StripeClient = new StripeClient(stripeSecretKey, apiBase: stripeApiBase);
}

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error");
}

app.UseStaticFiles();
app.UseRouting();
app.UseSession();
app.MapRazorPages();

app.Run();
