/*
 * Tests the sector rules one at a time on a fresh database per test (TestUygulamasi), saving
 * records through K so that the table hooks fill in computed fields as they do in the program.
 * Site and Hesap wrap K to create a site with its units and an account, and most tests build those
 * first because units, accounts and debts refer to the site id. Pure helpers of Sd need no
 * database and are called directly: the Luhn check digit, header guessing, CSV and text decoding,
 * and heating distribution.
 */
using System.Text;
using CY.Veri;

namespace SiteDefter.Tests;

/// <summary>The rules the jobs rest on, called as the program calls them (sector hooks, fresh database).</summary>
public class KuralTestleri
{
    /// <summary>A site (payda = sum of the shares) and its units, through the hooks.</summary>
    static (long Site, long[] Bolum) Site(Uygulama app, string kod, params (string Blok, string Kapi, decimal Arsa)[] bolumler)
    {
        // The share denominator is the plain sum of the unit shares cast to long, so shares 120
        // and 280 give 400 and any fraction is truncated.
        long site = K(app, "site", new Kayit { ["ad"] = "Site " + kod, ["kod"] = kod, ["arsa_payi_payda"] = (long)bolumler.Sum(b => b.Arsa) });
        // Units are saved in argument order, so the returned id array lines up with bolumler and
        // tests can index b[0], b[1] by that order.
        return (site, bolumler.Select(b => K(app, "bagimsiz_bolum", new Kayit { ["site_id"] = site, ["blok"] = b.Blok, ["kapi_no"] = b.Kapi, ["arsa_payi"] = b.Arsa })).ToArray());
    }

    /// <summary>
    /// Opening balance and date are optional; the bank account in the balance test passes neither
    /// and shows 0 until a transfer reaches it.
    /// </summary>
    static long Hesap(Uygulama app, long site, string tur, decimal? acilis = null, string? tarih = null) =>
        K(app, "kasa_banka", new Kayit { ["site_id"] = site, ["ad"] = tur, ["tur"] = tur, ["acilis_bakiye"] = acilis, ["acilis_tarihi"] = tarih });

    /// <summary>
    /// Saves with no child lines and KaydetSecenek.SessizSecenek; passing id updates that record
    /// instead of inserting one, as the owner assignments in the matching test do.
    /// </summary>
    static long K(Uygulama app, string tablo, Kayit k, long? id = null) => app.Kaydet(tablo, k, id, null, KaydetSecenek.SessizSecenek);

    /// <summary>
    /// Counts every row of a table under an empty condition; used to prove that a refused save left
    /// nothing behind.
    /// </summary>
    static long Say(Uygulama app, string tablo) => app.Say(tablo, new Kosul());

    [Fact]
    public void Bolum_KayittaArsaOraniPaydadanHesaplanir()
    {
        using var t = new TestUygulamasi(); var app = t.App;
        var (_, b) = Site(app, "ORN", ("A", "1", 120), ("A", "2", 280));
        // The save hook derives arsa_orani as share over denominator in percent: 120/400 = 30 and
        // 280/400 = 70.
        Assert.Equal([30m, 70m], b.Select(id => app.Bul("bagimsiz_bolum", id)!.Ondalik("arsa_orani")));
    }

    [Fact]
    public void OdemeKodu_KontrolHanesi()
    {
        Assert.Equal(3, Sd.LuhnHane("7992739871"));      // the textbook Luhn example 7992739871-3
        // G=16 U=30 L=21 A=10 012: Luhn of 16302110012 is 4.
        string kod = Sd.OdemeKodu("GUL", "A", "12");
        // The site code, block, door padded to three digits and the Luhn digit are joined by
        // hyphens.
        Assert.Equal("GUL-A-012-4", kod);
        // Lower case, ü and extra leading zeros normalize to the same code.
        Assert.Equal(kod, Sd.OdemeKodu("gül", "a", "0012"));
        // With an empty site code and block the result is SD-000-3, so the site part falls back to
        // SD and the empty block leaves no segment.
        Assert.Equal("SD-000-3", Sd.OdemeKodu("", "", "0"));
        Assert.True(Sd.OdemeKoduGecerli(kod));
        // Validation ignores surrounding spaces, letter case and a doubled hyphen.
        Assert.True(Sd.OdemeKoduGecerli(" gul-a--012-4 "));
        // A changed door, a wrong check digit, a missing or two-digit check part and a bare digit
        // are all refused.
        foreach (var bozuk in new[] { "GUL-A-013-4", "GUL-A-012-5", "GUL-A-012-", "GUL-A-012-44", "4" })
            Assert.False(Sd.OdemeKoduGecerli(bozuk), bozuk);
    }

    [Fact]
    public void SablonTahmin_Basliklar()
    {
        // Both dictionaries are compared as key-sorted sequences, so insertion order does not
        // matter.
        static void Esit(Dictionary<string, int> beklenen, Dictionary<string, int> bulunan) =>
            Assert.Equal(beklenen.OrderBy(x => x.Key), bulunan.OrderBy(x => x.Key));
        // Each field maps to its column index, and baslik = 1 marks the first row as a header row.
        Esit(new() { ["tarih"] = 0, ["aciklama"] = 1, ["tutar"] = 2, ["gonderen"] = 3, ["iban"] = 4, ["referans"] = 5, ["baslik"] = 1 },
            Sd.SablonTahmin(["İşlem Tarihi", "Açıklama", "Tutar", "Karşı Taraf", "Karşı IBAN", "Dekont No"]));
        // "Borç/Alacak Tutarı" are debit/credit, "Gönderen IBAN" an IBAN, "Bakiye" nothing.
        Esit(new() { ["tarih"] = 0, ["aciklama"] = 1, ["borc"] = 2, ["alacak"] = 3, ["iban"] = 5, ["referans"] = 6, ["baslik"] = 1 },
            Sd.SablonTahmin(["Tarih", "Açıklama", "Borç Tutarı", "Alacak Tutarı", "Bakiye", "Gönderen IBAN", "Fiş No"]));
        // A row of values (a date, text and an amount) gets baslik 0, so it is taken as data and
        // not as headers.
        Assert.Equal(0, Sd.SablonTahmin(["05.03.2025", "AIDAT", "1.850,00"])["baslik"]);
    }

    [Fact]
    public void CsvOku_MetinCoz()
    {
        // The input mixes CRLF, an empty line, padded fields, a quoted field holding ';' and
        // doubled quotes, and a quoted newline. The data row being r[1] shows that the empty line
        // is dropped.
        var r = Sd.CsvOku("Tarih;Açıklama;Tutar\r\n\r\n 05.03.2025 ;\"AIDAT; A-5 \"\"Mart\"\"\";\"1.850,00\"\r\nx;\"iki\nsatır\";y");
        Assert.Equal(["05.03.2025", "AIDAT; A-5 \"Mart\"", "1.850,00"], r[1]);
        Assert.Equal(["x", "iki\nsatır", "y"], r[2]);
        // Tab-separated input with a trailing newline yields exactly two rows, so the final empty
        // line does not become a row.
        Assert.Equal([["Bölüm", "Okuma"], ["A-1", "1.210,4"]], Sd.CsvOku("Bölüm\tOkuma\nA-1\t1.210,4\n"));
        Assert.Equal(["a\tb", "c"], Sd.CsvOku("a\tb;c")[0]);   // ';' wins in a mixed first line

        const string metin = "Işık Şükrü Çağ";
        byte[] utf8 = Encoding.UTF8.GetBytes(metin);
        // A UTF-8 byte-order mark is stripped, and plain UTF-8 without one is still recognised.
        Assert.Equal(metin, Sd.MetinCoz([0xEF, 0xBB, 0xBF, .. utf8]));
        Assert.Equal(metin, Sd.MetinCoz(utf8));
        // Windows-1254: ş FE, ı FD, Ş DE, ü FC, Ç C7, ğ F0.
        Assert.Equal(metin, Sd.MetinCoz([0x49, 0xFE, 0xFD, 0x6B, 0x20, 0xDE, 0xFC, 0x6B, 0x72, 0xFC, 0x20, 0xC7, 0x61, 0xF0]));
    }

    [Fact]
    public void Eslesme_Puanlar_PuanRengi()
    {
        using var t = new TestUygulamasi(); var app = t.App;
        // There are two blocks, A and B, which the bare "DAIRE 2" case relies on.
        var (site, b) = Site(app, "GUL", ("A", "1", 1), ("A", "2", 1), ("B", "1", 1));
        long ozgur = K(app, "kisi", new Kayit { ["ad_soyad"] = "Özgür Aydemir" });
        long serdar = K(app, "kisi", new Kayit { ["ad_soyad"] = "Serdar Kaya", ["kayitli_ibanlar"] = "TR33 0006 1005 1978 6457 8413 26" });
        // The second unit gets one person as owner and occupant, and the third gets a person with
        // a registered IBAN as owner. The first unit gets an open debt of 1850 so that the amount
        // signal can fire.
        K(app, "bagimsiz_bolum", new Kayit { ["malik_id"] = ozgur, ["oturan_id"] = ozgur }, b[1]);
        K(app, "bagimsiz_bolum", new Kayit { ["malik_id"] = serdar }, b[2]);
        K(app, "borc", new Kayit { ["bagimsiz_bolum_id"] = b[0], ["tur"] = "aidat", ["tutar"] = 1850, ["vade_tarihi"] = "2025-01-10" });
        string kod = Sd.Kompakt(app.Bul("bagimsiz_bolum", b[1]).Metin("odeme_kodu"));   // GULA0025

        // The context is taken after the units, people and debt are saved, so their codes, names,
        // IBANs and open amounts are in it.
        var baglam = Sd.EslesmeBaglam(app, site);
        Kayit H(string aciklama, string? ad = null, string? iban = null, decimal tutar = 1m) =>
            new() { ["aciklama"] = aciklama, ["gonderen_ad"] = ad, ["gonderen_iban"] = iban, ["tutar"] = tutar };
        // When kisi is not given, the check accepts whatever person the scorer returns and
        // compares only the unit and the score.
        void Puan(long? bolum, int puan, Kayit h, long? kisi = null)
            { var s = Sd.EslesmePuanla(baglam, h); Assert.Equal((bolum, puan, kisi ?? s.KisiId), (s.BolumId, s.Puan, s.KisiId)); }
        // Signal weights as traced below: payment code 60, IBAN 40, block and door text 25, full
        // name 20, amount equal to an open debt 15.
        Puan(b[1], 60, H(kod + " AIDAT"));
        // The IBAN is registered with spaces and sent without them, and it still matches.
        Puan(b[2], 40, H("HAVALE", iban: "TR330006100519786457841326"), serdar);
        Puan(b[1], 25, H("a blok daire 2 aidat"));
        Puan(null, 0, H("DAIRE 2"));                 // two blocks: a door alone is no signal
        Puan(null, 0, H("A12 AIDAT"));               // door 12 is not door 1
        Puan(b[1], 20, H("AIDAT", "OZGUR AYDEMIR"), ozgur);
        Puan(null, 0, H("AIDAT", "AYDEMIR"));        // one of two name parts is not enough
        // The amount 1850 equals the first unit's open debt, which gives that unit 15.
        Puan(b[0], 15, H("AIDAT", tutar: 1850m));
        Puan(b[1], 100, H(kod + " A BLOK D:2", "Özgür Aydemir"));   // 60 + 25 + 20, capped at 100

        // Through the bank-movement hook: from the suggestion threshold (50) on a unit is proposed.
        long hesap = Hesap(app, site, "banka");
        // Each movement is saved through the hook and reloaded, so the match state, score and unit
        // read back are the ones the hook stored.
        Kayit Kaydet(Kayit h) { h["hesap_id"] = hesap; h["tarih"] = "2025-02-01"; return app.Bul("banka_hareketi", K(app, "banka_hareketi", h))!; }
        var oneri = Kaydet(H(kod + " AIDAT"));
        Assert.Equal(("oneri", b[1]), (oneri.Metin("eslesme_durumu"), oneri.Tam("eslesen_bolum_id")));
        var zayif = Kaydet(H("AIDAT", tutar: 1850m));
        // Below the suggestion threshold the state stays bekliyor and the score is still recorded.
        Assert.Equal(("bekliyor", 15L), (zayif.Metin("eslesme_durumu"), zayif.Tam("eslesme_puani")));
        Assert.True(zayif.Bos("eslesen_bolum_id"));

        // Under the default settings, 80 and above is green, 50 to 79 is yellow and below 50 is
        // red.
        Assert.Equal(["yesil", "sari", "sari", "kirmizi"], new[] { 80, 79, 50, 49 }.Select(p => Sd.PuanRengi(app, p)));
        // Raising eslesme_oto_esik to 90 moves the green boundary, so 85 turns yellow; the setting
        // is read at call time.
        app.AyarYaz("eslesme_oto_esik", "90");
        Assert.Equal("sari", Sd.PuanRengi(app, 85));
    }

    [Fact]
    public void Isinma_70_30_Okunamayan()
    {
        // Each entry is (m², reading, unreadable), for a bill of 1000 with 30 percent common. The
        // estimated unit's consumption is multiplied by 1.2.
        var sonuc = Sd.IsinmaDagit(new(StringComparer.Ordinal) { ["a"] = new(60m, 150m, false), ["b"] = new(40m, 50m, false), ["c"] = new(50m, 0m, true) }, 1000m, 30m, 1.2m);
        var p = sonuc.Satirlar;
        // 200 units / 100 read m² = 2 per m², c: 2 · 50 · 1.2 = 120. Common 300 by m²: 120 / 80 / 100.
        Assert.True(p["c"].Tahmini);
        Assert.Equal(120m, p["c"].BirimHesap);
        Assert.Equal([120m, 80m, 100m], p.Values.Select(x => x.Ortak));
        // 700 over 320 units rounds to 1000.01 in all; the kuruş comes off the largest share.
        Assert.Equal([448.12m, 189.38m, 362.50m], p.Values.Select(x => x.Toplam));
        Assert.Equal(1000m, p.Values.Sum(x => x.Toplam));

        // With every unit unreadable there is nothing to share by reading, so SadeceM2 is set and
        // the whole bill goes by m².
        var m2 = Sd.IsinmaDagit(new(StringComparer.Ordinal) { ["a"] = new(10m, 0m, true), ["b"] = new(10m, 0m, true), ["c"] = new(10m, 0m, true) }, 100m, 30m);
        Assert.True(m2.SadeceM2);
        // 100/3 rounds to 33.33 each, and the leftover kuruş goes to the first unit.
        Assert.Equal([33.34m, 33.33m, 33.33m], m2.Satirlar.Values.Select(x => x.Toplam));
    }

    [Fact]
    public void HesapBakiye_TarihKesimi()
    {
        using var t = new TestUygulamasi(); var app = t.App;
        var (site, b) = Site(app, "HSP", ("A", "1", 1));
        // The cash account opens with 1000 on 2025-01-01, and the bank account has no opening
        // balance.
        long kasa = Hesap(app, site, "kasa", 1000m, "2025-01-01"), banka = Hesap(app, site, "banka");
        K(app, "tahsilat", new Kayit { ["bagimsiz_bolum_id"] = b[0], ["tarih"] = "2025-01-10", ["tutar"] = 250, ["hesap_id"] = kasa });
        // This collection is cancelled (iptal 1) and adds nothing, so the balance on the 10th is
        // 1000 + 250 = 1250.
        K(app, "tahsilat", new Kayit { ["bagimsiz_bolum_id"] = b[0], ["tarih"] = "2025-01-10", ["tutar"] = 99, ["hesap_id"] = kasa, ["iptal"] = 1 });
        // 100 + 20% VAT dated the 15th, paid the 20th; an unpaid expense moves no money.
        K(app, "gider", new Kayit { ["site_id"] = site, ["tarih"] = "2025-01-15", ["tutar"] = 100, ["kdv_orani"] = "20", ["odeme_durumu"] = "odendi", ["odeme_tarihi"] = "2025-01-20", ["hesap_id"] = kasa });
        K(app, "gider", new Kayit { ["site_id"] = site, ["tarih"] = "2025-01-15", ["tutar"] = 500, ["odeme_durumu"] = "odenecek", ["hesap_id"] = kasa });
        K(app, "hesap_hareketi", new Kayit { ["tarih"] = "2025-01-25", ["tutar"] = 300, ["kaynak_hesap_id"] = kasa, ["hedef_hesap_id"] = banka });

        // The expected balances trace as follows. Before the opening date the balance is 0. The
        // paid expense counts on its payment date, not its expense date, so on the 19th the
        // balance is still 1250 and on the 20th it is 1250 − 120 = 1130. The transfer on the 25th
        // leaves 830, and null means no date cutoff.
        Assert.Equal([0m, 1250m, 1250m, 1130m, 830m],
            new[] { "2024-12-31", "2025-01-10", "2025-01-19", "2025-01-20 18:00:00", null }.Select(d => Sd.HesapBakiye(app, kasa, d)));
        // The transfer adds 300 to the bank only from the 25th.
        Assert.Equal([0m, 300m], new[] { "2025-01-24", null }.Select(d => Sd.HesapBakiye(app, banka, d)));
        // A period holding the opening date: the balance the day before plus the period's movements is its closing balance.
        Assert.Equal(Sd.HesapBakiye(app, kasa, "2025-01-31"), Sd.HesapBakiye(app, kasa, "2024-12-15")
            + Sd.HesapHareketleri(app, kasa, "2024-12-16", "2025-01-31").Sum(x => x.Giris - x.Cikis));
    }

    [Fact]
    public void KancaHatasi_HicbirSeyKaydetmez()
    {
        using var t = new TestUygulamasi(); var app = t.App;
        var (site, b) = Site(app, "HTA", ("A", "1", 1), ("A", "2", 1));
        long hesap = Hesap(app, site, "banka");
        Kayit Hareket(string aciklama) => new() { ["hesap_id"] = hesap, ["tarih"] = "2025-02-01", ["tutar"] = 500, ["aciklama"] = aciklama, ["referans"] = "DK1" };
        app.Kaydet("banka_hareketi", Hareket("AIDAT A-1"));
        // Same day, amount, direction, reference; the description differs only in spacing and case.
        Assert.Throws<Hata>(() => app.Kaydet("banka_hareketi", Hareket(" aidat a 1")));
        // The count is still 1, so the refused duplicate wrote nothing.
        Assert.Equal(1, Say(app, "banka_hareketi"));

        // A transfer whose source and target are the same account is refused.
        Assert.Throws<Hata>(() => K(app, "hesap_hareketi", new Kayit { ["tarih"] = "2025-02-01", ["tutar"] = 10, ["kaynak_hesap_id"] = hesap, ["hedef_hesap_id"] = hesap }));
        Assert.Equal(0, Say(app, "hesap_hareketi"));

        // 200 is split equally over the two units. With true the accrual comes back approved, with
        // one debt per line.
        var satirlar = Sd.SatirlarDagitarak(Sd.Bolumler(app, site), 200m, "esit", "kullanici", "Aidat");
        long tid = Sd.TahakkukOlustur(app, new Kayit { ["site_id"] = site, ["donem"] = "2025-01", ["tur"] = "aidat", ["vade_tarihi"] = "2025-01-10" }, satirlar, true);
        // Deleting an approved accrual is refused, and its state, debts and lines all stay.
        Assert.Contains("silinemez", Assert.Throws<Hata>(() => app.Sil("tahakkuk", tid)).Message);
        Assert.Equal("onaylandi", app.Bul("tahakkuk", tid)!.Metin("durum"));
        Assert.Equal((2L, 2L), (Say(app, "borc"), (long)app.Kalemler("tahakkuk", tid).Count));
    }

    [Fact]
    public void Kalemler_ZorunluAlaniBosSatirReddedilir()
    {
        using var t = new TestUygulamasi(); var app = t.App;
        var (site, b) = Site(app, "KLM", ("A", "1", 1));
        // Only the line missing bagimsiz_bolum_id is reported, with errors keyed by field name;
        // the line without tutar raises nothing.
        var h = Assert.Throws<DogrulamaHatasi>(() => app.Kaydet("tahakkuk", new Kayit { ["site_id"] = site, ["donem"] = "2025-01", ["tur"] = "aidat" }, null,
            [new Kayit { ["tutar"] = 55 }, new Kayit { ["bagimsiz_bolum_id"] = b[0] }]));
        Assert.Equal(["bagimsiz_bolum_id"], h.Hatalar.Keys);
        // For an operating project the line field that is checked is yillik_tutar.
        h = Assert.Throws<DogrulamaHatasi>(() => app.Kaydet("isletme_projesi", new Kayit { ["site_id"] = site, ["baslangic"] = "2025-01-01", ["bitis"] = "2025-12-31" }, null,
            [new Kayit { ["gider_kalemi"] = "kapici" }]));
        Assert.Equal(["yillik_tutar"], h.Hatalar.Keys);
        // Neither header row was saved, so one bad line rejects the whole record.
        Assert.Equal(0, Say(app, "tahakkuk") + Say(app, "isletme_projesi"));
    }

    [Fact]
    public void SilinenKaydinNumarasi_YenidenVerilmez()
    {
        using var t = new TestUygulamasi(); var app = t.App;
        var (_, b) = Site(app, "NUM", ("A", "1", 1));
        // After the last collection is deleted, the next id is still greater, so a deleted number
        // is not handed out again.
        long Tahsilat() => K(app, "tahsilat", new Kayit { ["bagimsiz_bolum_id"] = b[0], ["tarih"] = "2025-01-10", ["tutar"] = 10 });
        Tahsilat(); long son = Tahsilat();
        app.Sil("tahsilat", son);
        Assert.True(Tahsilat() > son);
    }
}
