// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>Turkish formatting and date helpers. Dates are "yyyy-MM-dd" text; numbers use "1.234,56".</summary>
public static class Tr
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly NumberFormatInfo Nf = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = ".", NegativeSign = "-" };
    static readonly string[] Aylar = ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];
    static readonly string[] Gunler = ["Pazar", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi"];

    static string Iso(DateTime t) => t.ToString("yyyy-MM-dd", Inv);
    static DateTime Gun(string? tarih) => (string.IsNullOrWhiteSpace(tarih) ? null : Cevir.Tarih(tarih))?.Date ?? Saat.Bugun;

    public static string Bugun() => Iso(Saat.Bugun);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>First / last day of the month of tarih (today when null or empty).</summary>
    public static string AyBasi(string? tarih = null) { var t = Gun(tarih); return Iso(new DateTime(t.Year, t.Month, 1)); }
    public static string AySonu(string? tarih = null) { var t = Gun(tarih); return Iso(new DateTime(t.Year, t.Month, DateTime.DaysInMonth(t.Year, t.Month))); }

    /// <summary>"Ocak" … "Aralık" for 1…12; "" otherwise.</summary>
    public static string AyAdi(int ay) => ay is >= 1 and <= 12 ? Aylar[ay - 1] : "";

    /// <summary>Days from bas to bit (negative when bit is earlier); 0 when either date is unreadable.</summary>
    public static int GunFarki(string bas, string bit)
        => Cevir.Tarih(bas) is DateTime a && Cevir.Tarih(bit) is DateTime b ? (int)(b.Date - a.Date).TotalDays : 0;

    /// <summary>Adds n units ("day"/"month"/"year", also "gun"/"ay"/"yil") → "yyyy-MM-dd"; "" when tarih is unreadable.</summary>
    public static string TarihEkle(string tarih, int n, string birim)
    {
        if (Cevir.Tarih(tarih) is not DateTime t) return "";
        t = t.Date;
        return Iso(birim.ToLowerInvariant() switch
        {
            "day" or "days" or "gun" or "gün" => t.AddDays(n),
            "month" or "months" or "ay" => t.AddMonths(n),
            "year" or "years" or "yil" or "yıl" => t.AddYears(n),
            _ => throw new ArgumentException("Bilinmeyen tarih birimi: " + birim, nameof(birim)),
        });
    }

    /// <summary>dd.MM.yyyy; "" for empty; unreadable text is returned as given.</summary>
    public static string TarihBicim(object? deger)
        => Cevir.Tarih(deger) is DateTime t ? t.ToString("dd.MM.yyyy", Inv) : Cevir.Metin(deger);

    /// <summary>dd.MM.yyyy HH:mm (date only when the value carries no time).</summary>
    public static string TarihSaatBicim(object? deger)
    {
        if (Cevir.Tarih(deger) is not DateTime t) return Cevir.Metin(deger);
        bool saatli = deger is DateTime || Cevir.Metin(deger).Contains(':');
        return t.ToString(saatli ? "dd.MM.yyyy HH:mm" : "dd.MM.yyyy", Inv);
    }

    /// <summary>"15 Mart 2025", with gunAdi "15 Mart 2025 Cumartesi".</summary>
    public static string TarihUzun(object? deger, bool gunAdi = false)
    {
        if (Cevir.Tarih(deger) is not DateTime t) return Cevir.Metin(deger);
        var s = t.Day.ToString(Inv) + " " + Aylar[t.Month - 1] + " " + t.Year.ToString(Inv);
        return gunAdi ? s + " " + Gunler[(int)t.DayOfWeek] : s;
    }

    /// <summary>"1.234,56 ₺"; simge null or "" gives the bare number. Empty input counts as 0.</summary>
    public static string ParaBicim(object? deger, string? simge = "₺")
    {
        var s = SayiBicimiUygula(Cevir.Ondalik(deger), 2);
        return string.IsNullOrEmpty(simge) ? s : s + " " + simge;
    }

    /// <summary>Up to basamak decimals, trailing zeros dropped: "1.234,5", "87", "0,3333".</summary>
    public static string SayiKisa(object? deger, int basamak = 2)
    {
        var d = Math.Round(Cevir.Ondalik(deger), basamak, MidpointRounding.AwayFromZero);
        return (d == 0 ? 0m : d).ToString("#,##0." + new string('#', basamak), Nf);
    }

    /// <summary>Fixed basamak decimals with thousands dots: "1.234,56".</summary>
    public static string SayiBicim(object? deger, int basamak = 0) => SayiBicimiUygula(Cevir.Ondalik(deger), basamak);

    public static string SayiBicimiUygula(decimal deger, int basamak)
    {
        var d = Math.Round(deger, basamak, MidpointRounding.AwayFromZero);
        return (d == 0 ? 0m : d).ToString("N" + basamak.ToString(Inv), Nf);
    }

    /// <summary>Reads "1.234,56", "1234,56", "1234.56", "-5", "1.500" (= 1500), ignoring spaces, "₺" and "TL"; null when not a number.
    /// With one kind of separator: a comma is decimal, dots in 3-digit groups ("1.500", "2.300.000") are thousands, else decimal.</summary>
    public static decimal? SayiCoz(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        var s = new string(metin.Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace("₺", "").Replace("TL", "", StringComparison.OrdinalIgnoreCase);
        int v = s.LastIndexOf(','), n = s.LastIndexOf('.');
        if (v >= 0 && n >= 0) s = v > n ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
        else if (v >= 0) s = s.Count(c => c == ',') > 1 ? s.Replace(",", "") : s.Replace(',', '.');
        else if (n >= 0 && Regex.IsMatch(s, @"^[+-]?[1-9]\d{0,2}(\.\d{3})+$")) s = s.Replace(".", "");
        return decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, Inv, out var d) ? d : null;
    }

    /// <summary>At most uzunluk characters; longer text is cut and ends with "…".</summary>
    public static string Kisalt(string? metin, int uzunluk)
    {
        var s = metin ?? "";
        if (s.Length <= uzunluk) return s;
        if (uzunluk <= 1) return s[..Math.Max(0, uzunluk)];
        var kes = uzunluk - 1;
        if (char.IsHighSurrogate(s[kes - 1])) kes--;
        return s[..kes].TrimEnd() + "…";
    }

    /// <summary>Substring that never throws: the range is clipped to the text.</summary>
    public static string AltMetin(string? metin, int bas, int uzunluk)
    {
        var s = metin ?? "";
        bas = Math.Clamp(bas, 0, s.Length);
        return s.Substring(bas, Math.Clamp(uzunluk, 0, s.Length - bas));
    }

    /// <summary>Amount in words, lower case: "bin iki yüz otuz dört Türk lirası elli kuruş" (kuruş rounded).</summary>
    public static string Yaziyla(decimal tutar)
    {
        var t = Math.Round(Math.Abs(tutar), 2, MidpointRounding.AwayFromZero);
        var lira = (long)decimal.Truncate(t);
        var kurus = (int)((t - lira) * 100);
        var parca = new List<string>();
        if (lira > 0 || kurus == 0) parca.Add(SayiYaziyla(lira) + " Türk lirası");
        if (kurus > 0) parca.Add(SayiYaziyla(kurus) + " kuruş");
        return (tutar < 0 && t > 0 ? "eksi " : "") + string.Join(" ", parca);
    }

    static string SayiYaziyla(long n)
    {
        if (n == 0) return "sıfır";
        string[] bir = ["", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"];
        string[] on = ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"];
        string[] bolum = ["", "bin", "milyon", "milyar", "trilyon", "katrilyon", "kentilyon"];
        var sonuc = new List<string>();
        for (int i = 0; n > 0; i++, n /= 1000)
        {
            int u = (int)(n % 1000);
            if (u == 0) continue;
            var w = new List<string>();
            if (u / 100 > 0) { if (u / 100 > 1) w.Add(bir[u / 100]); w.Add("yüz"); }
            if (u / 10 % 10 > 0) w.Add(on[u / 10 % 10]);
            if (u % 10 > 0 && !(i == 1 && u == 1)) w.Add(bir[u % 10]);
            if (i > 0) w.Add(bolum[i]);
            sonuc.Insert(0, string.Join(" ", w));
        }
        return string.Join(" ", sonuc);
    }

    /// <summary>HTML escape of &amp; &lt; &gt; " '.</summary>
    public static string H(string? metin)
    {
        var sb = new StringBuilder();
        foreach (var c in metin ?? "")
            sb.Append(c switch { '&' => "&amp;", '<' => "&lt;", '>' => "&gt;", '"' => "&quot;", '\'' => "&#39;", _ => c.ToString() });
        return sb.ToString();
    }

    /// <summary>Number of visible characters (text elements, so "İ" written with a combining dot or an emoji count once).</summary>
    public static int KarakterSayisi(string? metin)
        => new StringInfo((metin ?? "").Normalize(NormalizationForm.FormC)).LengthInTextElements;

    /// <summary>Turkish phone for display: "0532 123 45 67"; other numbers are returned trimmed.</summary>
    public static string TelefonBicim(string? telefon)
    {
        var r = Rakamlar(telefon);
        if (r.Length == 12 && r.StartsWith("90")) r = r[2..];
        else if (r.Length == 11 && r[0] == '0') r = r[1..];
        return r.Length == 10 && r[0] != '0' ? $"0{r[..3]} {r[3..6]} {r[6..8]} {r[8..]}" : (telefon ?? "").Trim();
    }

    /// <summary>Digits with country code, for wa.me links: "0532 123 45 67" → "905321234567"; "" when empty.</summary>
    public static string TelefonUluslararasi(string? telefon)
    {
        var r = Rakamlar(telefon);
        if (r.StartsWith("00")) return r[2..];
        if (r.Length == 11 && r[0] == '0') return "9" + r;
        if (r.Length == 10 && r[0] != '0') return "90" + r;
        return r;
    }

    static string Rakamlar(string? s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>Turkish-culture lower / upper case (I→ı, İ→i, i→İ, ı→I).</summary>
    public static string TrKucuk(string? metin) => (metin ?? "").Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();
    public static string TrBuyuk(string? metin) => (metin ?? "").Replace('i', 'İ').Replace('ı', 'I').ToUpperInvariant();
}
