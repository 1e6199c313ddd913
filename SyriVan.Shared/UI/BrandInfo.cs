namespace SyriVan.Shared.UI;

/// <summary>
/// Produktmarke und Copyright-Hinweise für UI und Einstellungen.
/// </summary>
public static class BrandInfo
{
    /// <summary>Offizieller Firmenname (Kurzform) in Datei- und Versions-Metadaten sowie UI.</summary>
    public const string CompanyName = "Elnezo Multimedia GmbH";

    public static int CopyrightYear { get; } = DateTime.Now.Year;

    /// <summary>Copyright-Zeile für den Einstellungsdialog.</summary>
    public static string CopyrightLine { get; } = $"© {CopyrightYear} {CompanyName}";

    /// <summary>Produktbezeichnung in Versions- und Lizenzhinweisen.</summary>
    public const string ProductBrand = "SyriVan";
}
