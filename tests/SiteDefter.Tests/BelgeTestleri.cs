using CY.Belge;
using CY.Veri;

namespace SiteDefter.Tests;

/// <summary>SdBelgeler's writers, built headless by BelgeServisi on records saved through Kaydet, read back as text.</summary>
public class BelgeTestleri
{
    internal static string Gun(int n) => Tr.TarihEkle(Tr.Bugun(), n, "day");

    /// <summary>A site with units A-1..A-n (land share 1 each), unit i owned and used by "Malik i"; no late-payment interest unless given.</summary>
    internal static (long Site, long[] Bolum) Site(Uygulama app, int n, decimal oran = 0)
    {
        long site = app.Kaydet("site", new Kayit { ["ad"] = "Deneme Sitesi", ["kod"] = "DEN", ["arsa_payi_payda"] = n, ["gecikme_orani"] = oran });
        var bolum = new long[n];
        for (int i = 0; i < n; i++)
        {
            long kisi = app.Kaydet("kisi", new Kayit { ["ad_soyad"] = $"Malik {i + 1}" });
            bolum[i] = app.Kaydet("bagimsiz_bolum", new Kayit { ["site_id"] = site, ["blok"] = "A", ["kapi_no"] = $"{i + 1}", ["arsa_payi"] = 1, ["malik_id"] = kisi, ["oturan_id"] = kisi });
        }
        return (site, bolum);
    }

    internal static long Tahsilat(Uygulama app, long bolum, decimal tutar) =>
        app.Kaydet("tahsilat", new Kayit { ["tarih"] = Tr.Bugun(), ["bagimsiz_bolum_id"] = bolum, ["tutar"] = tutar, ["odeme_yolu"] = "nakit" });

    static string[] Satirlar(Uygulama app, string tablo, long id, string belge) =>
        BelgeServisi.Olustur(app, tablo, id, belge).Metin().ReplaceLineEndings("\n").Split('\n');

    [Fact]
    public void Makbuz_TutarRakamVeYaziylaKapatilanBorclarYoksaAvansNotu()
    {
        using var t = new TestUygulamasi();
        var app = t.App;
        var (site, b) = Site(app, 2);
        // An approved accrual of 1000 and a later debt of 500 on A-1: a payment of 1250 closes the first and 250 of the second.
        Sd.TahakkukOlustur(app, new Kayit { ["site_id"] = site, ["donem"] = Gun(-20)[..7], ["tur"] = "aidat", ["vade_tarihi"] = Gun(-20), ["dagitim"] = "arsa_payi", ["borclu_tipi"] = "kullanici" },
            Sd.SatirlarDagitarak([app.Bul("bagimsiz_bolum", b[0])!], 1000m, "arsa_payi", "kullanici", "Dönem aidatı"), true);
        app.Kaydet("borc", new Kayit { ["bagimsiz_bolum_id"] = b[0], ["aciklama"] = "Onarım payı", ["tutar"] = 500, ["vade_tarihi"] = Gun(-5) });
        var makbuz = Satirlar(app, "tahsilat", Tahsilat(app, b[0], 1250m), "makbuz");
        Assert.Contains(makbuz, s => s.Contains("1.250,00 ₺ (yalnız bin iki yüz elli Türk lirası) tahsil edilmiştir"));
        int aidat = Array.FindIndex(makbuz, s => s.Contains(" | Dönem aidatı | "));
        int onarim = Array.FindIndex(makbuz, s => s.Contains(" | Onarım payı | "));
        Assert.True(aidat >= 0 && onarim > aidat, "the closed debts are listed oldest first");
        Assert.EndsWith(" | 1.000,00 ₺ | 0,00 ₺", makbuz[aidat]);
        Assert.EndsWith(" | 250,00 ₺ | 0,00 ₺", makbuz[onarim]);
        Assert.Contains("Kapatılan anapara: 1.250,00 ₺", makbuz);
        Assert.DoesNotContain(makbuz, s => s.StartsWith("Avansa aktarılan") || s.Contains("avans olarak saklandı"));
        Assert.Contains(makbuz, s => s.StartsWith("Bölümün güncel kalan borcu: 250,00 ₺."));

        // A-2 owes nothing: the whole payment is kept as advance and no offset table is written.
        var avans = Satirlar(app, "tahsilat", Tahsilat(app, b[1], 300.75m), "makbuz");
        Assert.Contains(avans, s => s.Contains("300,75 ₺ (yalnız üç yüz Türk lirası yetmiş beş kuruş)"));
        Assert.Contains("Bu ödeme açık borca mahsup edilmedi; avans olarak saklandı.", avans);
        Assert.Contains("Avansa aktarılan: 300,75 ₺", avans);
        Assert.DoesNotContain(avans, s => s.Contains("Kapatılan borç"));
    }

    [Fact]
    public void Makbuz_TazminatliIkiBorcaMahsuptaKapatilanlarTahsilEdileneEsit()
    {
        using var t = new TestUygulamasi();
        var app = t.App;
        var (site, b) = Site(app, 1, oran: 5);
        // Two debts of 1000 one day overdue accrue 1000 × 5% / 30 each; 2003 pays both interests, the first debt and most of the second.
        foreach (var ay in new[] { "Ocak", "Şubat" })
            app.Kaydet("borc", new Kayit { ["bagimsiz_bolum_id"] = b[0], ["aciklama"] = ay, ["tutar"] = 1000, ["vade_tarihi"] = Gun(-1) });
        var makbuz = Satirlar(app, "tahsilat", Tahsilat(app, b[0], 2003m), "makbuz");
        decimal Tutar(string ad) => Tr.SayiCoz(Assert.Single(makbuz, s => s.StartsWith(ad + ": "))[(ad.Length + 2)..])!.Value;
        Assert.Equal(2003m, Tutar("Tahsil edilen"));
        Assert.Equal(2003m, Tutar("Kapatılan anapara") + Tutar("Kapatılan tazminat"));
        // Principal first: 2000 closes both principals and 3 of the 3.34 interest; the next payment pays the 0.34 left on a debt with no principal.
        app.Kaydet("site", new Kayit { ["mahsup_sirasi"] = "once_anapara" }, site);
        var sonraki = app.Bul("tahsilat", Tahsilat(app, b[0], 1m))!;
        Assert.Equal((0.34m, 0.66m), (sonraki.Ondalik("kapatilan_tazminat"), sonraki.Ondalik("avansa_aktarilan")));
    }

    [Fact]
    public void Makbuz_IptalEdilenTahsilatIcinReddedilir()
    {
        using var t = new TestUygulamasi();
        var app = t.App;
        var (_, b) = Site(app, 1);
        long id = Tahsilat(app, b[0], 100m);
        Assert.Equal("%PDF"u8.ToArray(), File.ReadAllBytes(BelgeServisi.PdfOlustur(app, "tahsilat", id, "makbuz"))[..4]);
        app.Kaydet("tahsilat", new Kayit { ["iptal"] = 1, ["iptal_nedeni"] = "Mükerrer giriş" }, id);
        Assert.Throws<Hata>(() => BelgeServisi.Olustur(app, "tahsilat", id, "makbuz"));
        Assert.Throws<Hata>(() => BelgeServisi.PdfOlustur(app, "tahsilat", id, "makbuz"));
    }

    [Fact]
    public void HesapEkstresi_BorcTazminatVeKismiOdemeSatirlariVeBakiye()
    {
        using var t = new TestUygulamasi();
        var app = t.App;
        var (_, b) = Site(app, 1, oran: 5);
        // 1000 due 30 days ago at 5% a month accrues 50; the 400 paid today closes the 50 first (TBK m.100), then 350 principal.
        app.Kaydet("borc", new Kayit { ["bagimsiz_bolum_id"] = b[0], ["aciklama"] = "Aidat", ["tutar"] = 1000, ["vade_tarihi"] = Gun(-30) });
        Tahsilat(app, b[0], 400m);
        var ekstre = Satirlar(app, "bagimsiz_bolum", b[0], "hesap-ekstresi");
        var tablo = ekstre.SkipWhile(s => !s.StartsWith("Tarih | Dönem / belge")).Skip(1).TakeWhile(s => s.Contains(" | ")).ToList();
        Assert.Equal(3, tablo.Count);
        Assert.EndsWith(" | Aidat | 1.000,00 ₺ |  | 1.000,00 ₺", tablo[0]);
        Assert.EndsWith(" | Gecikme tazminatı (KMK m.20) | 50,00 ₺ |  | 1.050,00 ₺", tablo[1]);
        Assert.EndsWith(" | Tahsilat — Nakit |  | 400,00 ₺ | 650,00 ₺", tablo[2]);
        Assert.Contains(ekstre, s => s.Contains("650,00 ₺ vadesi geçmiş borç bulunmaktadır"));
        foreach (var toplam in new[] { "Kalan anapara: 650,00 ₺", "Vadesi geçen: 650,00 ₺", "İşlemiş gecikme tazminatı: 0,00 ₺", "Ödenecek toplam: 650,00 ₺" })
            Assert.Contains(toplam, ekstre);
        // The debt rests on no operating project, so the enforcement summary claims no finalised project as its basis.
        Assert.DoesNotContain(Satirlar(app, "bagimsiz_bolum", b[0], "icra-dokumu"), s => s.Contains("kesinleşmiştir"));
    }

    [Fact]
    public void GenelKurul_HazirunKatilimiVeTutanakKararlari()
    {
        using var t = new TestUygulamasi();
        var app = t.App;
        var (site, b) = Site(app, 4);
        // attend in person, A-2 by proxy; A-4 is added to the list as absent when the meeting is saved.
        long kurul = app.Kaydet("genel_kurul", new Kayit { ["site_id"] = site, ["tur"] = "olagan", ["durum"] = "yapildi", ["toplanti_tarihi"] = Tr.Bugun() + " 19:00:00", ["yer"] = "Toplantı salonu", ["divan_baskani"] = "Malik 1", ["yazman"] = "Malik 3" }, null,
            [new Kayit { ["bagimsiz_bolum_id"] = b[0], ["katilim"] = "asaleten" },
             new Kayit { ["bagimsiz_bolum_id"] = b[1], ["katilim"] = "vekaleten", ["vekil_adi"] = "Av. Deniz Kara" },
             new Kayit { ["bagimsiz_bolum_id"] = b[2], ["katilim"] = "asaleten" }]);
        // Simple majority of the 3 present passes with 2; four fifths of all 4 units needs 4 votes, so 3 fail.
        app.Kaydet("kurul_karar", new Kayit { ["genel_kurul_id"] = kurul, ["gundem_no"] = 1, ["konu"] = "Yönetici seçimi", ["gereken_cogunluk"] = "oy_coklugu", ["kabul_sayi"] = 2, ["red_sayi"] = 1 });
        app.Kaydet("kurul_karar", new Kayit { ["genel_kurul_id"] = kurul, ["gundem_no"] = 2, ["konu"] = "Ortak alanın kiraya verilmesi", ["gereken_cogunluk"] = "nitelikli_4_5", ["kabul_sayi"] = 3 });

        var hazirun = Satirlar(app, "genel_kurul", kurul, "hazirun-cetveli");
        string Satir(int n) => Assert.Single(hazirun, s => s.Contains($" | Malik {n} | "));
        Assert.Contains(" | %25 | Asaleten |  | ", Satir(1));
        Assert.Contains(" | %25 | Vekaleten | Av. Deniz Kara | ", Satir(2));
        Assert.Contains(" | %25 | Asaleten |  | ", Satir(3));
        Assert.Contains(" | %25 | Katılmadı |  | ", Satir(4));
        foreach (var toplam in new[] { "Toplam bölüm: 4", "Katılan bölüm: 3", "Katılan arsa payı: %75", "Yeter sayı: Sağlandı" })
            Assert.Contains(toplam, hazirun);

        var tutanak = Satirlar(app, "genel_kurul", kurul, "kurul-tutanagi");
        Assert.Contains(tutanak, s => s.Contains("4 bağımsız bölümden 3 bölüm (arsa paylarının %75'si) asaleten veya vekâleten hazır bulunmuş; toplantı yeter sayısı sağlandığından"));
        int k1 = Array.IndexOf(tutanak, "1. Yönetici seçimi"), k2 = Array.IndexOf(tutanak, "2. Ortak alanın kiraya verilmesi");
        Assert.True(k1 >= 0 && k2 > k1, "decisions in agenda order");
        Assert.StartsWith("Oylama: 2 kabul, 1 ret, 0 çekimser", tutanak[k1 + 1]);
        Assert.Contains("Sonuç: Kabul", tutanak[k1 + 1]);
        Assert.Contains("Sonuç: Red", tutanak[k2 + 1]);
    }
}
