// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Globalization;
using System.IO;
using System.Text;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>PDF ve tablo (CSV) dışa aktarımı; WPF kullanmaz.</summary>
public static class DisaAktar
{
    /// <summary>(önerilen dosya adı, filtre) → kayıt yolu; null dönerse vazgeçilir. GUI kaydet penceresine bağlar; boşsa Klasor/disa.</summary>
    public static Func<string, string, string?>? KayitYeriSec;

    /// <summary>Son yazılan dosyanın yolu.</summary>
    public static string? SonDosya { get; private set; }

    static readonly NumberFormatInfo Sayi = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "" };

    public static void Pdf(Uygulama app, BelgeYazici belge, string ad)
    {
        if (Yer(app, ad + ".pdf", "PDF belgesi (*.pdf)|*.pdf") is not { } yol) return;
        belge.PdfKaydet(yol);
        Bitti(app, yol);
    }

    /// <summary>Tabloyu CSV olarak yazar: UTF-8 BOM, ";" ayraçlı.</summary>
    public static void Tablo(Uygulama app, string dosyaAdi, string sayfaAdi, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        if (Yer(app, dosyaAdi + ".csv", "CSV, noktalı virgüllü (*.csv)|*.csv") is not { } yol) return;
        var sb = new StringBuilder();
        foreach (var satir in satirlar.Prepend(basliklar.Cast<object?>().ToList()))
            sb.AppendJoin(';', satir.Select(Alan)).Append("\r\n");
        File.WriteAllText(yol, sb.ToString(), new UTF8Encoding(true));
        Bitti(app, yol);
    }

    static string Alan(object? o)
    {
        var t = o switch
        {
            null => "",
            bool b => b ? "Evet" : "Hayır",
            decimal or double or float => ((IFormattable)o).ToString(null, Sayi),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => o.ToString() ?? ""
        };
        return t.IndexOfAny([';', '"', '\n', '\r']) < 0 ? t : "\"" + t.Replace("\"", "\"\"") + "\"";
    }

    static string? Yer(Uygulama app, string ad, string filtre)
    {
        ad = string.Concat(ad.Select(c => "\\/:*?\"<>|".Contains(c) || char.IsControl(c) ? '-' : c)).Trim();
        if (KayitYeriSec != null) return KayitYeriSec(ad, filtre);
        return Path.Combine(Directory.CreateDirectory(Path.Combine(app.Klasor, "disa")).FullName, ad);
    }

    static void Bitti(Uygulama app, string yol)
    {
        SonDosya = yol;
        app.Bildir("basari", "Kaydedildi: " + Path.GetFileName(yol));
    }
}
