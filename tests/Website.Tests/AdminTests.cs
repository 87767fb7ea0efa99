/*
 * Drives the admin page over HTTP against a fresh site per test: orders go in through /SaveOrder,
 * a client signs in, and assertions read the returned HTML or the JSON the handlers answer. Each
 * test class instance owns its own SiteFactory and disposes it, so workbooks do not carry over
 * between tests. Row order is found from where each name first appears in the page.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Website.Tests;

public class AdminTests : IDisposable
{
    private readonly SiteFactory site = new();

    public void Dispose() => site.Dispose();

    /// <summary>
    /// Posts one order per name, in the given order, then signs the same client in, so handler
    /// calls on the returned client act on exactly those rows.
    /// </summary>
    private async Task<HttpClient> AdminWithOrdersAsync(params string[] names)
    {
        var client = site.CreateClient();
        foreach (var name in names)
        {
            await client.PostJsonAsync("/SaveOrder", SaveOrderTests.Order(name));
        }
        await client.SignInAsync();
        return client;
    }

    /// <summary>The names of the orders /Admin shows, in the order it shows them.</summary>
    private static async Task<List<string>> ShownNamesAsync(HttpClient client, params string[] names)
    {
        var page = await client.GetStringAsync("/Admin");
        // Keeps only the names found in the page and sorts them by first occurrence, so no name
        // may appear in the page ahead of its own row; with three names shown as B, A, C the
        // result is [B, A, C].
        return names.Where(page.Contains).OrderBy(name => page.IndexOf(name)).ToList();
    }

    [Fact]
    public async Task SavedOrderShowsOnAdmin()
    {
        var client = site.CreateClient();
        var saved = await client.PostJsonAsync("/SaveOrder", SaveOrderTests.Order(shippingAddress: "1 Main St", billingAddress: "9 Bill Ave"));
        Assert.True(saved.GetProperty("success").GetBoolean());
        Assert.NotEmpty(saved.GetProperty("orderId").GetString()!);

        await client.SignInAsync();
        var page = await client.GetStringAsync("/Admin");

        Assert.Contains("<td>Ana Cruz</td>", page);
        Assert.Contains("<td>555-0100</td>", page);
        Assert.Contains("<td>1 Main St</td>", page);
        Assert.Contains("<td>Blue Bottle (x2) - $49.50, Red Bottle (x1) - $20.00</td>", page);
        // 119 is 2 × 49.50 + 20.00, the sum of the two line items.
        Assert.Contains("<td>119</td>", page);
        Assert.Contains("class=\"order-status\">Pending<", page);
        Assert.Matches(@"<td>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}</td>", page);
    }

    [Fact]
    public async Task CompleteThenCancelChangeTheShownStatus()
    {
        var client = await AdminWithOrdersAsync("Ana Cruz");

        var completed = await client.PostJsonAsync("/Admin?handler=CompleteOrder", new { rowIndex = 0 });
        Assert.True(completed.GetProperty("success").GetBoolean());
        Assert.Contains("class=\"order-status\">Complete<", await client.GetStringAsync("/Admin"));

        await client.PostJsonAsync("/Admin?handler=CancelOrder", new { rowIndex = 0 });
        Assert.Contains("class=\"order-status\">Canceled<", await client.GetStringAsync("/Admin"));
    }

    [Fact]
    public async Task DeleteSelectedRemovesTheShownRowsAndClearAllLeavesNone()
    {
        string[] names = ["Order One", "Order Two", "Order Three"];
        var client = await AdminWithOrdersAsync(names);
        var shown = await ShownNamesAsync(client, names);
        Assert.Equal(3, shown.Count);

        // Indices count rows as the page lists them: removing 0 and 2 of three shown rows must
        // leave the middle one, shown[1], whatever order the page uses.
        var deleted = await client.PostJsonAsync("/Admin?handler=DeleteRows", new { rowIndices = new[] { 0, 2 } });

        Assert.True(deleted.GetProperty("success").GetBoolean());
        Assert.Equal([shown[1]], await ShownNamesAsync(client, names));

        var cleared = await client.PostJsonAsync("/Admin?handler=ClearAll", new { });
        Assert.True(cleared.GetProperty("success").GetBoolean());
        Assert.Empty(await ShownNamesAsync(client, names));
    }

    [Fact]
    public async Task WithoutTheAdminSessionHandlersRefuseAndThePageRedirects()
    {
        var client = site.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        await client.PostJsonAsync("/SaveOrder", SaveOrderTests.Order());
        // The pages' antiforgery token, but no admin session
        await client.SignInAsync(password: "wrong");

        // The body carries both rowIndex and rowIndices so every handler has its input, and the
        // refusal can only come from the missing admin session.
        foreach (var handler in new[] { "CompleteOrder", "CancelOrder", "DeleteRows", "ClearAll" })
        {
            var answer = await client.PostJsonAsync($"/Admin?handler={handler}", new { rowIndex = 0, rowIndices = new[] { 0 } });
            Assert.Equal("Unauthorized", answer.GetProperty("message").GetString());
        }

        // Automatic redirects are off for this client, so the 302 and its target are seen instead
        // of the login page.
        var response = await client.GetAsync("/Admin");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/AdminLogin", response.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task APostWithoutTheAdminPagesTokenChangesNothing()
    {
        var client = await AdminWithOrdersAsync("Ana Cruz");
        // Dropping the token header makes the antiforgery check answer 400 to both posts, and the
        // single row stays.
        client.DefaultRequestHeaders.Remove("RequestVerificationToken");

        foreach (var handler in new[] { "DeleteRows", "ClearAll" })
        {
            var response = await client.PostAsJsonAsync($"/Admin?handler={handler}", new { rowIndices = new[] { 0 } });
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }

        Assert.Equal(["Ana Cruz"], await ShownNamesAsync(client, "Ana Cruz"));
    }

    [Fact]
    public async Task RowIndexPastTheListIsInvalid()
    {
        var client = await AdminWithOrdersAsync("Ana Cruz");

        foreach (var handler in new[] { "CompleteOrder", "CancelOrder" })
        {
            // With one order the only valid index is 0, so 1 is just past the end.
            var answer = await client.PostJsonAsync($"/Admin?handler={handler}", new { rowIndex = 1 });
            Assert.Equal("Invalid row index", answer.GetProperty("message").GetString());
        }
    }

    [Fact]
    public async Task WithNoWorkbookYetAdminSaysSo()
    {
        var client = site.CreateClient();
        await client.SignInAsync();

        // No order was posted, so no workbook exists yet.
        Assert.Contains("Excel file not found. Orders will appear here once customers start placing orders.", await client.GetStringAsync("/Admin"));
    }

    [Fact]
    public async Task OnlyTheWrittenCredentialsOpenAdmin()
    {
        var client = site.CreateClient();

        var refused = await client.SignInAsync(password: "wrong");
        Assert.Contains("Invalid username or password. Please try again.", await refused.Content.ReadAsStringAsync());
        // This client follows redirects, so the final request's path shows where /Admin sent it.
        Assert.EndsWith("/AdminLogin", (await client.GetAsync("/Admin")).RequestMessage!.RequestUri!.AbsolutePath);

        var opened = await client.SignInAsync();
        Assert.EndsWith("/Admin", opened.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("<h1>Admin</h1>", await opened.Content.ReadAsStringAsync());
    }
}
