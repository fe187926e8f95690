// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Globalization;

namespace CY.Veri;

/// <summary>Loose conversions of stored/entered values (SQLite long/double/text, decimals, DateTimes).</summary>
public static class Cevir
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static readonly string[] TarihBicimleri =
    [
        "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF",
        "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-M-d", "d.M.yyyy", "d.M.yyyy H:mm", "d.M.yyyy H:mm:ss", "d/M/yyyy", "d/M/yyyy H:mm", "d/M/yyyy H:mm:ss",
    ];

    /// <summary>Whole number; 0 for empty or unreadable input. Fractions are cut toward zero.</summary>
    public static long Tam(object? deger)
    {
        switch (deger)
        {
            case null or DBNull: return 0;
            case long l: return l;
            case int i: return i;
            case bool b: return b ? 1 : 0;
            case string s when long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, Inv, out var n): return n;
        }
        var d = Ondalik(deger);
        return d is >= long.MinValue and <= long.MaxValue ? (long)decimal.Truncate(d) : 0;
    }

    /// <summary>Decimal; 0 for empty or unreadable input. Doubles are rounded to 10 places (SQLite SUM noise).</summary>
    public static decimal Ondalik(object? deger)
    {
        try
        {
            return deger switch
            {
                null or DBNull => 0m,
                decimal m => m,
                double d => double.IsFinite(d) && Math.Abs(d) < 7.9e28 ? (decimal)Math.Round(d, 10) : 0m,
                float f => Ondalik((double)f),
                bool b => b ? 1m : 0m,
                string s => Tr.SayiCoz(s) ?? 0m,
                IConvertible c => c.ToDecimal(Inv),
                _ => Tr.SayiCoz(deger.ToString()) ?? 0m,
            };
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException) { return 0m; }
    }

    /// <summary>Text form, never null: numbers invariant without trailing zeros, bools "1"/"0",
    /// DateTime "yyyy-MM-dd" (or with " HH:mm:ss" when it has a time).</summary>
    public static string Metin(object? deger) => deger switch
    {
        null or DBNull => "",
        string s => s,
        decimal m => m.ToString("0.############################", Inv),
        double or float when Ondalik(deger) is var m && (m != 0 || Convert.ToDouble(deger, Inv) == 0) => m.ToString("0.############################", Inv),
        bool b => b ? "1" : "0",
        DateTime t => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv),
        DateOnly g => g.ToString("yyyy-MM-dd", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => deger.ToString() ?? "",
    };

    /// <summary>null, DBNull or blank text.</summary>
    public static bool Bos(object? deger) => deger is null or DBNull || deger is string s && string.IsNullOrWhiteSpace(s);

    /// <summary>True when the text reads as a number ("12", "-3", "1234.5", "1.234,56").</summary>
    public static bool SayisalMi(string? metin) => Tr.SayiCoz(metin) is not null;

    /// <summary>Date from a DateTime/DateOnly or text in yyyy-MM-dd[ HH:mm[:ss]], dd.MM.yyyy[ HH:mm[:ss]], dd/MM/yyyy; null otherwise.</summary>
    public static DateTime? Tarih(object? deger) => deger switch
    {
        DateTime t => t,
        DateTimeOffset o => o.DateTime,
        DateOnly g => g.ToDateTime(TimeOnly.MinValue),
        string s when DateTime.TryParseExact(s.Trim(), TarihBicimleri, Inv, DateTimeStyles.None, out var t) => t,
        _ => null,
    };
}
