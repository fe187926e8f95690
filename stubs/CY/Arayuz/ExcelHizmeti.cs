// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Globalization;
using System.IO;
using ClosedXML.Excel;

namespace CY.Arayuz;

public static class ExcelHizmeti
{
    static readonly NumberFormatInfo Virgul = new() { NumberDecimalSeparator = ",", NegativeSign = "-" };

    /// <summary>First worksheet of an .xlsx file as text: the header row and the data rows (dates dd.MM.yyyy, decimals with a comma).</summary>
    public static (IEnumerable<string?> kolonlar, IEnumerable<IEnumerable<string?>> satirlar) DosyaOku(string yol)
    {
        using var akis = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var kitap = new XLWorkbook(akis);
        var alan = kitap.Worksheet(1).RangeUsed();
        if (alan == null) return ([], []);
        int n = alan.ColumnCount();
        var satirlar = alan.Rows().Select(r => Enumerable.Range(1, n).Select(i => Metin(r.Cell(i).Value)).ToList()).ToList();
        return (satirlar[0], satirlar.Skip(1).ToList());
    }

    static string? Metin(XLCellValue v) =>
        v.IsBlank ? null
        : v.IsNumber ? v.GetNumber().ToString(Virgul)
        : v.IsDateTime ? v.GetDateTime().ToString(v.GetDateTime().TimeOfDay == TimeSpan.Zero ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
        : v.ToString(CultureInfo.InvariantCulture);
}
