// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace CY.Veri;

/// <summary>Repeatable sample-data generators for the demo; Tohum fixes the sequence.</summary>
public static class Demo
{
    static Random r = new();
    static readonly string[] Bankalar = ["00010", "00012", "00015", "00032", "00046", "00062", "00064", "00067", "00111"];
    static readonly string[] Gsm = ["501", "505", "506", "530", "532", "533", "535", "536", "538", "541", "542", "543", "544", "545", "552", "553", "555"];

    public static void Tohum(int tohum) => r = new Random(tohum);

    static string Rakam(int adet) => string.Concat(Enumerable.Range(0, adet).Select(_ => (char)('0' + r.Next(10))));

    /// <summary>Compact TR IBAN (26 characters) with valid mod-97 check digits.</summary>
    public static string Iban()
    {
        var bban = Bankalar[r.Next(Bankalar.Length)] + "0" + Rakam(16);
        var kontrol = 98 - (int)(BigInteger.Parse(bban + "292700", CultureInfo.InvariantCulture) % 97);
        return "TR" + kontrol.ToString("00", CultureInfo.InvariantCulture) + bban;
    }

    /// <summary>10-digit tax number with its check digit.</summary>
    public static string Vkn()
    {
        var d = Rakam(9);
        int toplam = 0;
        for (int i = 0; i < 9; i++)
        {
            int a = (d[i] - '0' + 9 - i) % 10, b = a * (1 << (9 - i)) % 9;
            toplam += a != 0 && b == 0 ? 9 : b;
        }
        return d + (char)('0' + (10 - toplam % 10) % 10);
    }

    /// <summary>Valid 11-digit TR identity number.</summary>
    public static string Tckn()
    {
        var d = new int[11];
        d[0] = r.Next(1, 10);
        for (int i = 1; i < 9; i++) d[i] = r.Next(10);
        d[9] = (((d[0] + d[2] + d[4] + d[6] + d[8]) * 7 - (d[1] + d[3] + d[5] + d[7])) % 10 + 10) % 10;
        d[10] = d.Take(10).Sum() % 10;
        return string.Concat(d);
    }

    /// <summary>Mobile number "05xx xxx xx xx".</summary>
    public static string Telefon() => Bicim("0" + Gsm[r.Next(Gsm.Length)]);

    /// <summary>Land line with the given area code: "0224 xxx xx xx".</summary>
    public static string SabitTelefon(string alanKodu) => Bicim("0" + alanKodu.TrimStart('0'));

    static string Bicim(string onEk) => $"{onEk} {r.Next(2, 10)}{Rakam(2)} {Rakam(2)} {Rakam(2)}";

    /// <summary>"ad.soyad@example.com" from a (Turkish) name, ASCII lower case.</summary>
    public static string Eposta(string adSoyad)
    {
        var sb = new StringBuilder();
        foreach (var c in Tr.TrKucuk(adSoyad))
        {
            var i = "çğıöşüâîû".IndexOf(c);
            var a = i >= 0 ? "cgiosuaiu"[i] : c;
            if (a is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(a);
            else if (sb.Length > 0 && sb[^1] != '.') sb.Append('.');
        }
        var ad = sb.ToString().Trim('.');
        return (ad.Length > 0 ? ad : "kisi") + "@example.com";
    }

    /// <summary>Number plate "16 AB 123" for the given province code.</summary>
    public static string Plaka(string ilKodu)
    {
        const string harfler = "ABCDEFGHIJKLMNOPRSTUVYZ";
        int h = r.Next(1, 4);
        var harf = string.Concat(Enumerable.Range(0, h).Select(_ => harfler[r.Next(harfler.Length)]));
        int basamak = h == 1 ? 4 : h == 2 ? r.Next(3, 5) : r.Next(2, 4);
        return $"{ilKodu} {harf} {r.Next(1, 10)}{Rakam(basamak - 1)}";
    }

    /// <summary>"yyyy-MM-dd" between today+minGun and today+maxGun (inclusive).</summary>
    public static string Tarih(int minGun, int maxGun) => Saat.Bugun.AddDays(Sayi(minGun, maxGun)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Whole number in [min, max] inclusive.</summary>
    public static long Sayi(long min, long max) => max <= min ? min : r.NextInt64(min, max + 1);

    /// <summary>Decimal in [min, max] rounded to basamak places.</summary>
    public static decimal Ondalik(decimal min, decimal max, int basamak)
        => Math.Clamp(Math.Round(min + (max - min) * (decimal)r.NextDouble(), basamak, MidpointRounding.AwayFromZero), min, max);

    /// <summary>True with the given percent chance.</summary>
    public static bool Olasilik(int yuzde) => r.Next(100) < yuzde;
}
