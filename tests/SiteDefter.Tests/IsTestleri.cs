/*
 * Exercises the site rules on records saved through Kaydet: announcement recipients by target,
 * moving a former tenant's debts, portal users finding their person card, the overdue-debtor list,
 * accruals from an operating project, per-person statements and the vote-cap warning. Each test
 * opens its own TestUygulamasi, builds people, units and debts with the local Kisiler, Site and
 * Borc helpers, and reads results through Sd. Private page steps are reached by reflection through
 * Ozel, with arguments in the method's own order. Due dates are day offsets from today via Gun.
 */
using System.Reflection;
using CY.Veri;
using static SiteDefter.Tests.BelgeTestleri;

namespace SiteDefter.Tests;

/// <summary>The rules the pages' jobs rest on (announcements, debtor follow-up, budget accrual, statements, vote cap), on data saved through the hooks.</summary>
public class IsTestleri
{
    /// <summary>A site without late-payment interest; each unit is (blok, kapı, arsa payı, malik, oturan).</summary>
    static (long Site, long[] Bolum) Site(Uygulama app, params (string Blok, string Kapi, decimal Arsa, long? Malik, long? Oturan)[] bolumler)
    {
        // The denominator is the sum of the given land shares, so four units of 1 give 4.
        long site = app.Kaydet("site", new Kayit { ["ad"] = "İş Sitesi", ["kod"] = "IS", ["arsa_payi_payda"] = (long)bolumler.Sum(b => b.Arsa), ["gecikme_orani"] = 0 });
        // Units are saved in argument order, so index i of the returned array is the i-th tuple.
        return (site, bolumler.Select(b => app.Kaydet("bagimsiz_bolum", new Kayit { ["site_id"] = site, ["blok"] = b.Blok, ["kapi_no"] = b.Kapi,
            ["arsa_payi"] = b.Arsa, ["malik_id"] = b.Malik, ["oturan_id"] = b.Oturan })).ToArray());
    }

    /// <summary>
    /// Ids come back in the order of the names, which the tests index as k[0], k[1] and so on.
    /// </summary>
    static long[] Kisiler(Uygulama app, params string[] adlar) => adlar.Select(a => app.Kaydet("kisi", new Kayit { ["ad_soyad"] = a })).ToArray();

    /// <summary>
    /// A negative gun puts the due date in the past; with no kisi the debt belongs to no one
    /// person, only to the unit and its debtor type.
    /// </summary>
    static long Borc(Uygulama app, long bolum, decimal tutar, int gun, string tip = "kullanici", long? kisi = null) =>
        app.Kaydet("borc", new Kayit { ["bagimsiz_bolum_id"] = bolum, ["tur"] = "aidat", ["aciklama"] = "Aidat", ["tutar"] = tutar, ["vade_tarihi"] = Gun(gun), ["borclu_tipi"] = tip, ["kisi_id"] = kisi });

    [Fact]
    public void Duyuru_HedefeGoreAlicilar()
    {
        using var t = new TestUygulamasi(); var app = t.App;
        var k = Kisiler(app, "Malik Bir", "Malik İki", "Kiracı İki", "Malik Üç", "Kiracı Dört");
        // A-1 owner-occupied, A-2 let, B-1 empty, B-2 let and owned by the owner of A-1.
        var (site, b) = Site(app, ("A", "1", 1, k[0], k[0]), ("A", "2", 1, k[1], k[2]), ("B", "1", 1, k[3], null), ("B", "2", 1, k[0], k[4]));
        // Only A-2 has an overdue debt, so its owner and tenant alone are the "borclular" below.
        Borc(app, b[1], 100, -5);
        Borc(app, b[2], 100, 0);     // due today: not yet overdue
        long d = app.Kaydet("duyuru", new Kayit { ["site_id"] = site, ["baslik"] = "Su kesintisi", ["metin"] = "Yarın 10-12 arası.", ["yayin_tarihi"] = Gun(0) });
        OrderedDictionary<long, Kayit> Alicilar(string hedef, string? blok = null)
        {
            // Passing d updates the same announcement, which is read back so the recipients follow
            // the new target.
            app.Kaydet("duyuru", new Kayit { ["hedef"] = hedef, ["hedef_blok"] = blok }, d);
            return Sd.DuyuruAlicilari(app, app.Bul("duyuru", d)!);
        }
        Assert.Equal([k[0], k[1], k[2], k[3], k[4]], Alicilar("tum_sakinler").Keys);   // the owner of two units once
        // A lower-case, padded block name still selects block B; order is B-1's owner, then B-2's
        // owner and tenant.
        var blokB = Alicilar("blok", " b ");
        Assert.Equal([k[3], k[0], k[4]], blokB.Keys);
        // The owner of A-1 and B-2 is listed once, tagged with the block B unit, not A-1.
        Assert.Equal(app.Bul("bagimsiz_bolum", b[3])!.Metin("ad"), blokB[k[0]].Metin("_bolum"));
        Assert.Equal([k[0], k[1], k[3]], Alicilar("malikler").Keys);
        // The owner-occupier of A-1 is not a tenant; B-1 has no occupant.
        Assert.Equal([k[2], k[4]], Alicilar("kiracilar").Keys);
        // B-1's debt is due today, so its owner is left out.
        Assert.Equal([k[1], k[2]], Alicilar("borclular").Keys);

        // A failed address before a good one: the notice gives the failure's reason.
        string? bildirim = null;
        app.Bildirildi += (_, m) => bildirim = m;
        Ozel(typeof(DuyuruGonderSayfasi), "EpostaGonder", app, app.Bul("duyuru", d)!,
            new List<Kayit> { new() { ["eposta"] = "bozuk adres" }, new() { ["eposta"] = "iyi@ev.test" } }, "İş Sitesi");
        // The expected reason comes from sending to the same bad address, so the text is not fixed
        // in the test.
        Assert.EndsWith("1 e-posta gönderildi, 1 gönderilemedi. " + app.Posta.Gonder(["bozuk adres"], "", "", "").Hata, bildirim);
    }

    /// <summary>Calls a page's private static step as its button does.</summary>
    static void Ozel(Type sayfa, string ad, params object[] p) => sayfa.GetMethod(ad, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, p);

    [Fact]
    public void KiraciDevri_BorclarMalikeGecerBolumBakiyesiDegismez()
    {
        using var t = new TestUygulamasi(); var app = t.App;
        var k = Kisiler(app, "Malik", "Eski Kiracı", "Yeni Kiracı");
        var (_, b) = Site(app, ("A", "1", 1, k[0], k[2]));
        // Two debts of the former tenant, 100 and 50, are the ones handed to Devret.
        long[] borclar = [Borc(app, b[0], 100, -30, kisi: k[1]), Borc(app, b[0], 50, -10, kisi: k[1])];
        // A debt with no person stays where it is.
        Borc(app, b[0], 70, -5);
        Ozel(typeof(KiraciDevirSayfasi), "Devret", app, b[0], k[0], borclar.ToList());
        (decimal, int) Ozet(long? kisi) { var o = Sd.BolumOzet(app, b[0], kisi); return (o.Anapara, o.AcikBorc); }
        // The unit's totals are untouched: 100 + 50 + 70 = 220 over 3 debts.
        Assert.Equal((220m, 3), Ozet(null));
        // The owner now carries the two moved debts, 100 + 50; the 70 with no person is not his.
        Assert.Equal((150m, 2), Ozet(k[0]));
        // The former tenant is left with nothing.
        Assert.Equal(0m, Ozet(k[1]).Item1);
    }

    [Fact]
    public void Portal_SakinKullanicisiKendiKisiKartini_BagliYaDaEpostasiylaBulur()
    {
        using var t = new TestUygulamasi(); var app = t.App;
        long ayse = app.KullaniciOlustur("Ayşe Kaya", "ayse@ev.test", "Sakin123", "sakin");
        app.KullaniciOlustur("Sevgi Ak", "sevgi@ev.test", "Sakin123", "sakin");
        var k = Kisiler(app, "Ayşe Kaya", "Sevgi Ak");
        // Ayşe's card is linked to her user directly.
        app.Kaydet("kisi", new Kayit { ["portal_kullanici"] = ayse }, k[0]);
        // Sevgi's card matches only by e-mail, stored with different capitals.
        app.Kaydet("kisi", new Kayit { ["eposta"] = "SEVGI@Ev.test" }, k[1]);
        // Each call logs in first, so KullaniciKisi answers for that user.
        long? Kisi(string eposta) { Assert.True(app.Kimlik.Giris(eposta, "Sakin123")); return Sd.KullaniciKisi(app)?.Id; }
        Assert.Equal(k[0], Kisi("ayse@ev.test"));
        Assert.Null(Kisi("sevgi@ev.test"));       // no link, and her card gives no portal access
        app.Kaydet("kisi", new Kayit { ["portal_erisimi"] = 1 }, k[1]);
        Assert.Equal(k[1], Kisi("sevgi@ev.test"));   // the card's e-mail, typed with capitals
    }

    [Fact]
    public void BorcluTakip_GunEsigiBorcluTipiOdenenBorc()
    {
        using var t = new TestUygulamasi(); var app = t.App;
        var k = Kisiler(app, "Malik", "Kiracı");
        var (_, b) = Site(app, ("A", "1", 1, k[0], k[1]), ("A", "2", 1, null, null), ("A", "3", 1, null, null),
            ("A", "4", 1, null, null), ("A", "5", 1, null, null), ("A", "6", 1, null, null));
        Borc(app, b[0], 100, -10); Borc(app, b[0], 200, -40, "malik");
        // Days overdue: A-1 40 (oldest), A-2 70, A-3 100, A-4 0, A-5 200, A-6 20.
        Borc(app, b[1], 300, -70); Borc(app, b[2], 400, -100); Borc(app, b[3], 500, 0); Borc(app, b[4], 600, -200); Borc(app, b[5], 50, -20);
        long[] Liste(int gun, string tip = "") => Sd.BorcluListesi(app, null, gun, tip).Select(g => g.BolumId).ToArray();
        // Units are ranked by their oldest overdue debt: 200, 100, 70, 40, 20 days.
        Assert.Equal([b[4], b[2], b[1], b[0], b[5]], Liste(1));   // oldest first; A-4, due today, is not overdue
        app.Kaydet("tahsilat", new Kayit { ["bagimsiz_bolum_id"] = b[4], ["tarih"] = Gun(0), ["tutar"] = 600 });
        Assert.Equal([b[2], b[1], b[0], b[5]], Liste(1));         // paid A-5 drops out
        // The threshold is met by any debt of the unit: A-1's 40-day debt keeps it at 31, A-6's 20
        // days drops out.
        Assert.Equal([b[2], b[1], b[0]], Liste(31));               // A-1 stays by its 40-day-old debt
        Assert.Equal([b[2], b[1]], Liste(61));
        Assert.Equal([b[2]], Liste(91));

        var a1 = Sd.BorcluListesi(app).Single(g => g.BolumId == b[0]);
        // Anapara sums both debts, 100 + 200; Gun is the oldest debt's age.
        Assert.Equal((300m, 40), (a1.Anapara, a1.Gun));
        // The 10-day debt falls in the first age bucket, the 40-day one in the second.
        Assert.Equal([100m, 200m, 0m, 0m], a1.Yas);
        // Both the owner and the occupant of A-1 are listed, owner first.
        Assert.Equal([k[0], k[1]], a1.Kisiler);
        var malik = Assert.Single(Sd.BorcluListesi(app, null, 1, "malik"));
        // Filtered to "malik", only the 200 owner debt counts, and only the owner is listed.
        Assert.Equal((b[0], 200m, 40, k[0]), (malik.BolumId, malik.Anapara, malik.Gun, Assert.Single(malik.Kisiler)));
        // Filtered to "kullanici", A-1's age is 10 days, so it falls behind A-6's 20.
        Assert.Equal([b[2], b[1], b[5], b[0]], Liste(1, "kullanici"));   // A-1 now by its 10-day-old debt
    }

    [Fact]
    public void ProjedenTahakkuk_KalemDagitimiBorcluTipiAylikTutar()
    {
        using var t = new TestUygulamasi(); var app = t.App;
        var k = Kisiler(app, "Malik Bir", "Kiracı Bir", "Malik İki");
        var (site, b) = Site(app, ("A", "1", 2, k[0], k[1]), ("A", "2", 1, k[2], null), ("A", "3", 1, null, null));
        // Only non-draft projects get a notification date; an item with no distribution or debtor
        // type gets "otomatik".
        long Proje(string bas, string bit, string durum, params (string Kalem, decimal Yillik, string? Dagitim, string? Borclu)[] kalemler) =>
            app.Kaydet("isletme_projesi", new Kayit { ["site_id"] = site, ["baslangic"] = bas, ["bitis"] = bit, ["durum"] = durum, ["teblig_tarihi"] = durum == "taslak" ? null : "2023-12-01" }, null,
                kalemler.Select(x => new Kayit { ["gider_kalemi"] = x.Kalem, ["yillik_tutar"] = x.Yillik, ["dagitim"] = x.Dagitim ?? "otomatik", ["borclu_tipi"] = x.Borclu ?? "otomatik" }).ToList());
        long eski = Proje("2024-01-01", "2024-12-31", "kesinlesti", ("kapici", 1200, null, null));
        long p = Proje("2025-01-01", "2025-12-31", "kesinlesti", ("kapici", 3600, null, null), ("elektrik", 4800, null, null),
            ("demirbas", 1200, null, null), ("asansor", 720, "esit", "malik"));
        // A draft whose dates cover March 2025 but which must not be chosen.
        Proje("2025-03-01", "2025-11-30", "taslak", ("kapici", 9600, null, null));
        // A finalised project beats a newer draft for the same date; past every project the latest-ended one applies.
        Assert.Equal([eski, p, p], new[] { "2024-06-15", "2025-03-15", "2026-01-15" }.Select(g => Sd.GecerliProje(app, site, g).Id));

        // Monthly: kapıcı 300 equal (100 each, occupant); elektrik 400 by land share 2:1:1 (occupant);
        // demirbaş 100 by land share (owner); asansör 60 equal and owner as the item says.
        var satirlar = Sd.SatirlarProjeden(app, Sd.GecerliProje(app, site, "2025-03-15"), Sd.Bolumler(app, site), "2025-03");
        // Rows sum items per unit and debtor type: A-1 occupant 100 + 200 = 300, owner 50 + 20 =
        // 70; A-2 has no occupant, so its owner takes both rows, 100 + 100 = 200 and 25 + 20 = 45;
        // A-3 has no one, so its rows carry no person.
        Assert.Equal([(b[0], "kullanici", k[1], 300m), (b[0], "malik", k[0], 70m), (b[1], "kullanici", k[2], 200m), (b[1], "malik", k[2], 45m),
            (b[2], "kullanici", 0L, 200m), (b[2], "malik", 0L, 45m)], satirlar.Select(s => (s.Bolum.Id, s.BorcluTipi, s.KisiId ?? 0, s.Tutar)));
        // The row labels name the month in Turkish with its year.
        Assert.Equal(["Mart 2025 aidat", "Mart 2025 demirbaş / onarım avansı"], satirlar.Take(2).Select(s => s.Aciklama));
    }

    [Fact]
    public void Ekstre_KiraciKendiSatirlariniMalikTumBolumuGorur()
    {
        using var t = new TestUygulamasi(); var app = t.App;
        var k = Kisiler(app, "Malik", "Kiracı", "Eski Kiracı");
        var (_, b) = Site(app, ("A", "1", 1, k[0], k[1]));
        // A debt of a former tenant; it must appear neither on the current tenant's statement nor
        // be paid by his payment.
        Borc(app, b[0], 50, -30, kisi: k[2]);     // left by the former tenant
        Borc(app, b[0], 100, -20);                // the tenant's dues
        Borc(app, b[0], 200, -10, "malik");       // the owner's share
        // The tenant pays 40 towards his own debts only.
        app.Kaydet("tahsilat", new Kayit { ["bagimsiz_bolum_id"] = b[0], ["tarih"] = Gun(0), ["tutar"] = 40, ["kapsam"] = "kisi" });
        // The running balance of each line of the statement, for one person or for the whole unit
        // when kisi is null.
        decimal[] Bakiye(long? kisi) => Sd.Ekstre(app, b[0], kisi).Satirlar.Select(s => s.Bakiye).ToArray();
        // The tenant sees his 100 debt with no person and his 40 payment: 100, then 60.
        Assert.Equal([100m, 60m], Bakiye(k[1]));
        Assert.Equal([50m], Bakiye(k[2]));
        // The whole unit runs 50, +100, +200, -40, in date order.
        Assert.Equal([50m, 150m, 350m, 310m], Bakiye(null));
        var kiraci = Sd.BolumOzet(app, b[0], k[1]);
        var bolum = Sd.BolumOzet(app, b[0]);
        Assert.Equal((60m, 1), (kiraci.Anapara, kiraci.AcikBorc));
        // The 40 closed part of the tenant's 100, so all three debts stay open.
        Assert.Equal((310m, 3), (bolum.Anapara, bolum.AcikBorc));
    }

    [Fact]
    public void OySiniri_BirMalikOylarinUcteBiriniAsamaz()
    {
        using var t = new TestUygulamasi(); var app = t.App;
        var k = Kisiler(app, "Çok Daireli");
        // One person owns both units from the start.
        var (site, _) = Site(app, ("A", "1", 1, k[0], null), ("A", "2", 1, k[0], null));
        // Units added here have no owner, so they raise only the count.
        long Bolum(string kapi) => app.Kaydet("bagimsiz_bolum", new Kayit { ["site_id"] = site, ["blok"] = "A", ["kapi_no"] = kapi, ["arsa_payi"] = 1 });
        Assert.Null(Sd.OySiniriUyarisi(app, site));       // under 3 units the check is skipped
        Bolum("3");
        Assert.StartsWith("Çok Daireli 2 bölümün maliki", Sd.OySiniriUyarisi(app, site));   // 2 of 3
        Bolum("4"); long b5 = Bolum("5"); Bolum("6");
        Assert.Null(Sd.OySiniriUyarisi(app, site));       // 2 of 6 is a third, not more
        // An inactive unit is left out of the count, so 2 of 5 is over a third again.
        app.Kaydet("bagimsiz_bolum", new Kayit { ["aktif"] = 0 }, b5);
        Assert.NotNull(Sd.OySiniriUyarisi(app, site));    // 2 of the 5 active
    }
}
