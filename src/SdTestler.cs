/*
 * Five behaviour tests for the site ledger engine Sd, registered through Kaydet. Each test builds
 * its own site with TestSite under a different site code, saves records through app.Kaydet and
 * then reads the stored results back with app.Bul or direct SQL. The assertions depend on what
 * saving triggers: allocating a payment, applying advances, computing meeting counts and changing
 * project status. Amounts are compared as fixed two-decimal strings from Para, so formatting and
 * rounding are part of every check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using CY.Veri;

namespace SiteDefter;

/// <summary>Site Defteri borç motorunun testleri: tahakkuk, yaşlandırma
/// (30-60-90), TBK m.100 mahsup sırası, ödeme kodu ve banka ekstresi
/// eşleştirme, ısınma paylaştırma ve kat malikleri kurulu toplantıları.</summary>
public static class SdTestler
{
    /// <summary>
    /// Invariant culture keeps door numbers, years and dates in a fixed format, independent of the
    /// machine's regional settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Testler için site + n bölüm (her bölümün arsa payı 1; sessiz kayıt seçeneği kullanılır).</summary>
    static (long SiteId, List<long> Bolumler) TestSite(Uygulama app, string kod, int n, Kayit? siteEk = null)
    {
        // Every record created here uses the silent save option.
        var secenek = KaydetSecenek.SessizSecenek;
        // Caller-supplied fields form the starting record; with no siteEk it starts empty and
        // takes every default below.
        var kayit = siteEk?.Kopya() ?? new Kayit();
        // arsa_payi_payda is set to n because each of the n sections gets a land share of 1, so
        // the shares add up to the denominator.
        var site = new Kayit { ["ad"] = $"Test Sitesi {kod}", ["kod"] = kod, ["tur"] = "apartman", ["arsa_payi_payda"] = n, ["aidat_vade_gunu"] = 10, ["gecikme_orani"] = 5, ["gecikme_esasi"] = "gunluk_basit", ["mahsup_sirasi"] = "once_tazminat", ["aktif"] = 1 };
        // Defaults fill only missing keys, so a caller value such as merkezi_isitma = 1 from
        // Isinma is kept.
        foreach (var (a, v) in site) if (!kayit.ContainsKey(a)) kayit[a] = v;
        long sid = app.Kaydet("site", kayit, null, null, secenek);
        var bolumler = new List<long>();
        // Door numbers run from 1 to n in block A; every section has the same 100 m² and share 1,
        // so dividing by share splits evenly.
        for (int i = 1; i <= n; i++)
            bolumler.Add(app.Kaydet("bagimsiz_bolum", new Kayit { ["site_id"] = sid, ["blok"] = "A", ["kapi_no"] = i.ToString(Inv), ["tip"] = "daire", ["brut_m2"] = 100, ["arsa_payi"] = 1, ["aktif"] = 1 }, null, null, secenek));
        return (sid, bolumler);
    }

    /// <summary>İşlemin beklenen biçimde hata vermesi: hata iletisini, hata
    /// vermezse boş döndürür (test yazmayı kısa tutan yardımcı).</summary>
    static string HataBekle(Uygulama app, Action fn, string neden)
    {
        // Only Hata is caught; any other exception propagates and fails the test.
        try { fn(); }
        catch (Hata h) { return h.Message; }
        // Reached only when fn did not throw; the recorded failure is followed by "", so message
        // checks such as Contains("Mükerrer") also fail.
        app.Dogrula(false, neden);
        return "";
    }

    /// <summary>
    /// Converts any stored value to decimal and formats it with Sd.TutarNokta; the assertions
    /// expect a dot and two decimals, e.g. "100.00".
    /// </summary>
    static string Para(object? x) => Sd.TutarNokta(Cevir.Ondalik(x));

    /// <summary>
    /// Re-evaluated on every access rather than cached.
    /// </summary>
    static string Bugun => Tr.Bugun();

    public static void Kaydet(Davranis d)
    {
        // Each description is paired with a method that receives the Uygulama instance under test.
        d.Test("Toplu tahakkuk: arsa payıyla dağıtım, kuruş farkı, mükerrer ve tahsilatlı iptal engeli", Tahakkuk);
        d.Test("Tahsilat: önce gecikme tazminatı (TBK m.100), en eski borç önce (FIFO), fazlası avans ve sonraki borca mahsup", GecikmeMahsup);
        d.Test("Ödeme kodu (Luhn) ve banka ekstresinden puanlı eşleştirme, mükerrer engeli, IBAN öğrenme", OdemeEslestirme);
        d.Test("70/30 ısınma paylaştırma: okunamayan bölüm tahmini ve toplamın yakıt tutarına eşitliği", Isinma);
        d.Test("Kat malikleri kurulu: yeter sayı, nitelikli çoğunluk, bütçe kararıyla proje onayı ve 7 günlük itiraz süresi", Kurul);
    }

    // ----------------------------------------------------- Tahakkuk

    static void Tahakkuk(Uygulama app)
    {
        // Three sections with share 1 each, so 100 does not split evenly.
        var (siteId, bolumler) = TestSite(app, "TTA", 3);

        // Önizleme 100 / 3 = 33,33 üretmeli; fark (0,01) en büyük paya.
        var satirlar = Sd.SatirlarDagitarak(Sd.Bolumler(app, siteId, true), 100m, "arsa_payi", "kullanici", "Test aidatı");
        // Ordinal sorting makes the comparison independent of which section received the extra
        // cent.
        var tutarlar = satirlar.Select(s => Para(s.Tutar)).OrderBy(x => x, StringComparer.Ordinal).ToList();
        app.Dogrula(tutarlar.SequenceEqual(new[] { "33.33", "33.33", "33.34" }), $"Kuruş farkı en büyük paya eklenmeli (33,33 / 33,33 / 33,34), bulunan: {string.Join(" / ", tutarlar)}");

        // AddDays(1 - Day) moves to the 1st before going back two months, which avoids month-end
        // clamping; the "-10" due date built from this period is therefore always in the past.
        var donem = Saat.Bugun.AddDays(1 - Saat.Bugun.Day)
                     .AddMonths(-2).ToString("yyyy-MM", Inv);
        var baslik = new Kayit { ["site_id"] = siteId, ["donem"] = donem, ["tur"] = "aidat", ["aciklama"] = "Test aidatı", ["vade_tarihi"] = donem + "-10", ["dagitim"] = "arsa_payi", ["borclu_tipi"] = "kullanici", ["kaynak"] = "elle" };
        long tid = Sd.TahakkukOlustur(app, baslik, satirlar, true);
        // COALESCE returns 0 rather than NULL when the accrual produced no rows.
        var t = app.Db.Satir("SELECT COUNT(*) AS n, COALESCE(SUM(`tutar`),0) AS t FROM `borc` WHERE `tahakkuk_id` = ?", tid);
        // The rows must exist straight after TahakkukOlustur returns; their sum must be exactly
        // 100.00, including the cent added to one share.
        app.Dogrula(t.Tam("n") == 3 && Para(t["t"]) == "100.00", $"Onayda 3 borç kaydı ve toplam 100,00 oluşmalı, bulunan: {t.Metin("n")} / {t.Metin("t")}");

        // Mükerrer engeli: aynı dönem + tür.
        string hata = HataBekle(app, () => Sd.TahakkukOlustur(app, baslik, satirlar, true), "Aynı dönem için ikinci aidat tahakkuku engellenmeli.");
        // The same header and lines are reused, so only the matching period and type can trigger
        // the rejection.
        app.Dogrula(hata.Contains("Mükerrer", StringComparison.Ordinal), $"Mükerrer tahakkuk mesajı beklenirdi: {hata}");

        // Bir bölüme tahsilat bağla → iptal engellenmeli.
        long tahsilat = app.Kaydet("tahsilat", new Kayit { ["tarih"] = Bugun, ["bagimsiz_bolum_id"] = bolumler[0], ["tutar"] = 50, ["odeme_yolu"] = "nakit" }, null, null, KaydetSecenek.SessizSecenek);
        // The return value is ignored; the test fails only if this cancellation goes through.
        HataBekle(app, () => app.Kaydet("tahakkuk", new Kayit { ["durum"] = "iptal" }, tid, null, null), "Tahsilat bağlanmış tahakkukun iptali engellenmeli.");

        // Zorunlu iptal: borçlar silinir, ödeme avansa geçer.
        Sd.Bayrakla("tahakkuk_zorla_iptal", () => app.Kaydet("tahakkuk", new Kayit { ["durum"] = "iptal" }, tid, null, null));
        long kalanBorc = app.Db.DegerTam("SELECT COUNT(*) FROM `borc` WHERE `tahakkuk_id` = ?", tid);
        Kayit odeme = app.Bul("tahsilat", tahsilat);
        // The 50 collected against a deleted debt has nothing left to pay, so all of it must show
        // up as the advance.
        app.Dogrula(kalanBorc == 0 && Para(odeme["avansa_aktarilan"]) == "50.00", $"Zorunlu iptalde borçlar silinmeli ve ödeme avansa geçmeli; kalan borç {kalanBorc.ToString(Inv)}, avans {odeme.Metin("avansa_aktarilan")}");
    }

    // ----------------------------------------------------- Gecikme + mahsup

    static void GecikmeMahsup(Uygulama app)
    {
        // The one section inherits the defaults: late rate 5, simple daily basis, and compensation
        // settled before principal.
        var (siteId, bolumler) = TestSite(app, "TTB", 1);
        long b = bolumler[0];
        string bugun = Bugun;
        var secenek = KaydetSecenek.SessizSecenek;

        // Overdue by 60 days; the expected compensation of 100 matches 1000 × 5% × 60 / 30.
        long b1 = app.Kaydet("borc", new Kayit { ["bagimsiz_bolum_id"] = b, ["tur"] = "aidat", ["aciklama"] = "Eski aidat", ["tutar"] = 1000, ["vade_tarihi"] = Tr.TarihEkle(bugun, -60, "day") }, null, null, secenek);
        // Overdue by 30 days; by the same arithmetic its compensation is 50, giving 150 in total.
        app.Kaydet("borc", new Kayit { ["bagimsiz_bolum_id"] = b, ["tur"] = "aidat", ["aciklama"] = "Yeni aidat", ["tutar"] = 1000, ["vade_tarihi"] = Tr.TarihEkle(bugun, -30, "day") }, null, null, secenek);

        // Trace of 2500: 150 compensation first, then 1000 + 1000 principal with the oldest first,
        // leaving 2500 − 150 − 2000 = 350 as an advance.
        long t1 = app.Kaydet("tahsilat", new Kayit { ["tarih"] = bugun, ["bagimsiz_bolum_id"] = b, ["tutar"] = 2500, ["odeme_yolu"] = "nakit" }, null, null, secenek);
        Kayit odeme = app.Bul("tahsilat", t1);
        app.Dogrula(Para(odeme["kapatilan_tazminat"]) == "150.00", $"Kapatılan tazminat 150,00 olmalı, bulunan: {odeme.Metin("kapatilan_tazminat")}");
        app.Dogrula(Para(odeme["kapatilan_anapara"]) == "2000.00" && Para(odeme["avansa_aktarilan"]) == "350.00", $"Anapara 2000, avans 350 olmalı, bulunan: {odeme.Metin("kapatilan_anapara")} / {odeme.Metin("avansa_aktarilan")}");

        Kayit borc1 = app.Bul("borc", b1);
        // The oldest debt must be closed and its own compensation share of 100 must be recorded as
        // paid.
        app.Dogrula(borc1.Metin("durum") == "kapandi" && Para(borc1["tazminat_odenen"]) == "100.00", $"En eski borç tazminatıyla kapanmalı, bulunan: {borc1.Metin("durum")} / {borc1.Metin("tazminat_odenen")}");

        // Avans yeni bir borca mahsup edilir.
        long b3 = app.Kaydet("borc", new Kayit { ["bagimsiz_bolum_id"] = b, ["tur"] = "aidat", ["aciklama"] = "Gelecek aidat", ["tutar"] = 500, ["vade_tarihi"] = Tr.TarihEkle(bugun, 10, "day") }, null, null, secenek);
        Kayit borc3 = app.Bul("borc", b3);
        odeme = app.Bul("tahsilat", t1);
        // 500 − 350 leaves 150 open, so the status is kismi and the advance drops to 0.
        app.Dogrula(Para(borc3["odenen"]) == "350.00" && borc3.Metin("durum") == "kismi" && Para(odeme["avansa_aktarilan"]) == "0.00", $"Avans yeni borca mahsup edilmeli; ödenen {borc3.Metin("odenen")}, avans {odeme.Metin("avansa_aktarilan")}");

        // Mahsup sırası "önce anapara" yapılıp bölümün mahsubu yeniden hesaplanır.
        app.Kaydet("site", new Kayit { ["mahsup_sirasi"] = "once_anapara" }, siteId, null, secenek);
        // With principal first, the same 2500 covers 1000 + 1000 + 500 exactly, so no compensation
        // is paid and all three debts close.
        Sd.MahsupYenile(app, b);
        odeme = app.Bul("tahsilat", t1);
        borc3 = app.Bul("borc", b3);
        app.Dogrula(Para(odeme["kapatilan_tazminat"]) == "0.00" && borc3.Metin("durum") == "kapandi", $"Önce anapara sırasında tazminat kapanmamalı ve üç borç kapanmalı; tazminat {odeme.Metin("kapatilan_tazminat")}, borç3 {borc3.Metin("durum")}");

        // Ödenmemiş tazminat bölüm özetinde görünür.
        Sd.BolumOzeti ozet = Sd.BolumOzet(app, b);
        // The 150 compensation left unpaid is checked with a lower bound, not an exact value.
        app.Dogrula(ozet.Tazminat > 149.99m, $"Ödenmemiş tazminat bölüm özetinde görünmeli, bulunan: {ozet.Tazminat.ToString(Inv)}");
    }

    // ----------------------------------------------------- Ödeme kodu + ekstre

    static void OdemeEslestirme(Uygulama app)
    {
        // Ödeme kodu üretimi: GUL-A-012-x, son hane kontrol hanesi.
        string kod = Sd.OdemeKodu("GUL", "A", "12");
        // Door "12" must appear zero-padded as "012" in the code.
        app.Dogrula(kod.Length > 0 && kod.StartsWith("GUL-A-012-", StringComparison.Ordinal) && Sd.OdemeKoduGecerli(kod),
                    $"Ödeme kodu GUL-A-012-x biçiminde ve geçerli olmalı: {kod}");
        // The final character is the check digit, parsed as a number.
        int sonHane = (int)Cevir.Tam(kod[^1..]);
        // Replaces the check digit with the next digit, wrapping 9 to 0, so exactly one digit
        // changes; a Luhn check digit detects any single-digit change.
        string bozuk = kod[..^1] + (((sonHane + 1) % 10).ToString(Inv));
        app.Dogrula(!Sd.OdemeKoduGecerli(bozuk), $"Kontrol hanesi bozuk kod reddedilmeli: {bozuk}");

        // Bölüm: sahibi "Özgür Aydemir", ad + kod geçen hareket.
        var (siteId, bolumler) = TestSite(app, "TTC", 2);
        var secenek = KaydetSecenek.SessizSecenek;
        // The person is linked to the site and is later set as both owner and occupant of the
        // second section.
        long kisi = app.Kaydet("kisi", new Kayit { ["ad_soyad"] = "Özgür Aydemir", ["tur"] = "malik", ["site_id"] = siteId }, null, null, secenek);
        long bolum = bolumler[1];
        app.Kaydet("bagimsiz_bolum", new Kayit { ["malik_id"] = kisi, ["oturan_id"] = kisi }, bolum, null, secenek);
        // Read back after the update so the section's payment code can be placed in the statement
        // line.
        Kayit bolumK = app.Bul("bagimsiz_bolum", bolum);
        // 1850 is the amount the statement row writes as "1.850,00" in Turkish formatting.
        long borcId = app.Kaydet("borc", new Kayit { ["bagimsiz_bolum_id"] = bolum, ["aciklama"] = "Aidat", ["tutar"] = 1850, ["vade_tarihi"] = Tr.TarihEkle(Bugun, 5, "day") }, null, null, secenek);
        long hesapId = app.Kaydet("kasa_banka", new Kayit { ["site_id"] = siteId, ["ad"] = "Test banka", ["tur"] = "banka", ["aktif"] = 1 }, null, null, secenek);

        // SablonTahmin guesses the column layout from these header names.
        string[] basliklar = ["Tarih", "Açıklama", "Tutar", "Gönderen", "IBAN", "Referans"];
        // The first row holds the headers, the second a single transfer carrying the section's
        // code, the sender name in unaccented capitals, the amount and an IBAN.
        var ekstre = new List<IReadOnlyList<string>>
        {
            basliklar,
            // Bölümün ödeme kodu + ad + tutar geçen hareket.
            new[] { Saat.Bugun.ToString("dd.MM.yyyy", Inv), $"{bolumK.Metin("odeme_kodu")} AIDAT", "1.850,00", "OZGUR AYDEMIR", "TR330006100519786457841326", "DK1001" }
        };

        var sonuc = Sd.EkstreAktar(app, hesapId, ekstre, Sd.SablonTahmin(basliklar));
        // One row is added and one match suggestion is made for it.
        app.Dogrula(sonuc.Eklenen == 1 && sonuc.Oneri == 1, $"Hareket eklenip öneri almalı: {JsonSerializer.Serialize(sonuc)}");

        // Aynı ekstre yeniden aktarılır → mükerrer.
        var tekrar = Sd.EkstreAktar(app, hesapId, ekstre, Sd.SablonTahmin(basliklar));
        // Importing the identical row again is counted as a duplicate and adds nothing.
        app.Dogrula(tekrar.Mukerrer == 1 && tekrar.Eklenen == 0, $"Aynı ekstre ikinci kez aktarılmamalı: {JsonSerializer.Serialize(tekrar)}");

        // Satir returns a single row; the duplicate check above means only one movement exists for
        // this account.
        Kayit hareket = app.Db.Satir("SELECT * FROM `banka_hareketi` WHERE `hesap_id` = ?", hesapId);
        // The suggested section must be the one whose code, owner name and debt amount all appear
        // in the row.
        app.Dogrula(hareket.Tam("eslesen_bolum_id") == bolum && hareket.Tam("eslesme_puani") >= 80,
                    $"Ödeme kodu + ad + tutar ile doğru bölüm ≥80 puanla önerilmeli; bölüm {hareket.Metin("eslesen_bolum_id")}, puan {hareket.Metin("eslesme_puani")} ({hareket.Metin("eslesme_nedeni")})");

        // Kullanıcı onayı → tahsilat; havale borcu kapatır ve IBAN öğrenilir.
        long tahsilatId = Sd.HareketiTahsilEt(app, hareket.Id, bolum);
        app.Dogrula(app.Bul("borc", borcId).Metin("durum") == "kapandi", "Eşleşen havale borcu kapatmalı.");
        app.Dogrula(app.Db.DegerMetin("SELECT `eslesme_durumu` FROM `banka_hareketi` WHERE `id` = ?", hareket.Id) == "eslesti"
                    && app.Bul("tahsilat", tahsilatId).Tam("banka_hareketi_id") == hareket.Id,
                    "Hareket eşleşti olmalı ve tahsilata bağlanmalı.");
        // The sender IBAN from the statement must be added to the person's stored IBANs.
        app.Dogrula(app.Bul("kisi", kisi).Metin("kayitli_ibanlar").Contains("TR330006100519786457841326", StringComparison.Ordinal),
                    "Gönderen IBAN kişiye öğretilmeli.");
    }

    // ----------------------------------------------------- Isınma paylaştırma

    static void Isinma(Uygulama app)
    {
        var sonuc = Sd.IsinmaDagit(new OrderedDictionary<string, Sd.IsinmaGirdisi>(StringComparer.Ordinal) {
            ["a"] = new Sd.IsinmaGirdisi(100m, 600m, false),
            ["b"] = new Sd.IsinmaGirdisi(100m, 400m, false),
            ["c"] = new Sd.IsinmaGirdisi(50m, 0m, true)
        }, 10000m, 30m, 1m);
        // Ortak %30 (3000) m²'ye göre: 1200 / 1200 / 600. c'nin birimi bina
        // ortalamasıyla 50 · 5 = 250 tahmin edilir; kalan 7000 / 1250 birim = 5,6.
        var paylar = sonuc.Satirlar.ToDictionary(kv => kv.Key, kv => Para(kv.Value.Toplam), StringComparer.Ordinal);
        // Trace: the readable sections use 1000 units over 200 m² = 5 per m², so c gets 50 × 5 =
        // 250. Then a = 1200 + 600 × 5.6 = 4560, b = 1200 + 400 × 5.6 = 3440 and c = 600 + 250 ×
        // 5.6 = 2000.
        app.Dogrula(paylar.Count == 3 && paylar.GetValueOrDefault("a") == "4560.00"
                    && paylar.GetValueOrDefault("b") == "3440.00" && paylar.GetValueOrDefault("c") == "2000.00",
                    $"Paylar 4560 / 3440 / 2000 olmalı, bulunan: {string.Join(" / ", paylar.Values)}");
        // The estimated unit count is stored on the row and flagged as Tahmini.
        app.Dogrula(Para(sonuc.Satirlar["c"].BirimHesap) == "250.00" && sonuc.Satirlar["c"].Tahmini,
                    "Okunamayan bölüm birimi bina ortalamasıyla tahmin edilmeli.");

        // Uçtan uca: dönem hesapla → yakıt + okunamayan payı kuruşuna paylaşılır.
        var (siteId, bolumler) = TestSite(app, "TTD", 3, new Kayit { ["merkezi_isitma"] = 1 });
        // Uneven areas and a fuel bill with cents make rounding remainders likely.
        var m2 = new[] { 85.5m, 101.25m, 77m };
        var birim = new[] { 1210.4m, 0m, 865.9m };
        // The second section is marked unreadable with 0 units, so its share depends on the
        // estimate.
        var okumalar = bolumler.Select((b, i) => new Kayit { ["bagimsiz_bolum_id"] = b, ["isinma_m2"] = m2[i], ["birim"] = birim[i], ["okunamadi"] = i == 1 ? 1 : 0 }).ToList();
        // The readings are saved as child rows of the period, with a 30% common share, for a
        // period running from the 1st of this month to today.
        long donemId = app.Kaydet("isinma_donemi", new Kayit { ["site_id"] = siteId, ["donem_adi"] = "Test yakıtı", ["baslangic"] = Saat.Bugun.AddDays(1 - Saat.Bugun.Day).ToString("yyyy-MM-dd", Inv), ["bitis"] = Bugun, ["yakit_tutari"] = 12345.67m, ["ortak_oran"] = 30 }, null, okumalar, KaydetSecenek.SessizSecenek);
        Kayit donem = app.Bul("isinma_donemi", donemId);
        // The per-section shares stored on the readings must add up to the whole fuel amount to
        // the cent.
        decimal dagTop = app.Db.DegerOndalik("SELECT COALESCE(SUM(`toplam_pay`),0) FROM `isinma_okuma` WHERE `isinma_donemi_id` = ?", donemId);
        app.Dogrula(donem.Metin("durum") == "hesaplandi" && Para(donem["dagitilan"]) == "12345.67" && Para(dagTop) == "12345.67",
                    $"Dönem hesaplanmalı ve dağıtılan = yakıt tutarı olmalı (kuruş farkı dahil); bulunan: {donem.Metin("durum")} / {donem.Metin("dagitilan")} / {dagTop.ToString(Inv)}");
    }

    // ----------------------------------------------------- Kat malikleri kurulu

    static void Kurul(Uygulama app)
    {
        // Saf muhakeme: yeter sayı ve çoğunluk eşikleri.
        app.Dogrula(Sd.YeterSayi(10, 6, 55m, "birinci") && !Sd.YeterSayi(10, 5, 60m, "birinci") && !Sd.YeterSayi(10, 6, 45m, "birinci"),
                    "Birinci toplantıda sayı ve arsa payı çoğunluğu (yarıdan fazla) aranmalı.");
        // In a second session quorum passes even with 2 of 10 owners holding 15%.
        app.Dogrula(Sd.YeterSayi(10, 2, 15m, "ikinci"), "İkinci toplantıda yeter sayı aranmamalı.");
        // 6 yes votes out of 8 present would be 75%, yet the result is rejection, because two
        // thirds is counted against all 10 owners; 7 of 10 passes.
        app.Dogrula(Sd.KararSonucu("nitelikli_2_3", 6, 2, 8, 10, 70m) == "red" && Sd.KararSonucu("nitelikli_2_3", 7, 1, 8, 10, 70m) == "kabul",
                    "Üçte iki çoğunluk tüm maliklere göre hesaplanmalı.");
        // 5 of 8 present is more than half, so it passes; a 4–4 tie is rejected.
        app.Dogrula(Sd.KararSonucu("oy_coklugu", 5, 3, 8, 10, 40m) == "kabul" && Sd.KararSonucu("oy_coklugu", 4, 4, 8, 10, 50m) == "red",
                    "Oy çokluğu katılanların yarıdan fazlası olmalı.");

        // Toplantı: 4 bölüm, 3 tanesi aslen katıldı → %75 arsa payı ve yeter sayı.
        var secenek = KaydetSecenek.SessizSecenek;
        var (siteId, bolumler) = TestSite(app, "TTE", 4);
        // The draft project covers the current calendar year.
        string yil = Saat.Simdi.Year.ToString(Inv);
        long proje = app.Kaydet("isletme_projesi", new Kayit { ["site_id"] = siteId, ["baslangic"] = $"{yil}-01-01", ["bitis"] = $"{yil}-12-31", ["durum"] = "taslak" },
                                null, [new Kayit { ["gider_kalemi"] = "elektrik", ["yillik_tutar"] = 12000, ["dagitim"] = "otomatik", ["borclu_tipi"] = "otomatik" }], secenek);
        // The first three sections attend in person and the fourth is absent; each holds 25%, so
        // attendance comes to 75%.
        var hazirun = bolumler.Select((b, i) => new Kayit { ["bagimsiz_bolum_id"] = b, ["katilim"] = i < 3 ? "asaleten" : "katilmadi", ["arsa_orani"] = 25 }).ToList();
        // Saving the meeting with its attendance rows is what fills the counts and quorum fields
        // checked next.
        long kurulId = app.Kaydet("genel_kurul", new Kayit { ["site_id"] = siteId, ["tur"] = "olagan", ["durum"] = "yapildi", ["toplanti_tarihi"] = Bugun + " 19:00:00", ["gundem"] = "İşletme projesi", ["oturum"] = "birinci" }, null, hazirun, secenek);
        Kayit kurul = app.Bul("genel_kurul", kurulId);
        // 3 of 4 sections and 75% of land shares are both more than half, so a first-session
        // quorum is reached.
        app.Dogrula(kurul.Tam("katilan_bolum") == 3 && kurul.Tam("toplam_bolum") == 4 && kurul.Tam("yeter_sayi") == 1
                    && Math.Abs(kurul.Ondalik("katilan_arsa_orani") - 75m) < 0.01m,
                    "Hazirundan katılan 3/4 bölüm, %75 arsa payı ve yeter sayı hesaplanmalı.");

        // Bütçe kararı kabul edilince proje "kurulda_onaylandı" olur...
        long kararId = app.Kaydet("kurul_karar", new Kayit { ["genel_kurul_id"] = kurulId, ["gundem_no"] = 1, ["konu"] = "İşletme projesinin onayı", ["gereken_cogunluk"] = "oy_coklugu", ["kabul_sayi"] = 2, ["red_sayi"] = 1, ["isletme_projesi_id"] = proje }, null, null, secenek);
        // Two yes votes against one, among three attendees, is a simple majority; the linked
        // budget project must change status as a result.
        app.Dogrula(app.Bul("kurul_karar", kararId).Metin("sonuc") == "kabul"
                    && app.Bul("isletme_projesi", proje).Metin("durum") == "kurulda_onaylandi",
                    "Kabul edilen bütçe kararı işletme projesini \"kurulda onaylandı\" yapmalı.");

        // ...ama tebliğden 7 gün geçmeden kesinleşmez (KMK m.37/3).
        HataBekle(app, () => app.Kaydet("isletme_projesi", new Kayit { ["durum"] = "kesinlesti", ["teblig_tarihi"] = Bugun }, proje, null, secenek),
                  "Tebliğden 7 gün geçmeden proje kesinleşmemeli (KMK m.37).");

        // Tebliğ 10 gün önce: itirazsız süre dolmuş → tarih tebliğden +7 gün olarak atanır.
        app.Kaydet("isletme_projesi", new Kayit { ["durum"] = "teblig_edildi", ["teblig_tarihi"] = Tr.TarihEkle(Bugun, -10, "day") }, proje, null, secenek);
        Kayit kesin = app.Bul("isletme_projesi", proje);
        // The finalisation date is the notice date plus 7 days: −10 + 7 = 3 days ago.
        app.Dogrula(kesin.Metin("durum") == "kesinlesti" && kesin.Metin("kesinlesme_tarihi") == Tr.TarihEkle(Bugun, -3, "day"),
                    $"İtirazsız 7 gün dolunca proje kesinleşmeli; bulunan: {kesin.Metin("durum")} / {kesin.Metin("kesinlesme_tarihi")}");
    }
}
