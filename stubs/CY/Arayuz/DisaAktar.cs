// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Globalization;
using System.IO;
using System.Text;
using ClosedXML.Excel;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>PDF ve tablo (CSV / Excel) dışa aktarımı; WPF kullanmaz.</summary>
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

    /// <summary>Tabloyu CSV (UTF-8 BOM, ";" ayraçlı) ya da seçilen yol .xlsx ise Excel olarak yazar.</summary>
    public static void Tablo(Uygulama app, string dosyaAdi, string sayfaAdi, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        if (Yer(app, dosyaAdi + ".csv", "CSV, noktalı virgüllü (*.csv)|*.csv|Excel çalışma kitabı (*.xlsx)|*.xlsx") is not { } yol) return;
        if (Path.GetExtension(yol).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            using var kitap = new XLWorkbook();
            var sayfa = kitap.Worksheets.Add(new string(sayfaAdi.Where(c => !"[]:*?/\\".Contains(c)).Take(31).ToArray()) is { Length: > 0 } s ? s : "Sayfa1");
            for (var i = 0; i < basliklar.Count; i++) sayfa.Cell(1, i + 1).SetValue(basliklar[i]).Style.Font.Bold = true;
            var r = 2;
            foreach (var satir in satirlar)
            {
                for (var i = 0; i < satir.Count; i++) sayfa.Cell(r, i + 1).Value = XLCellValue.FromObject(satir[i], CultureInfo.InvariantCulture);
                r++;
            }
            kitap.SaveAs(yol);
        }
        else
        {
            var sb = new StringBuilder();
            foreach (var satir in satirlar.Prepend(basliklar.Cast<object?>().ToList()))
                sb.AppendJoin(';', satir.Select(Alan)).Append("\r\n");
            File.WriteAllText(yol, sb.ToString(), new UTF8Encoding(true));
        }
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
