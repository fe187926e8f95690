/*
 * Builds a WPF page that lists overdue debtor units and rebuilds itself from the page context
 * whenever a filter (site, minimum days late, debtor type) changes. Each group returned by
 * Sd.BorcluListesi becomes one table row with aging badges, a legal-status badge, per-person
 * WhatsApp buttons and document links. While the rows are built, the page also sums principal and
 * compensation for the statistic cards. Row checkboxes are kept in the same order as the group
 * list, so bulk e-mail (EpostaGonder) and warning or enforcement marking (IhtarIcra) can map
 * checked positions back to unit ids. After either bulk action the page announces a "borc" change
 * and reloads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Arayuz;
using CY.Veri;
namespace SiteDefter;

/// <summary>Borçlu takip: vadesi geçmiş borçlu bölümler, gecikme yaşı, tazminat, hukuki durum.</summary>
public static class BorcluTakipSayfasi
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        long siteId = b.AlTam("site", 0L);
        // A missing, zero or negative "gun" parameter is clamped to 1, which the day filter treats
        // as every overdue unit.
        int enAz = (int)Math.Max(1, b.AlTam("gun", 1L));
        string tip = b.Al("tip") ?? string.Empty;
        bool yazabilir = app.Kimlik.Izin("borc", "yaz");
        // This one threshold, defaulting to 90 days, drives both the per-row warning-suggestion
        // badge and the fourth statistic card.
        long ihtarGun = app.SektorAyarTam("ihtar_gun", 90);

        // A site id of zero or less is passed as null rather than as an id.
        List<Sd.BorcluGrubu> liste = Sd.BorcluListesi(
            app, siteId > 0 ? siteId : null, enAz, tip);
        // Caches person rows so the export and the table rows do not query the same person twice.
        // A missing row is cached as null, is not fetched again, and is then filtered out of the
        // result.
        var kisiOnbellek = new Dictionary<long, Kayit>();
        List<Kayit> GrupKisileri(Sd.BorcluGrubu g) => g.Kisiler.Select(kid =>
        {
            if (!kisiOnbellek.TryGetValue(kid, out var k)) kisiOnbellek[kid] = k = app.Db.Satir("SELECT * FROM `kisi` WHERE `id` = ?", kid);
            return k;
        }).Where(k => k != null).Select(k => k!).ToList();

        var siteSec = Ui.Secim(null, SdArayuz.Secenekler(Sd.SiteSecenekleri(app, false)),
            siteId > 0 ? siteId.ToString(Inv) : null, "Tüm siteler");
        siteSec.Width = 230;
        var gunSec = Ui.Secim(null, new[]
        {
            new SecimOgesi("1", "Vadesi geçen tümü"), new SecimOgesi("31", "30 günü aşan"),
            new SecimOgesi("61", "60 günü aşan"), new SecimOgesi("91", "90 günü aşan"),
        }, enAz.ToString(Inv));
        gunSec.Width = 190;
        var tipSec = Ui.Secim(null, SdArayuz.Secenekler(Sd.BorcluTipi),
            tip.Length > 0 ? tip : null, "Tüm borçlular");
        tipSec.Width = 190;
        // Clears all parameters first and writes back only non-default values (site above 0, days
        // above 1, a non-empty type), then re-renders the page.
        void Yenile(long site, int gun, string tp)
        {
            b.Parametreler.Clear();
            if (site > 0) b.Parametreler["site"] = site.ToString(Inv);
            if (gun > 1) b.Parametreler["gun"] = gun.ToString(Inv);
            if (tp.Length > 0) b.Parametreler["tip"] = tp;
            b.Yenile();
        }
        // The day value is clamped to at least 1 in the same way as when the page is drawn, so an
        // unparsable selection acts like "all overdue".
        void Degisti() => Yenile(SdArayuz.SeciliId(siteSec), (int)Math.Max(1, Cevir.Tam(gunSec.SeciliDeger)), tipSec.SeciliDeger ?? string.Empty);
        // Each handler compares against the value the page was drawn with, so an event that
        // reports the already-shown value does not trigger a reload.
        siteSec.Degisti += (_, _) => { if (SdArayuz.SeciliId(siteSec) != siteId) Degisti(); };
        gunSec.Degisti += (_, _) => { if (Cevir.Tam(gunSec.SeciliDeger) != enAz) Degisti(); };
        tipSec.Degisti += (_, _) => { if ((tipSec.SeciliDeger ?? string.Empty) != tip) Degisti(); };

        // The export reuses the already loaded group list and queries the unit row once per group.
        // If the unit is missing, its name and payment-code cells are null.
        Button indir = Ui.Buton("CSV / Excel indir", "hayalet", "indir", () =>
        {
            string[] baslik = { "Bölüm", "Borçlu", "Telefon", "Dönemler", "Gecikme (gün)", "Anapara", "Tazminat", "Toplam", "Ödeme kodu", "Hukuki takip", "Son hatırlatma" };
            var veri = liste.Select(g =>
            {
                List<Kayit> kisiler = GrupKisileri(g);
                Kayit? bolum = app.Db.Satir("SELECT `ad`, `odeme_kodu` FROM `bagimsiz_bolum` WHERE `id` = ?", g.BolumId);
                return (IReadOnlyList<object>)new object[]
                {
                    bolum?.Metin("ad"), string.Join(", ", kisiler.Select(x => x.Metin("ad_soyad"))),
                    string.Join(", ", kisiler.Select(x => Tr.TelefonBicim(x.MetinVeyaNull("telefon")))),
                    string.Join(", ", g.Donemler), g.Gun, Sd.Yuvarla(g.Anapara, 2), Sd.Yuvarla(g.Tazminat, 2),
                    Sd.Yuvarla(g.Anapara + g.Tazminat, 2), bolum?.Metin("odeme_kodu"), g.Icra,
                    g.SonBildirim != null ? Tr.TarihSaatBicim(g.SonBildirim) : string.Empty,
                };
            });
            DisaAktar.Tablo(app, "borclu-listesi-" + Tr.Bugun(), "Borçlu listesi", baslik, veri);
        });

        Border filtre = Ui.Kart(SdArayuz.FiltreCubugu(siteSec, gunSec, tipSec, indir));

        // Uses an array so the row lambda can add to it. The totals are complete only because the
        // rows are materialised with ToList before the statistic cards read them.
        decimal[] toplam = { 0m, 0m };
        // Every group adds exactly one checkbox, so index i here matches liste[i]; TopluIslem
        // depends on this alignment.
        var secimler = new List<CheckBox>();
        var satirlar = liste.Select(g =>
        {
            long bid = g.BolumId;
            List<Kayit> kisiler = GrupKisileri(g);
            toplam[0] += g.Anapara;
            toplam[1] += g.Tazminat;

            // The checkbox is created and registered even when the user cannot write. It is simply
            // not placed in the row, which keeps the indices aligned.
            var sec = new CheckBox { VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seç", IsEnabled = yazabilir };
            secimler.Add(sec);

            var donemler = new WrapPanel();
            string[] aralik = { "0-30", "31-60", "61-90", "90+" };
            string[] renk = { "sari", "turuncu", "kirmizi", "kirmizi" };
            // Yas slots 0 to 3 map to the four aging ranges, and empty ranges get no badge. For
            // example, Yas = {0, 250, 0, 1200} shows only "31-60" in orange and "90+" in red.
            for (int i = 0; i < 4; i++)
                if (g.Yas[i] > 0m)
                {
                    Border rozet = Ui.Rozet(aralik[i] + ": " + Tr.ParaBicim(g.Yas[i]), renk[i]);
                    rozet.Margin = new Thickness(0, 2, 4, 0);
                    rozet.ToolTip = aralik[i] + " gün";
                    donemler.Children.Add(rozet);
                }
            // The joined period list is shortened to 60 characters, and the aging badges are
            // stacked below it.
            Yigin donemHucre = Ui.Dikey(2, Ui.Yazi(Tr.Kisalt(string.Join(", ", g.Donemler), 60), false, 12.5, false, true), donemler);

            var durum = Ui.Dikey(2);
            // An existing legal status takes precedence. Only when the status is "yok" and the
            // delay reaches the threshold (e.g. Gun 95 with the default 90) is the warning
            // suggested.
            if (g.Icra != "yok") durum.Children.Add(SdArayuz.SecimRozeti(app, "borc", "icra_durumu", g.Icra));
            else if (g.Gun >= ihtarGun) durum.Children.Add(Ui.Rozet("İhtar önerilir", "kirmizi", true));
            if (g.SonBildirim != null) durum.Children.Add(Ui.Yazi("Son hatırlatma: " + Tr.TarihSaatBicim(g.SonBildirim), true, 11, false, true));

            var bildir = new WrapPanel();
            foreach (Kayit k in kisiler)
            {
                // People whose number, in international form, is shorter than 11 characters get no
                // WhatsApp button.
                if (Tr.TelefonUluslararasi(k.MetinVeyaNull("telefon")).Length < 11) continue;
                long kid = k.Id;
                Button buton = Ui.Buton("WhatsApp", "basari", "whatsapp", () =>
                {
                    // After the reminder is opened, the change is announced and the page reloads
                    // so the new last-reminder time appears.
                    SdArayuz.WhatsAppHatirlat(app, bid, kid);
                    KayitIslemleri.Duyur("borc", 0L);
                    b.Yenile();
                }, k.Metin("ad_soyad"));
                buton.Margin = new Thickness(0, 0, 6, 4);
                bildir.Children.Add(buton);
            }
            WrapPanel eylemler = SdArayuz.Dugmeler(
                Ui.Baglanti("İhtarname", () => Gezgin.Yazdir("bagimsiz_bolum", bid, "ihtarname")),
                Ui.Baglanti("İcra dökümü", () => Gezgin.Yazdir("bagimsiz_bolum", bid, "icra-dokumu")),
                Ui.Baglanti("Ekstre", () => Gezgin.Sayfa("ekstre", new { bolum = bid })));

            object?[] hucreler =
            {
                yazabilir ? sec : null,
                SdArayuz.Baglanti(app.GorunumAdi("bagimsiz_bolum", bid), () => Gezgin.Ac("bagimsiz_bolum", bid),
                    string.Join(", ", kisiler.Select(k => k.Metin("ad_soyad") + (Sd.Dolu(k.Metin("telefon")) ? " · " + Tr.TelefonBicim(k.Metin("telefon")) : string.Empty))),
                    true),
                donemHucre,
                SdArayuz.GunRozeti(g.Gun),
                SdArayuz.IkiSatir(Tr.ParaBicim(g.Anapara), "+ " + Tr.ParaBicim(g.Tazminat) + " tazminat", false, null, true),
                SdArayuz.Kalin(Tr.ParaBicim(g.Anapara + g.Tazminat)),
                durum,
                Ui.Dikey(2, bildir, eylemler),
            };
            return hucreler;
        }).ToList();

        void TopluIslem(string islem)
        {
            // Collects the unit ids whose checkbox at the same index is checked.
            List<long> secili = liste.Where((_, i) => secimler[i].IsChecked == true).Select(g => g.BolumId).ToList();
            // The empty-selection warning comes before the permission check.
            if (secili.Count == 0) { app.Bildir("uyari", "En az bir bölüm seçin."); return; }
            if (!yazabilir) { SdArayuz.YetkiYok(app); return; }
            if (islem == "eposta")
            {
                // Sending runs synchronously, so a wait cursor is shown, and the finally block
                // restores it even if sending throws.
                Mouse.OverrideCursor = Cursors.Wait;
                try { EpostaGonder(app, secili); }
                finally { Mouse.OverrideCursor = null; }
            }
            else IhtarIcra(app, secili, islem);
            KayitIslemleri.Duyur("borc", 0L);
            b.Yenile();
        }

        // The fourth card counts groups with Gun at or above the threshold, the same rule the row
        // badge uses.
        EsitIzgara istatistik = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Borçlu bölüm", liste.Count.ToString(Inv), "anahtar", "mavi"),
            Ui.Istatistik("Vadesi geçen anapara", Tr.ParaBicim(toplam[0]), "cuzdan", "kirmizi"),
            Ui.Istatistik("İşlemiş tazminat", Tr.ParaBicim(toplam[1]), "yuzde", "turuncu", "KMK m.20/c"),
            Ui.Istatistik(ihtarGun.ToString(Inv) + " günü aşan", liste.Count(g => g.Gun >= ihtarGun).ToString(Inv), "uyari", "kirmizi", "İhtar / icra önerisi"),
        }, 4, 16, 190);

        // The narrow first column holds the selection checkbox, which is null when the user cannot
        // write.
        TabloGorunumu tablo = Ui.Tablo(new[]
        {
            new TabloSutunu(string.Empty, false, "46"),
            new TabloSutunu("Bölüm / borçlu", false, "2*"), new TabloSutunu("Dönemler ve yaş", false, "2*"),
            new TabloSutunu("Gecikme", false, "Auto"),
            new TabloSutunu("Anapara", true, "Auto"), new TabloSutunu("Toplam", true, "Auto"),
            new TabloSutunu("Takip", false, "1.2*"), new TabloSutunu("Hatırlat / belge", false, "1.6*"),
        }, satirlar, null, null, "Bu ölçüte uyan borçlu yok.", true, null, false);

        UIElement? Alt()
        {
            // No bulk-action footer is shown for read-only users or for an empty table.
            if (!yazabilir || satirlar.Count == 0) return null;
            return Ui.Yatay(8,
                SdArayuz.TumuKutusu(secimler),
                Ui.Buton("Seçilenlere e-posta", "ikincil", "posta", () => TopluIslem("eposta")),
                Ui.Buton("İhtar gönderildi", "hayalet", "belge", () => TopluIslem("ihtar")),
                Ui.Buton("İcra takibine aktar", "tehlike", "terazi", () =>
                {
                    // With nothing checked, the confirmation is skipped and TopluIslem shows its
                    // own warning. Otherwise the user must confirm before any transfer to
                    // enforcement.
                    if (secimler.Count(s => s.IsChecked == true) == 0 || Ileti.Sor(
                        "Seçilen bölümlerin vadesi geçmiş borçları icra takibine aktarılsın mı?", "İcra takibi", "Aktar", "Vazgeç"))
                        TopluIslem("icra");
                }));
        }

        return Ui.Dikey(16,
            filtre, istatistik,
            Ui.Kart(tablo, "Vadesi geçmiş borçlar", Alt()),
            SdArayuz.Not("WhatsApp düğmesi kişiye özel hazır metni (ad, dönemler, kalan borç, gecikme tazminatı, ödeme kodu ve IBAN) açar; ücretli API gerekmez, gönderim WhatsApp uygulamasından yapılır. Her tıklama işlem kaydına \"bildirim\" olarak yazılır. Tazminat, sitenin oranı (en çok aylık %5) ve hesap esasıyla bugüne kadar hesaplanır."));
    }

    /// <summary>E-posta adresi olan borçlulara kişiye özel hatırlatma gönderir.</summary>
    static void EpostaGonder(Uygulama app, IReadOnlyList<long> secili)
    {
        int gonderilen = 0;
        List<string> sorunlar = new();
        foreach (long bolumId in secili)
        {
            Kayit? bolum = app.Db.Satir("SELECT * FROM `bagimsiz_bolum` WHERE `id` = ?", bolumId);
            if (bolum == null) continue;
            Sd.BolumOzeti bolumOzet = Sd.BolumOzet(app, bolumId);
            // Recipients come straight from open, past-due debts of the unit: the remaining amount
            // must exceed 0.004 and the due date must be before today. The page filters are not
            // applied here.
            foreach (long kid in app.Db.KolonTam("SELECT DISTINCT `kisi_id` FROM `borc` WHERE `bagimsiz_bolum_id` = ? AND `kalan` > 0.004 AND `vade_tarihi` < ?", bolumId, Tr.Bugun()))
            {
                Kayit? k = app.Db.Satir("SELECT * FROM `kisi` WHERE `id` = ?", kid);
                // Missing people and people without an address are only added to the problem list;
                // "?" stands in when there is no person row.
                if (k == null || k.Bos("eposta")) { sorunlar.Add((k?.Metin("ad_soyad") ?? "?") + " (e-posta yok)"); continue; }
                // Line breaks in the text produced by Tr.H are turned into <br> tags so the HTML
                // body keeps the message layout.
                string metin = Tr.H(Sd.BorcMesaji(app, bolum, k, bolumOzet)).Replace("\n", "<br>\n", StringComparison.Ordinal);
                PostaSonucu sonuc = app.Posta.Gonder(new[] { k.Metin("eposta") },
                    "Aidat / borç hatırlatması — " + bolum.Metin("ad"), "<p>" + metin + "</p>", "borc_hatirlatma");
                if (sonuc.Ok)
                {
                    gonderilen++;
                    // On success, the last-notified time is stamped on every open debt of this
                    // unit and person, with no due-date condition.
                    app.Db.Sorgu("UPDATE `borc` SET `son_bildirim` = ? WHERE `bagimsiz_bolum_id` = ? AND `kisi_id` = ? AND `kalan` > 0.004", Tr.Simdi(), bolumId, kid);
                }
                else
                {
                    sorunlar.Add(k.Metin("ad_soyad") + ": " + (sonuc.Hata ?? sonuc.Durum));
                }
                // A log entry with the send status is written for every attempt, whether it
                // succeeded or failed.
                app.KayitEkle("bildirim", "bagimsiz_bolum", bolumId, "E-posta borç hatırlatması (" + sonuc.Durum + "): " + k.Metin("ad_soyad") + " <" + k.Metin("eposta") + ">");
            }
        }
        // Reports success if at least one mail went out and lists at most four problems. For
        // example, six problems show the first four followed by "…".
        app.Bildir(gonderilen > 0 ? "basari" : "uyari",
            gonderilen.ToString(Inv) + " e-posta gönderildi." + (sorunlar.Count > 0 ? " Gönderilemeyen: " + string.Join("; ", sorunlar.Take(4)) + (sorunlar.Count > 4 ? "…" : string.Empty) : string.Empty));
    }

    static void IhtarIcra(Uygulama app, IReadOnlyList<long> secili, string islem)
    {
        int sayi = 0;
        foreach (long bolumId in secili)
            foreach (Kayit borc in app.Db.Satirlar("SELECT * FROM `borc` WHERE `bagimsiz_bolum_id` = ? AND `kalan` > 0.004 AND `vade_tarihi` < ?", bolumId, Tr.Bugun()))
            {
                // A null status is treated as "yok".
                string durum = borc["icra_durumu"] == null ? "yok" : borc.Metin("icra_durumu");
                // Marking a warning only moves debts from "yok". Enforcement accepts "yok" or
                // "ihtar_gonderildi", so debts already at "icrada" are never rewritten.
                if (islem == "ihtar" && durum == "yok")
                {
                    // The count rises only when the save inside SdArayuz.Dene reports success.
                    if (SdArayuz.Dene(app, () => app.Kaydet("borc", new Kayit
                    {
                        ["icra_durumu"] = "ihtar_gonderildi", ["ihtar_tarihi"] = Tr.Bugun(),
                    }, borc.Id, null, KaydetSecenek.SessizSecenek), null, 4, false)) sayi++;
                }
                else if (islem == "icra" && (durum == "yok" || durum == "ihtar_gonderildi"))
                {
                    if (SdArayuz.Dene(app, () => app.Kaydet("borc", new Kayit { ["icra_durumu"] = "icrada" }, borc.Id, null, KaydetSecenek.SessizSecenek), null, 4, false)) sayi++;
                }
            }
        // The message is always shown as a success, even when no debt record was changed.
        app.Bildir("basari", islem == "ihtar"
            ? sayi.ToString(Inv) + " borç kaydı \"ihtar gönderildi\" olarak işaretlendi. İhtarnameyi bölüm satırındaki bağlantıdan yazdırın."
            : sayi.ToString(Inv) + " borç kaydı icra takibine aktarıldı. Bölüm satırındaki \"İcra dökümü\" ile takibe esas hesap dökümünü alın.");
    }
}
