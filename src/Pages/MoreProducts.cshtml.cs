/*
 * Lists image file names from wwwroot/images for the view. It keeps common image extensions, drops
 * a few named layout images, and sorts the rest by name.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Website.Pages
{
    public class MoreProductsModel : PageModel
    {
        public List<string> ProductImages { get; set; } = new List<string>();

        public void OnGet()
        {
            // The path comes from the process working directory, not from the host's web root
            // setting.
            var webRootPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "images");
            
            // List of files to exclude from products
            var excludedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "introimg.png", "introimg2.png", "background.png"
            };

            // A missing folder leaves ProductImages as an empty list.
            if (Directory.Exists(webRootPath))
            {
                var imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".webp" };
                
                // Extensions are lowercased before matching, so .PNG counts. Exclusions are
                // matched ignoring case, and the sort uses the default string comparison.
                ProductImages = Directory.GetFiles(webRootPath)
                    .Where(file => imageExtensions.Contains(Path.GetExtension(file).ToLower()))
                    .Select(file => Path.GetFileName(file))
                    .Where(fileName => fileName != null && !excludedFiles.Contains(fileName))
                    .OrderBy(fileName => fileName)
                    .ToList();   
            }
        }
    }
}
