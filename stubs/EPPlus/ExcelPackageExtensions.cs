// Stand-in for three members of EPPlus 5 that the pages call and EPPlus 4.5.3.3, the LGPL release used here, lacks:
// ExcelPackage.LicenseContext, SaveAsync() and SaveAsAsync(Stream), handing on to 4.5.3.3's Save() and SaveAs(Stream).
// LicenseContext only holds the value the pages set: 4.5.3.3 has no licence check.
namespace OfficeOpenXml;

public enum LicenseContext
{
    Commercial
}

public static class ExcelPackageExtensions
{
    private static OfficeOpenXml.LicenseContext? licenseContext;

    extension(ExcelPackage package)
    {
        public static OfficeOpenXml.LicenseContext? LicenseContext
        {
            get => licenseContext;
            set => licenseContext = value;
        }

        public Task SaveAsync()
        {
            package.Save();
            return Task.CompletedTask;
        }

        public Task SaveAsAsync(Stream stream)
        {
            package.SaveAs(stream);
            return Task.CompletedTask;
        }
    }
}
