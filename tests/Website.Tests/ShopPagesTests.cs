/*
 * Runs the shop pages over a temporary site whose images folder holds empty files, then checks
 * which file names each page lists, that only a priced product gets an Add to Cart button, and
 * that every page answers OK. The constructor sets a price before the client is created, writes
 * the files, and moves the current directory into the content root. Dispose moves it back before
 * the factory deletes that root.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace Website.Tests;

/// <summary>ProductsModel and MoreProductsModel read wwwroot/images under the current directory: it is the test's own here.</summary>
public class ShopPagesTests : IDisposable
{
    private readonly SiteFactory site = new();
    private readonly string previousDirectory = Directory.GetCurrentDirectory();
    private readonly HttpClient client;

    public ShopPagesTests()
    {
        // Set before CreateClient, because the factory hands Settings to the host only while the
        // host is built.
        site.Settings["ProductPrices:a_item.jpg"] = "12.5";
        client = site.CreateClient();
        var images = Directory.CreateDirectory(Path.Combine(site.ContentRoot, "wwwroot", "images")).FullName;
        foreach (var file in new[] { "b_item.png", "a_item.jpg", "about.jpg", "introimg.png", "NAD+_1MG.jpg", "notes.txt" })
        {
            File.WriteAllBytes(Path.Combine(images, file), []);
        }
        // The product pages read images relative to the current directory, not the content root.
        Directory.SetCurrentDirectory(site.ContentRoot);
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(previousDirectory);
        site.Dispose();
    }

    private async Task<List<string>> ListedImagesAsync(string page)
    {
        var html = await client.GetStringAsync(page);
        // Takes the file name after /images/ in each img tag and decodes it from HTML entities.
        return Regex.Matches(html, "<img src=\"/images/([^\"]+)\"").Select(match => WebUtility.HtmlDecode(match.Groups[1].Value)).ToList();
    }

    [Fact]
    public async Task ProductsListsImagesLessTheExcludedAndThoseWithPlus()
    {
        // The text file is left out, and a_item.jpg comes first though b_item.png was written
        // first.
        Assert.Equal(["a_item.jpg", "b_item.png"], await ListedImagesAsync("/Products"));
    }

    [Fact]
    public async Task MoreProductsListsAllImagesButTheIntroAndBackground()
    {
        Assert.Equal(["a_item.jpg", "about.jpg", "b_item.png", "NAD+_1MG.jpg"], await ListedImagesAsync("/MoreProducts"));
    }

    [Fact]
    public async Task OnlyAPricedProductHasAddToCart()
    {
        var html = await client.GetStringAsync("/Products");

        Assert.Contains("$12.50", html);
        // The name is the file name without its extension, with underscores turned to spaces.
        Assert.Contains("data-name=\"a item\" data-price=\"12.5\" data-image=\"/images/a_item.jpg\">Add to Cart</button>", html);
        Assert.DoesNotContain("data-image=\"/images/b_item.png\"", html);
    }

    [Theory]
    [InlineData("/")]
    [InlineData("/Products")]
    [InlineData("/MoreProducts")]
    [InlineData("/OrderNow")]
    [InlineData("/Contact")]
    [InlineData("/Chatbot")]
    [InlineData("/PrivacyPolicy")]
    [InlineData("/TermsOfUse")]
    [InlineData("/Error")]
    public async Task PageOpens(string page)
    {
        var response = await client.GetAsync(page);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
    }
}
