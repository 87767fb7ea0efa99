using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Website.Tests;

/// <summary>The site as Program joins it, over a temporary content root of the test's own.</summary>
public class SiteFactory : WebApplicationFactory<Program>
{
    public string ContentRoot { get; } = Directory.CreateTempSubdirectory("website-tests-").FullName;

    /// <summary>The catalogue prices of the products the tests order, by image file name as in appsettings.json.</summary>
    public Dictionary<string, string> Settings { get; } = new()
    {
        ["ProductPrices:Blue_Bottle.png"] = "49.5",
        ["ProductPrices:Red_Bottle.png"] = "20"
    };

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseContentRoot(ContentRoot);
        foreach (var (key, value) in Settings)
        {
            builder.UseSetting(key, value);
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (Directory.Exists(ContentRoot))
        {
            Directory.Delete(ContentRoot, recursive: true);
        }
    }
}

public static class SiteClient
{
    /// <summary>Signs in through the AdminLogin form, with the antiforgery token of its GET, as a browser does; the token
    /// then goes with each request, as the Admin page's script sends it.</summary>
    public static async Task<HttpResponseMessage> SignInAsync(this HttpClient client, string username = "YOUR_ADMIN_USERNAME", string password = "YOUR_ADMIN_PASSWORD")
    {
        var form = await client.GetStringAsync("/AdminLogin");
        var token = Regex.Match(form, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        client.DefaultRequestHeaders.Remove("RequestVerificationToken");
        client.DefaultRequestHeaders.Add("RequestVerificationToken", token);
        return await client.PostAsync("/AdminLogin", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = username,
            ["password"] = password,
            ["__RequestVerificationToken"] = token
        }));
    }

    public static async Task<JsonElement> PostJsonAsync(this HttpClient client, string url, object body)
    {
        var response = await client.PostAsJsonAsync(url, body);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}
