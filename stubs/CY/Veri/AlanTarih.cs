// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Globalization;

namespace CY.Veri;

public partial class Alan
{
    /// <summary>Free-text date (dd.MM.yyyy, d.M.yyyy, dd/MM/yyyy, yyyy-MM-dd, optional time) → "yyyy-MM-dd"; null when empty or unreadable.</summary>
    public static string? TarihCoz(string metin) => Cevir.Tarih(metin)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
