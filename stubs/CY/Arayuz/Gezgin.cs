// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Collections;
using System.Globalization;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>What the main window does with navigation requests; set as <see cref="Gezgin.Hedef"/>.</summary>
public interface IGezginHedef
{
    Uygulama App { get; }
    void Ac(string tablo, long id);
    void Liste(string tablo, Dictionary<string, string?> filtre);
    void Sayfa(string sayfa, Dictionary<string, string?> p);
    void Rapor(string rapor);
    long? YeniKayit(string tablo, Dictionary<string, object?>? onDeger);
    void Duyur(string tablo, long id);
}

public static class Gezgin
{
    public static IGezginHedef? Hedef { get; set; }

    public static void Ac(string tablo, long id) => Hedef?.Ac(tablo, id);
    public static void Liste(string tablo, object? filtre = null) => Hedef?.Liste(tablo, MetinSozlugu(filtre));
    public static void Sayfa(string sayfa, object? parametreler = null) => Hedef?.Sayfa(sayfa, MetinSozlugu(parametreler));
    public static void Rapor(string rapor) => Hedef?.Rapor(rapor);
    public static long? YeniKayit(string tablo, Dictionary<string, object?>? onDeger = null) => Hedef?.YeniKayit(tablo, onDeger);

    /// <summary>Renders a registered document to PDF and opens it; a refusal (Hata) becomes an error toast.</summary>
    public static void Yazdir(string tablo, long id, string belge)
    {
        if (Hedef is not { } h) return;
        try { Ileti.KabuklaAc(BelgeServisi.PdfOlustur(h.App, tablo, id, belge)); }
        catch (Hata e) { h.App.Bildir("hata", e.Message); }
    }

    /// <summary>Anonymous object or dictionary → name/text pairs (values as Cevir.Metin text; null stays null).</summary>
    public static Dictionary<string, string?> MetinSozlugu(object? nesne)
    {
        static string? Metin(object? v) => v is null ? null : Cevir.Metin(v);
        var s = new Dictionary<string, string?>(StringComparer.Ordinal);
        if (nesne is IDictionary d)
            foreach (DictionaryEntry e in d) s[Convert.ToString(e.Key, CultureInfo.InvariantCulture)!] = Metin(e.Value);
        else if (nesne != null)
            foreach (var p in nesne.GetType().GetProperties())
                if (p.GetIndexParameters().Length == 0) s[p.Name] = Metin(p.GetValue(nesne));
        return s;
    }
}
