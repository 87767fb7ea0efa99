/*
 * Lists product image file names from wwwroot/images the same way MoreProducts does. It adds a
 * longer list of excluded site and specific product images, and drops any name containing a plus
 * sign.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Website.Pages
{
    public class ProductsModel : PageModel
    {
        public List<string> ProductImages { get; set; } = new List<string>();

        public void OnGet()
        {
            // Resolved from the process working directory; a missing folder leaves the list empty.
            var webRootPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "images");
            
            // List of files to exclude from products
            var excludedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "introimg.png", "introimg2.png", "background.png",
                "about.jpg", "about2.jpg", "about2m.jpg", "provider.jpg", 
                "howitworks.jpg", "prof.jpg", "learnmore.jpg", "logo.jpg",
                "BPC-157+TB-500_10MG.jpg",
                "NAD+_100MG.jpg", "NAD+_500MG.jpg", "NAD+ 100MG.jpg", "NAD+ 500MG.jpg",
                "NAD+100MG.jpg", "NAD+500MG.jpg"
            };

            if (Directory.Exists(webRootPath))
            {
                var imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".webp" };
                
                // The extension match ignores case through ToLower, and exclusion lookups ignore
                // case. The "+" test is a case-sensitive substring check on the bare file name.
                // Results are sorted by name.
                ProductImages = Directory.GetFiles(webRootPath)
                    .Where(file => imageExtensions.Contains(Path.GetExtension(file).ToLower()))
                    .Select(file => Path.GetFileName(file))
                    .Where(fileName => fileName != null && !excludedFiles.Contains(fileName))
                    .Where(fileName => !fileName.Contains("+"))
                    .OrderBy(fileName => fileName)
                    .ToList();
            }
        }
    }
}
