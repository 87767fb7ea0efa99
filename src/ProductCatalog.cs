namespace Website;

/// <summary>The prices set in ProductPrices by image file name, looked up by the product name the pages show for it.</summary>
public static class ProductCatalog
{
    public static decimal? PriceOf(IConfiguration configuration, string name) => configuration.GetSection("ProductPrices").GetChildren()
        .Where(price => Path.GetFileNameWithoutExtension(price.Key).Replace('_', ' ') == name)
        .Select(price => price.Get<decimal?>())
        .FirstOrDefault();
}
