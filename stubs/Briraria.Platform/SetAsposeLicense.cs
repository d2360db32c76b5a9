// Stand-in for the platform's Aspose licence helper. No licence key exists and none is made: the
// Aspose stand-in refuses every licence, so the Excel and PDF extractors cannot be created.
namespace Briraria.Platform.ThirdParty.AsposeLicense;

public static class SetAsposeLicense
{
    private const string LicenseFile = "Aspose.Total.lic";

    public static void CellsLicense() => new Aspose.Cells.License().SetLicense(LicenseFile);

    public static void PdfLicense() => new Aspose.Pdf.License().SetLicense(LicenseFile);
}
