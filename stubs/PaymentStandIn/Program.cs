// Stand-in for the Stripe and PayPal APIs that CheckoutModel's payment handlers call, billing services that cannot be
// reached here. It answers only those calls and takes no payment: a PaymentIntent waits for a payment method, and a
// PayPal order is approved only by a test's own call to POST /stand-in/approve/{id}, as a buyer would at PayPal.
// A capture asked for with Prefer: return=representation answers the order's purchase units as they were created.
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace PaymentStandIn;

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var accessTokens = new ConcurrentDictionary<string, bool>();
        var approvedOrders = new ConcurrentDictionary<string, bool>();
        var createdOrders = new ConcurrentDictionary<string, JsonNode?>();

        bool IsIssued(HttpRequest request) => accessTokens.ContainsKey(Credential(request, "Bearer") ?? string.Empty);

        // Stripe: create a PaymentIntent
        app.MapPost("/v1/payment_intents", async (HttpRequest request) =>
        {
            if (string.IsNullOrEmpty(Credential(request, "Bearer")))
            {
                return Results.Json(new { error = new { type = "invalid_request_error", message = "You did not provide an API key." } }, statusCode: 401);
            }

            var form = await request.ReadFormAsync();
            var id = "pi_" + NewId();
            return Results.Json(new
            {
                id,
                @object = "payment_intent",
                amount = long.Parse(form["amount"].ToString()),
                currency = form["currency"].ToString(),
                status = "requires_payment_method",
                client_secret = $"{id}_secret_{NewId()}"
            });
        });

        // PayPal: an access token for a client id and secret
        app.MapPost("/v1/oauth2/token", (HttpRequest request) =>
        {
            var basic = Credential(request, "Basic");
            var clientIdAndSecret = basic == null ? [] : Encoding.UTF8.GetString(Convert.FromBase64String(basic)).Split(':', 2);
            if (clientIdAndSecret.Length != 2 || clientIdAndSecret.Any(string.IsNullOrEmpty))
            {
                return Results.Json(new { error = "invalid_client", error_description = "Client Authentication failed" }, statusCode: 401);
            }

            var accessToken = NewId();
            accessTokens[accessToken] = true;
            return Results.Json(new { access_token = accessToken, token_type = "Bearer", expires_in = 32400 });
        });

        // PayPal: create an order, to be approved by the buyer
        app.MapPost("/v2/checkout/orders", async (HttpRequest request) =>
        {
            if (!IsIssued(request))
            {
                return Results.Unauthorized();
            }

            var id = NewId()[..17].ToUpperInvariant();
            approvedOrders[id] = false;
            createdOrders[id] = (await JsonNode.ParseAsync(request.Body))?["purchase_units"];
            var approveUrl = $"{request.Scheme}://{request.Host}/checkoutnow?token={id}";
            return Results.Json(new { id, status = "CREATED", links = new[] { new { rel = "approve", href = approveUrl, method = "GET" } } }, statusCode: 201);
        });

        app.MapGet("/checkoutnow", () => Results.Text("This payment stand-in takes no payment."));

        // PayPal: capture an order, which only an approved one allows
        app.MapPost("/v2/checkout/orders/{id}/capture", (HttpRequest request, string id) =>
        {
            if (!IsIssued(request))
            {
                return Results.Unauthorized();
            }

            if (!approvedOrders.TryGetValue(id, out var approved) || !approved)
            {
                return Results.Json(new { name = "UNPROCESSABLE_ENTITY", details = new[] { new { issue = "ORDER_NOT_APPROVED" } } }, statusCode: 422);
            }

            return request.Headers["Prefer"] == "return=representation"
                ? Results.Json(new { id, status = "COMPLETED", purchase_units = createdOrders[id] }, statusCode: 201)
                : Results.Json(new { id, status = "COMPLETED" }, statusCode: 201);
        });

        // For tests alone: approve an order, as a buyer would at PayPal
        app.MapPost("/stand-in/approve/{id}", (string id) =>
        {
            if (!approvedOrders.ContainsKey(id))
            {
                return Results.NotFound();
            }

            approvedOrders[id] = true;
            return Results.Ok();
        });

        return app;
    }

    private static string? Credential(HttpRequest request, string scheme) =>
        AuthenticationHeaderValue.TryParse(request.Headers.Authorization.ToString(), out var header) && header.Scheme == scheme ? header.Parameter : null;

    private static string NewId() => Guid.NewGuid().ToString("N");
}
