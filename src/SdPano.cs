/*
 * Builds the home-page dashboard panels: a financial summary, a debtor list, a deadline and
 * warning timeline, an employee's open work, and a resident's balances. Each method reads rows
 * through app.Db, Listele or Sd helpers, turns them into table cells or list items, and returns a
 * WPF element built with the Ui helpers. Clickable tables keep a list parallel to their rows, so a
 * click on row i opens the record at index i of that list. The methods share no state beyond the
 * invariant culture used to format numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;
using static CY.Arayuz.Ui;
using static SiteDefter.SdArayuz;

namespace SiteDefter;

/// <summary>Ana sayfa panolarının içerikleri.</summary>
public static class SdPano
{
    /// <summary>
    /// Invariant culture, so day counts, years and months format the same on every machine.
    /// </summary>
    static System.Globalization.CultureInfo Inv => SdArayuz.Inv;

    /// <summary>Yönetici — finansal özet: tahsilat + finansal durum.</summary>
    public static UIElement Finans(Uygulama app)
    {
        var ayBasi = Tr.AyBasi(); var aySonu = Tr.AySonu();
        // Materialized, so the click handler can index it in the same order the rows were added.
        var siteler = Sd.SiteSecenekleri(app, true).ToList();
        var satirlar = new List<object[]>();
        foreach (var (sid, siteAdi) in siteler)
        {
            // COALESCE turns a month with no debts into zeros instead of nulls, and the fallback
            // Kayit covers a missing row.
            var o = app.Db.Satir("SELECT COALESCE(SUM(`tutar`),0) AS t, COALESCE(SUM(`odenen`),0) AS o FROM `borc` WHERE `site_id` = ? AND `vade_tarihi` BETWEEN ? AND ?", sid, ayBasi, aySonu) ?? new Kayit();
            // Cash-and-bank balance is the sum of HesapBakiye over every active account of the
            // site.
            var bakiye = app.Db.KolonTam("SELECT `id` FROM `kasa_banka` WHERE `site_id` = ? AND `aktif` = 1", sid).Sum(h => Sd.HesapBakiye(app, h));
            // A zero accrual gives a rate of 0, which avoids dividing by zero. For example, 2000
            // accrued and 1500 paid gives 75.
            var tahak = o.Ondalik("t"); var oran = tahak > 0 ? o.Ondalik("o") / tahak * 100 : 0;
            satirlar.Add(new object[] { siteAdi, Tr.ParaBicim(tahak), Tr.ParaBicim(o["o"]), OranRozeti(oran), Kalin(Tr.ParaBicim(bakiye)) });
        }
        return Tablo(new TabloSutunu[] { new TabloSutunu("Site", oran: "1.6*"),
            "Bu ay tahakkuk:sag", "Tahsil edilen:sag", "Oran:sag", "Kasa + banka:sag" },
            itemler: satirlar, tiklama: i => Gezgin.Ac("site", siteler[i].Key), bos: "Site tanımlı değil.", satirCizgisi: true);
    }

    /// <summary>Yönetici — borçlular.</summary>
    public static UIElement Borclular(Uygulama app)
    {
        // Keeps only the first 7 entries, in the order BorcluListesi returns them.
        var liste = Sd.BorcluListesi(app).Take(7).ToList();
        var satirlar = liste.Select(g => new object[]
        {
            IkiSatir(app.GorunumAdi("bagimsiz_bolum", g.BolumId), string.Join(", ", g.Kisiler.Select(k => Sd.KisiAdi(app, k)))),
            GunRozeti(g.Gun), Kalin(Tr.ParaBicim(g.Anapara + g.Tazminat))
        }).ToList();
        // Clicks use liste[i], which matches the rows because satirlar was projected from liste in
        // order.
        var tablo = Tablo(new TabloSutunu[] { new TabloSutunu("Bölüm", oran: "2*"), new TabloSutunu("Gecikme"), "Borç + tazminat:sag" },
            itemler: satirlar, tiklama: i => Gezgin.Ac("bagimsiz_bolum", liste[i].BolumId), bos: "Vadesi geçmiş borç yok.");
        return Dikey(10, tablo, Dugmeler(Buton("Borçlu takip", "hayalet", "zil", () => Gezgin.Sayfa("borclu-takip"))));
    }

    /// <summary>Yönetici — zaman çizelgesi: yasal süreler + KMK süreleri + uyarılar.</summary>
    public static UIElement Takvim(Uygulama app)
    {
        var db = app.Db; var bugun = Tr.Bugun();
        var maddeler = new List<Madde>();
        // KMK madde 59 işletme projesi süreleri
        foreach (var p in db.Satirlar("SELECT * FROM `isletme_projesi` WHERE `durum` IN ('teblig_edildi','kurulda_onaylandi','itiraz_var','taslak') AND `bitis` >= ? ORDER BY `baslangic`", bugun))
        {
            // The id is copied to a local so each lambda captures its own project.
            long pid = p.Id; string siteAdi = app.GorunumAdi("site", p.Tam("site_id")); string no = p.Metin("proje_no");
            switch (p.Metin("durum"))
            {
                case "teblig_edildi":
                    // A notified project with no finalization date produces no item.
                    if (p.Bos("kesinlesme_tarihi")) break;
                    // A negative difference counts as the objection period having ended, so the
                    // item turns green and suggests finalizing. Otherwise it is yellow and shows
                    // the days left.
                    int g = Tr.GunFarki(bugun, p.Metin("kesinlesme_tarihi"));
                    maddeler.Add(new Madde(g < 0 ? "yesil" : "sari", no + " " + siteAdi + ": " + (g < 0 ? "itiraz süresi doldu, \"kesinleşti\" yapılabilir." : "kesinleşmeye " + g.ToString(Inv) + " gün (" + Tr.TarihBicim(p["kesinlesme_tarihi"]) + ")."),
                        () => Gezgin.Ac("isletme_projesi", pid))); break;
                case "kurulda_onaylandi":
                    maddeler.Add(new Madde("sari", no + " " + siteAdi + ": kurulda onaylandı, kat maliklerine tebliğ edilmedi (KMK m.37).", () => Gezgin.Ac("isletme_projesi", pid))); break;
                case "itiraz_var":
                    maddeler.Add(new Madde("kirmizi", no + " " + siteAdi + ": işletme projesine itiraz var.", () => Gezgin.Ac("isletme_projesi", pid))); break;
                case "taslak":
                    maddeler.Add(new Madde("gri", no + " " + siteAdi + ": taslak; kurul onayı bekliyor.", () => Gezgin.Ac("isletme_projesi", pid))); break;
            }
        }
        // Olağan toplu kat malikleri kurulu ayı yaklaşıyor mu (site.olagan_kurul_ayi).
        foreach (var s in db.Satirlar("SELECT `id`, `ad`, `olagan_kurul_ayi` FROM `site` WHERE `aktif` = 1 AND `olagan_kurul_ayi` IS NOT NULL"))
        {
            // Months outside 1–12 are skipped rather than producing an invalid date.
            var ay = (int)s.Tam("olagan_kurul_ayi"); if (ay is < 1 or > 12) continue;
            var yil = Saat.Simdi.Year;
            var tarih = yil.ToString(Inv) + "-" + ay.ToString("00", Inv) + "-01";
            // The zero-padded yyyy-MM-01 form makes an ordinal string comparison order dates
            // correctly. A month already past this year rolls to next year, so month 3 seen in May
            // becomes next year's March. The current month itself stays this year.
            if (string.CompareOrdinal(tarih, Tr.AyBasi()) < 0) tarih = (yil + 1).ToString(Inv) + "-" + ay.ToString("00", Inv) + "-01";
            int gun = Tr.GunFarki(bugun, tarih);
            // Only meetings within 75 days are shown: orange at 30 days or fewer, blue otherwise.
            if (gun > 75) continue;
            long sid = s.Id;
            // The day count is clamped at 0 for display, because the current month's first day can
            // already be behind today.
            maddeler.Add(new Madde(gun <= 30 ? "turuncu" : "mavi",
                s.Metin("ad") + ": olağan kat malikleri kurulu " + Tr.AyAdi(ay) + " ayında (" + Math.Max(0, gun).ToString(Inv) + " gün). Çağrı en geç toplantıdan 15 gün önce yapılmalı.",
                () => Gezgin.Ac("site", sid)));
        }
        // Only active records with a red or yellow lift label produce warnings. Each label gets
        // its own instruction text.
        var bakimlar = db.Satirlar("SELECT * FROM `periyodik_bakim` WHERE `aktif` = 1 AND `asansor_etiketi` IN ('kirmizi','sari')");
        foreach (var b in bakimlar)
        {
            long bid = b.Id;
            maddeler.Add(b.Metin("asansor_etiketi") == "kirmizi"
                ? new Madde("kirmizi", b.Metin("ekipman_adi") + ": kırmızı etiket — asansör kullanıma kapatılmalı, kusurlar giderilmeden açılmamalı.",
                    () => Gezgin.Ac("periyodik_bakim", bid))
                : new Madde("sari", b.Metin("ekipman_adi") + ": sarı etiket — belirtilen sürede kusurlar giderilip tekrar kontrol ettirilmeli.",
                    () => Gezgin.Ac("periyodik_bakim", bid)));
        }
        // Yönetici — taslak tahakkuk onayı bekleyen dönemler tek tek listelenmesin diye özet madde olarak verilir.
        var taslak = db.DegerTam("SELECT COUNT(*) FROM `tahakkuk` WHERE `durum` = 'taslak'");
        if (taslak > 0) maddeler.Add(new Madde("sari", taslak.ToString(Inv) + " taslak tahakkuk onay bekliyor.", () => Gezgin.Liste("tahakkuk", new { durum = "taslak" })));
        var isinma = db.DegerTam("SELECT COUNT(*) FROM `isinma_donemi` WHERE `durum` = 'hesaplandi'");
        if (isinma > 0) maddeler.Add(new Madde("turuncu", isinma.ToString(Inv) + " ısınma dönemi hesaplandı, yakıt tahakkuku bekliyor.", () => Gezgin.Sayfa("isinma-paylastirma")));
        // Paylaştırılıp henüz tahakkuka işlenmemiş ek giderler.
        var paylasilmayan = db.DegerTam("SELECT COUNT(*) FROM `gider` WHERE `paylastir` = 1 AND `tahakkuk_id` IS NULL");
        if (paylasilmayan > 0) maddeler.Add(new Madde("mavi", paylasilmayan.ToString(Inv) + " ek gider dairelere paylaştırılmayı bekliyor.", () => Gezgin.Liste("gider", new { paylastir = "1" })));
        // With no items at all, a confirmation-style empty message replaces the list.
        if (maddeler.Count == 0) return Bos("Bekleyen yasal süre ya da uyarı yok.", "onay");
        var kutu = Dikey();
        // Items appear in insertion order: projects, meetings, maintenance labels, then the
        // pending counts.
        foreach (var (renk, metin, tikla) in maddeler) kutu.Children.Add(ListeOgesi(metin, renk: renk, tikla: tikla));
        return kutu;
    }

    /// <summary>Çalışan — atanmış işler ve bakım zamanı gelenler.</summary>
    public static UIElement Saha(Uygulama app)
    {
        // Without a user id the filter uses 0.
        var kimlik = app.Kimlik.KullaniciId ?? 0L; var simdi = Tr.Simdi();
        var satirlar = new List<object[]>();
        var hedefler = new List<(string Tur, long Id)>();
        // Up to 10 of the user's open requests, earliest target first. Completed and cancelled
        // requests are excluded.
        foreach (var t in app.Listele("talep", new Kosul { ["atanan"] = kimlik, ["durum not in"] = new[] { "tamamlandi", "iptal" } },
            "hedef_bitis ASC", limit: 10))
        {
            // A request is late when its target string sorts before now. An empty target is never
            // late.
            var gec = !t.Bos("hedef_bitis") && string.CompareOrdinal(t.Metin("hedef_bitis"), simdi) < 0;
            satirlar.Add(new object[] { IkiSatir(t.Metin("talep_no"), Tr.Kisalt(t.Metin("aciklama"), 50)), SecimRozeti(app, "talep", "oncelik", t["oncelik"]),
                gec ? Rozet("Süre aşıldı", "kirmizi") : Tr.TarihSaatBicim(t["hedef_bitis"]) });
            // hedefler is filled in step with satirlar so that a clicked row maps to the correct
            // table and id.
            hedefler.Add(("talep", t.Id));
        }
        // Up to 10 active maintenance records owned by the user, filtered by next date and ordered
        // by it.
        foreach (var b in app.Listele("periyodik_bakim", new Kosul { ["sorumlu"] = kimlik, ["aktif"] = 1, ["sonraki_tarih <="] = ":+30gun" },
            "sonraki_tarih ASC", limit: 10))
        {
            // A next date of today or later is shown as a date. An earlier one shows a red "late"
            // badge.
            satirlar.Add(new object[] { b.Metin("ekipman_adi"), Rozet("Bakım", "mavi"),
                string.CompareOrdinal(b.Metin("sonraki_tarih"), Tr.Bugun()) >= 0 ? Tr.TarihBicim(b["sonraki_tarih"]) : Rozet("Gecikti", "kirmizi") });
            hedefler.Add(("periyodik_bakim", b.Id));
        }
        // The table can hold up to 20 rows: requests first, then maintenance.
        return Tablo(new TabloSutunu[] { new TabloSutunu("İş", oran: "2*"), new TabloSutunu("Tür / öncelik"), new TabloSutunu("Hedef") },
            itemler: satirlar, tiklama: i => Gezgin.Ac(hedefler[i].Tur, hedefler[i].Id), bos: "Size atanmış açık iş yok.");
    }

    /// <summary>Sakin — bekleyen borçlar.</summary>
    public static UIElement Sakin(Uygulama app)
    {
        var kisi = Sd.KullaniciKisi(app);
        // A user not linked to a person card sees an informational warning instead of balances.
        if (kisi is null) return Uyari("Hesabınız henüz bir kişi kartına bağlanmamış. Lütfen site yönetimiyle görüşün.", "bilgi");
        var kutular = new List<UIElement>();
        foreach (var b in Sd.KisiBolumleri(app, kisi.Id))
        {
            long bid = b.Id;
            // The person filter is passed only when the unit role is "kullanici". For any other
            // role, null requests the whole unit's summary.
            var o = Sd.BolumOzet(app, bid, kisiId: b.Metin("rol") == "kullanici" ? kisi.Id : null);
            // Net is clamped at 0, so a credit balance shows as zero. The tile turns red when any
            // amount is overdue.
            kutular.Add(Istatistik(b.Metin("ad"), Tr.ParaBicim(Math.Max(0, o.Net)), "cuzdan",
                o.VadesiGecen > 0 ? "kirmizi" : "yesil", "Ödeme kodu: " + b.Metin("odeme_kodu"), () => Gezgin.Sayfa("portal")));
        }
        // Unit tiles are laid out two per row, or an empty message is shown. The portal button is
        // always present.
        return Dikey(10, kutular.Count > 0 ? Izgara(kutular, 2) : Bos("Kayıtlı bölümünüz bulunmuyor.", "ana"),
            Dugmeler(Buton("Sakin portalına git", "ana", "ileri", () => Gezgin.Sayfa("portal"))));
    }

    /// <summary>
    /// Color, text and click action of one timeline item. It is deconstructed in that order when
    /// the list is rendered.
    /// </summary>
    private sealed record Madde(string Renk, string Metin, Action Tikla);
}
