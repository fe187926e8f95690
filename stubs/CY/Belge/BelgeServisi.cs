// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.IO;
using CY.Veri;

namespace CY.Belge;

public static class BelgeServisi
{
    /// <summary>Başlığında yönetim adı (ayar "firma_adi"), belge adı, alt başlık ve tarih olan boş belge.</summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string altBaslik, object? ek, DateTime tarih) =>
        new(app.Ayar("firma_adi", "Site yönetimi") ?? "Site yönetimi", baslik, altBaslik, ek?.ToString(), tarih);

    /// <summary>Başlık satırlı tablo; <paramref name="sag"/> sağa yaslanan sütunlar, <paramref name="toplam"/> alt toplam satırı.</summary>
    public static void TabloYaz(BelgeIcerigi hedef, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar,
        IReadOnlyList<int>? sag = null, IReadOnlyList<string>? toplam = null) =>
        hedef.Bloklar.Add(new TabloBlok(basliklar.ToList(), satirlar.ToList(), sag ?? [], toplam));

    /// <summary>Kayıtlı belgeyi (d.BelgeYaz) kayıt için kurar; çizmez.</summary>
    public static BelgeYazici Olustur(Uygulama app, string tablo, long id, string belge)
    {
        var kayit = app.Bul(tablo, id) ?? throw new Hata($"Kayıt bulunamadı ({tablo} #{id}).");
        if (!app.Davranis.Belgeler.TryGetValue(belge, out var yaz)) throw new Hata($"Belge tanımlı değil: {belge}");
        if (!app.Davranis.BelgeAcik(belge, kayit, app)) throw new Hata("Bu belge bu kayıt için düzenlenemez.");
        var baslik = app.Varlik(tablo).Belgeler.FirstOrDefault(b => b.Ad == belge)?.Etiket ?? belge;
        var b = Yazici(app, baslik, app.GorunumAdi(tablo, kayit), null, Saat.Bugun);
        yaz(b, kayit, app);
        return b;
    }

    /// <summary>Belgeyi Klasor/belgeler altına PDF olarak yazar ve yolunu döndürür.</summary>
    public static string PdfOlustur(Uygulama app, string tablo, long id, string belge)
    {
        var pdf = Olustur(app, tablo, id, belge).Pdf();
        var klasor = Directory.CreateDirectory(Path.Combine(app.Klasor, "belgeler")).FullName;
        var yol = Path.Combine(klasor, $"{belge}-{id}.pdf");
        try { File.WriteAllBytes(yol, pdf); }
        catch (IOException)
        {
            // The previous copy may still be open in a viewer (Windows locks it).
            yol = Path.Combine(klasor, $"{belge}-{id}-{DateTime.Now:yyyyMMddHHmmss}.pdf");
            File.WriteAllBytes(yol, pdf);
        }
        return yol;
    }
}
