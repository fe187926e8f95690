/*
 * Checks the assembled program against the populated demo and against fresh databases. A
 * DemoUygulamasi fixture is shared by the whole class. Several tests only read it through SQL
 * consistency queries, and the field-user test switches the identity and restores it at the end.
 * Tests that save or delete build their own TestUygulamasi, which leaves the shared demo
 * unchanged. Site, Gun and Tahsilat come from the static import of BelgeTestleri.
 */
using CY.Belge;
using CY.Veri;
using static SiteDefter.Tests.BelgeTestleri;

namespace SiteDefter.Tests;

/// <summary>The program as the launcher joins it: the demo, every registered document, the sector's hooks.</summary>
public class ProgramTestleri(DemoUygulamasi demo) : IClassFixture<DemoUygulamasi>
{
    /// <summary>
    /// Runs a scalar query on the demo database and returns it as a long, binding the parameters in
    /// order to the ? markers.
    /// </summary>
    long Say(string sql, params object?[] p) => demo.App.Db.DegerTam(sql, p);

    [Fact]
    public void Demo_SdDemonunKurduguVeriTutarli()
    {
        var db = demo.App.Db;
        // Exactly these two sites exist, sorted by name.
        Assert.Equal(["Gül Bahçesi Sitesi", "Yıldız Apartmanı"], db.Satirlar("SELECT ad FROM site ORDER BY ad").Select(s => s.Metin("ad")));
        var kodlar = db.Satirlar("SELECT odeme_kodu FROM bagimsiz_bolum").Select(s => s.Metin("odeme_kodu")).ToList();
        Assert.NotEmpty(kodlar);
        // Every stored payment code passes the check-digit test, and no two units share one.
        Assert.All(kodlar, k => Assert.True(Sd.OdemeKoduGecerli(k), k));
        Assert.Equal(kodlar.Count, kodlar.Distinct().Count());

        // Every line of an approved accrual became a debt of its unit and amount; the draft has none.
        Assert.True(Say("SELECT COUNT(*) FROM tahakkuk WHERE durum = 'onaylandi'") > 0);
        // Finds approved accrual lines whose debt is missing, belongs to another accrual or unit,
        // or differs in amount; 0.004 tolerates differences under half a kuruş.
        Assert.Equal(0, Say("SELECT COUNT(*) FROM tahakkuk_kalem k JOIN tahakkuk t ON t.id = k.tahakkuk_id LEFT JOIN borc b ON b.id = k.borc_id " +
            "WHERE t.durum = 'onaylandi' AND (b.id IS NULL OR b.tahakkuk_id <> t.id OR b.bagimsiz_bolum_id <> k.bagimsiz_bolum_id OR ABS(b.tutar - k.tutar) > 0.004)"));
        // An approved accrual's total equals the sum of its debts.
        Assert.Equal(0, Say("SELECT COUNT(*) FROM tahakkuk t WHERE t.durum = 'onaylandi' AND ABS(t.toplam_tutar - (SELECT SUM(tutar) FROM borc WHERE tahakkuk_id = t.id)) > 0.004"));
        // No debt belongs to an accrual that is not approved.
        Assert.Equal(0, Say("SELECT COUNT(*) FROM borc b JOIN tahakkuk t ON t.id = b.tahakkuk_id WHERE t.durum <> 'onaylandi'"));

        // Collections are offset: a debt's paid part is what the offset lines closed of it.
        Assert.True(Say("SELECT COUNT(*) FROM tahsilat_kalem") > 0);
        // Each debt keeps tutar = odenen + kalan, and odenen equals the principal closed by the
        // collection lines that point to it.
        Assert.Equal(0, Say("SELECT COUNT(*) FROM borc b WHERE ABS(b.tutar - b.odenen - b.kalan) > 0.004 OR " +
            "ABS(b.odenen - (SELECT COALESCE(SUM(kapatilan_anapara), 0) FROM tahsilat_kalem WHERE borc_id = b.id)) > 0.004"));
        // A cancelled collection keeps no offset lines.
        Assert.Equal(0, Say("SELECT COUNT(*) FROM tahsilat_kalem k JOIN tahsilat t ON t.id = k.tahsilat_id WHERE t.iptal = 1"));

        // Bank: matched movements became a collection of their amount that points back; suggested ones name a unit.
        Assert.True(Say("SELECT COUNT(*) FROM banka_hareketi WHERE eslesme_durumu = 'eslesti'") > 0);
        // A matched movement links to a collection that links back to it, for the same unit and
        // amount.
        Assert.Equal(0, Say("SELECT COUNT(*) FROM banka_hareketi h LEFT JOIN tahsilat t ON t.id = h.tahsilat_id WHERE h.eslesme_durumu = 'eslesti' " +
            "AND (t.id IS NULL OR t.banka_hareketi_id <> h.id OR t.bagimsiz_bolum_id <> h.eslesen_bolum_id OR ABS(t.tutar - h.tutar) > 0.004)"));
        Assert.True(Say("SELECT COUNT(*) FROM banka_hareketi WHERE eslesme_durumu = 'oneri'") > 0);
        // Suggested movements name a unit, have no collection yet and score at least the
        // configured threshold, with 50 as the fallback value.
        Assert.Equal(0, Say("SELECT COUNT(*) FROM banka_hareketi WHERE eslesme_durumu = 'oneri' AND (eslesen_bolum_id IS NULL OR tahsilat_id IS NOT NULL OR eslesme_puani < ?)",
            demo.App.SektorAyarTam("eslesme_oneri_esik", 50)));

        // Heating: each calculated period shares out exactly its fuel bill; the accrued one is tied to an approved accrual.
        Assert.True(Say("SELECT COUNT(*) FROM isinma_donemi") > 0);
        // dagitilan equals the fuel bill, and the readings' toplam_pay add up to it.
        Assert.Equal(0, Say("SELECT COUNT(*) FROM isinma_donemi d WHERE ABS(d.dagitilan - d.yakit_tutari) > 0.004 OR " +
            "ABS(d.yakit_tutari - (SELECT SUM(toplam_pay) FROM isinma_okuma WHERE isinma_donemi_id = d.id)) > 0.004"));
        // Exactly one period is accrued, and its accrual is approved.
        Assert.Equal(1, Say("SELECT COUNT(*) FROM isinma_donemi d JOIN tahakkuk t ON t.id = d.tahakkuk_id WHERE d.durum = 'tahakkuk_edildi' AND t.durum = 'onaylandi'"));

        // The general assembly held: its totals are those of its attendance list and its quorum follows them.
        var kurul = db.Satir("SELECT * FROM genel_kurul WHERE durum = 'yapildi'")!;
        // toplam_bolum is the number of active units of the assembly's site.
        Assert.Equal(Say("SELECT COUNT(*) FROM bagimsiz_bolum WHERE site_id = ? AND aktif = 1", kurul.Tam("site_id")), kurul.Tam("toplam_bolum"));
        // Units present in person or by proxy count as attending, and the share sums are compared
        // after Sd.Yuvarla.
        var katilan = db.Satir("SELECT COUNT(*) n, SUM(arsa_orani) a FROM hazirun WHERE genel_kurul_id = ? AND katilim IN ('asaleten', 'vekaleten')", kurul.Id)!;
        Assert.Equal((katilan.Tam("n"), Sd.Yuvarla(katilan.Ondalik("a"))), (kurul.Tam("katilan_bolum"), Sd.Yuvarla(kurul.Ondalik("katilan_arsa_orani"))));
        // The stored quorum flag agrees with YeterSayi recomputed from the stored totals.
        Assert.True(Sd.YeterSayi(kurul.Tam("toplam_bolum"), kurul.Tam("katilan_bolum"), kurul.Ondalik("katilan_arsa_orani"), kurul.Metin("oturum")));
        Assert.Equal(1, kurul.Tam("yeter_sayi"));

        // Each live collection is split whole: closed principal, interest and advance add up to its amount.
        Assert.Equal(0, Say("SELECT COUNT(*) FROM tahsilat WHERE iptal = 0 AND ABS(tutar - kapatilan_anapara - kapatilan_tazminat - avansa_aktarilan) > 0.004"));
    }

    [Fact]
    public void Belgeler_HerKayitliBelgeBirDemoKaydiIcinPdfOlur()
    {
        var app = demo.App;
        // Pairs every document declared on any schema table with its table name.
        var semada = app.Sema.Tablolar.Values.SelectMany(v => v.Belgeler.Select(b => (Belge: b.Ad, Tablo: v.Ad))).ToList();
        foreach (var (belge, tablo) in semada)
        {
            // Takes the first demo row by id that BelgeAcik allows for the document; if none does,
            // the test fails.
            var kayit = app.Db.Satirlar($"SELECT * FROM {tablo} ORDER BY id").FirstOrDefault(k => app.Davranis.BelgeAcik(belge, k, app));
            Assert.True(kayit is not null, $"{belge}: no demo record of {tablo} allows it");
            // PdfOlustur returns a file path, and the file must start with the %PDF bytes.
            var pdf = File.ReadAllBytes(BelgeServisi.PdfOlustur(app, tablo, kayit.Id, belge));
            Assert.True(pdf.AsSpan().StartsWith("%PDF"u8), belge);
        }
        // The portal's receipt and statement are exported through DisaAktar.Pdf.
        var tahsilat = app.Db.Satir("SELECT * FROM tahsilat WHERE iptal = 0 ORDER BY id")!;
        var bolum = app.Bul("bagimsiz_bolum", tahsilat.Tam("bagimsiz_bolum_id"))!;
        // The receipt uses the first live collection, and the statement uses that collection's
        // unit, its owner and Sd.Ekstre.
        foreach (var b in new[] { SdBelgeler.PortalMakbuzu(app, tahsilat),
            SdBelgeler.PortalEkstresi(app, bolum, app.Bul("kisi", bolum.Tam("malik_id"))!, Sd.Ekstre(app, bolum.Id)) })
        {
            // DisaAktar.Pdf writes the file and leaves its path in SonDosya, which is read right
            // after.
            CY.Arayuz.DisaAktar.Pdf(app, b, b.Baslik);
            Assert.True(File.ReadAllBytes(CY.Arayuz.DisaAktar.SonDosya!).AsSpan().StartsWith("%PDF"u8), b.Baslik);
        }
    }

    [Fact]
    public void SahaKullanicisi_ListedeYalnizKendisineAtananTalepleriGorur()
    {
        var app = demo.App;
        // Lists talep under the behaviour's list condition for the current identity, or under an
        // empty condition when that returns null.
        List<Kayit> Liste() => app.Listele("talep", app.Davranis.ListeKosulu("talep", app) ?? new Kosul());
        var saha = app.Db.KolonTam("SELECT id FROM kullanici WHERE rol = 'saha'");
        Assert.NotEmpty(saha);
        try
        {
            foreach (var u in saha)
            {
                // Each field user sees a non-empty list holding exactly the requests assigned to
                // them.
                app.Kimlik.Ata(u);
                var liste = Liste();
                Assert.NotEmpty(liste);
                Assert.All(liste, k => Assert.Equal(u, k.Tam("atanan")));
                Assert.Equal(Say("SELECT COUNT(*) FROM talep WHERE atanan = ?", u), liste.Count);
            }
            // A site manager sees every request, so this role gets no narrowing.
            app.Kimlik.Ata(Say("SELECT id FROM kullanici WHERE rol = 'site_yoneticisi'"));
            Assert.Equal(Say("SELECT COUNT(*) FROM talep"), Liste().Count);
        }
        finally { app.Kimlik.Ata(null); }
    }

    [Fact]
    public void TahsilatSilinince_BankaHareketiYenidenAcilirBolumYenidenMahsupEdilir()
    {
        using var t = new TestUygulamasi();
        var app = t.App;
        var (site, b) = Site(app, 1);
        long hesap = app.Kaydet("kasa_banka", new Kayit { ["site_id"] = site, ["ad"] = "Banka", ["tur"] = "banka" });
        // There are two debts of 1000, due 40 and 10 days ago.
        long eski = app.Kaydet("borc", new Kayit { ["bagimsiz_bolum_id"] = b[0], ["aciklama"] = "Ocak aidatı", ["tutar"] = 1000, ["vade_tarihi"] = Gun(-40) });
        long yeni = app.Kaydet("borc", new Kayit { ["bagimsiz_bolum_id"] = b[0], ["aciklama"] = "Şubat aidatı", ["tutar"] = 1000, ["vade_tarihi"] = Gun(-10) });
        long hareket = app.Kaydet("banka_hareketi", new Kayit { ["hesap_id"] = hesap, ["tarih"] = Gun(-5), ["tutar"] = 1000, ["yon"] = "giris", ["aciklama"] = "AIDAT", ["gonderen_ad"] = "MALIK 1" });
        // The 1000 movement closes the older debt in full, and the 400 cash payment then goes to
        // the newer one, leaving 600.
        long havale = Sd.HareketiTahsilEt(app, hareket, b[0]);
        Tahsilat(app, b[0], 400m);
        decimal Kalan(long borc) => app.Bul("borc", borc)!.Ondalik("kalan");
        Assert.Equal((0m, 600m), (Kalan(eski), Kalan(yeni)));

        // Deleting the bank collection reopens the movement and drops that collection's offset
        // lines. The 400 cash is then offset again from the oldest debt, so the older debt keeps
        // 600 and the newer one is back at 1000.
        app.Sil("tahsilat", havale);
        var h = app.Bul("banka_hareketi", hareket)!;
        Assert.Equal("bekliyor", h.Metin("eslesme_durumu"));
        Assert.True(h.Bos("tahsilat_id"));
        // The cash payment now goes to the oldest debt.
        Assert.Equal((600m, 1000m), (Kalan(eski), Kalan(yeni)));
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM tahsilat_kalem WHERE tahsilat_id = ?", havale));
    }

    [Fact]
    public void DairelerePaylastirilanGider_TahakkukuIptalEdilmedenSilinemez()
    {
        using var t = new TestUygulamasi();
        var app = t.App;
        var (site, b) = Site(app, 2);
        // paylastir 1 marks the expense as shared among the units. An accrual with kaynak gider
        // and this gider_id writes its own id back onto the expense.
        long gider = app.Kaydet("gider", new Kayit { ["site_id"] = site, ["tarih"] = Tr.Bugun(), ["gider_kalemi"] = "onarim", ["aciklama"] = "Çatı onarımı", ["tutar"] = 1000, ["paylastir"] = 1 });
        long tahakkuk = Sd.TahakkukOlustur(app, new Kayit { ["site_id"] = site, ["donem"] = Tr.Bugun()[..7], ["tur"] = "ek_gider", ["vade_tarihi"] = Gun(10),
            ["dagitim"] = "arsa_payi", ["borclu_tipi"] = "malik", ["kaynak"] = "gider", ["gider_id"] = gider },
            Sd.SatirlarDagitarak(Sd.Bolumler(app, site, true), 1000m, "arsa_payi", "malik", "Çatı onarımı payı"), true);
        Assert.Equal(tahakkuk, app.Bul("gider", gider)!.Tam("tahakkuk_id"));

        // While its accrual stands, deleting the expense is refused and both debts remain.
        Assert.Throws<Hata>(() => app.Sil("gider", gider));
        Assert.NotNull(app.Bul("gider", gider));
        Assert.Equal(2, app.Db.DegerTam("SELECT COUNT(*) FROM borc WHERE tahakkuk_id = ?", tahakkuk));

        // Setting the accrual's durum to iptal through a normal save lifts the block, and the
        // expense can then be deleted.
        app.Kaydet("tahakkuk", new Kayit { ["durum"] = "iptal" }, tahakkuk);
        app.Sil("gider", gider);
        Assert.Null(app.Bul("gider", gider));
    }

    [Fact]
    public void Talep_HedefBitisOnceligeGoreSlaSaatiKadarSonra()
    {
        using var t = new TestUygulamasi();
        var app = t.App;
        long Talep(string oncelik) => app.Kaydet("talep", new Kayit { ["acilis"] = "2025-03-10 09:00:00", ["oncelik"] = oncelik, ["aciklama"] = "Asansör arızası" });
        string Hedef(long id) => app.Bul("talep", id)!.Metin("hedef_bitis");
        // hedef_bitis is acilis plus the priority's hours: 09:00 + 4 h gives 13:00, + 48 h gives
        // the 12th and + 168 h gives the 17th.
        long acil = Talep("acil"), normal = Talep("normal"), dusuk = Talep("dusuk");
        // Defaults: acil 4 hours, normal 48, dusuk 168.
        Assert.Equal("2025-03-10 13:00:00", Hedef(acil));
        Assert.Equal("2025-03-12 09:00:00", Hedef(normal));
        Assert.Equal("2025-03-17 09:00:00", Hedef(dusuk));

        // Raising the priority moves the target; a changed setting applies to new requests, not to an unrelated edit.
        app.Kaydet("talep", new Kayit { ["oncelik"] = "acil" }, dusuk);
        // Raising the priority to acil recomputes the target from the original opening time: 09:00
        // + 4 h.
        Assert.Equal("2025-03-10 13:00:00", Hedef(dusuk));
        // With sla_normal_saat at 24, editing only cozum_notu keeps the 48-hour target, while a
        // new normal request gets 09:00 + 24 h, the 11th.
        app.AyarYaz("sla_normal_saat", "24");
        app.Kaydet("talep", new Kayit { ["cozum_notu"] = "Parça bekleniyor" }, normal);
        Assert.Equal("2025-03-12 09:00:00", Hedef(normal));
        Assert.Equal("2025-03-11 09:00:00", Hedef(Talep("normal")));
    }
}
