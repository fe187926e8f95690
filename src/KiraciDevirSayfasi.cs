/*
 * Builds a page for moving a unit's open debts from other people, such as departed tenants, onto
 * the unit's owner. When the page parameters resolve to a unit, Ciz shows an info card, one total
 * card per debtor and a table of debts with checkboxes. Otherwise it falls back to Liste, which
 * lists units that have open debts owed by neither the owner nor the current occupant. Picking a
 * unit in that list calls Git, which rewrites the parameters and refreshes so that Ciz renders
 * that unit. The transfer button sends the checked debt ids to Devret, which reassigns each debt
 * to the owner inside one batched operation and logs it.
 */
using CY.Arayuz;
using CY.Veri;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace SiteDefter;

public static class KiraciDevirSayfasi
{
    /// <summary>
    /// Keeps the ids written into page parameters independent of the current culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // The unit id comes from "id", with "bolum" as a fallback; 0 counts as absent.
        var id = b.AlTam("id");
        if (id == 0)
        {
            id = b.AlTam("bolum");
        }

        // When the id is 0 or matches no row, the page shows the unit list instead of a single
        // unit.
        var bagimsiz = id != 0 ? app.Db.Satir("SELECT * FROM `bagimsiz_bolum` WHERE `id` = ?", id) : null;
        if (bagimsiz == null)
        {
            return Liste(app, b);
        }

        var malikId = bagimsiz.Tam("malik_id");
        var oturanId = bagimsiz.Tam("oturan_id");
        // Excludes the owner's own debts and any balance of 0.004 or less. Sorting by person and
        // then due date keeps each person's debts together.
        var borclar = app.Db.Satirlar("SELECT * FROM `borc` WHERE `bagimsiz_bolum_id` = ? AND `kalan` > 0.004 AND `kisi_id` IS NOT NULL AND `kisi_id` <> ? ORDER BY `kisi_id`, `vade_tarihi`", id, malikId);
        // Checkbox i belongs to borclar[i]. The selection made in the button handler depends on
        // this parallel order.
        var kutular = new List<CheckBox>();
        // Sums remaining balances per person. For example, debts of 100 and 50 for person 7 become
        // one entry of 150. Because the query sorts by kisi_id, the cards appear in ascending
        // person id.
        var kisiToplamlari = new OrderedDictionary<long, decimal>(); // Birikim sırası: ilk gelen başta.
        var satirlar = new List<object[]>();
        foreach (var borc in borclar)
        {
            var kisiId = borc.Tam("kisi_id");
            var mevcut = kisiId == oturanId;
            kisiToplamlari[kisiId] = kisiToplamlari.GetValueOrDefault(kisiId) + borc.Ondalik("kalan");
            // The current occupant's debts start unchecked and everyone else's start checked, so
            // by default only departed people's debts are selected for transfer.
            var secim = new CheckBox { IsChecked = !mevcut, VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = "Seç" };
            kutular.Add(secim);
            var borclu = new WrapPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var ad = Ui.Yazi(Sd.KisiAdi(app, kisiId), false, 12.8, false, false);
            ad.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            ad.Margin = new System.Windows.Thickness(0, 0, 8, 0);
            borclu.Children.Add(ad);
            borclu.Children.Add(mevcut ? Ui.Rozet("Mevcut kullanıcı", "mavi", true) : Ui.Rozet("Ayrıldı", "gri", true));
            satirlar.Add(new object[] { secim, borclu, borc.Metin("aciklama"), Tr.TarihBicim(borc.MetinVeyaNull("vade_tarihi")), SdArayuz.Kalin(Tr.ParaBicim(borc.Ondalik("kalan"), "₺")) });
        }

        var kartlar = kisiToplamlari.Select(kv =>
        {
            var kisiId = kv.Key;
            var mevcut = kisiId == oturanId;
            return Ui.Istatistik(Sd.KisiAdi(app, kisiId), Tr.ParaBicim(kv.Value, "₺"), "kullanici", mevcut ? "mavi" : "turuncu", mevcut ? "Mevcut kullanıcı" : "Ayrılmış kullanıcı", () => Gezgin.Sayfa("ekstre", new { bolum = id, kisi = kisiId }));
        }).ToList();

        var bilgi = Ui.TanimListesi(("Bölüm", bagimsiz.Metin("ad")), ("Kat maliki", Sd.Ya(Sd.KisiAdi(app, malikId), "—")), ("Oturan", Sd.Ya(Sd.KisiAdi(app, oturanId), "Boş")), ("Kiracı girişi", Tr.TarihBicim(bagimsiz.MetinVeyaNull("kiraci_giris"))));
        // The transfer button appears only when there is at least one debt and the unit has an
        // owner.
        System.Windows.UIElement buton = satirlar.Count > 0 && malikId != 0
            ? Ui.Buton("Seçilenleri malike devret", "ana", "yenile", () =>
            {
                if (!Ileti.Sor("Seçilen borçlar kat malikine devredilsin mi?", "Borç devri", "Devret", "Vazgeç"))
                {
                    return;
                }

                // The indexed Where maps checkbox state back onto borclar. Comparing with == true
                // leaves out both unchecked and null states.
                Devret(app, id, malikId, borclar.Where((_, i) => kutular[i].IsChecked == true).Select(x => x.Id).ToList());
                // Announces the change to "borc" records, then refreshes the page so that the
                // transferred rows disappear.
                KayitIslemleri.Duyur("borc");
                b.Yenile();
            })
            : null;
        // The select-all box is added only when there are two or more checkboxes and the transfer
        // button exists.
        System.Windows.UIElement tumu = kutular.Count > 1 && buton != null ? SdArayuz.TumuKutusu(kutular) : null;
        var tablo = Ui.Tablo(
            new[]
            {
                new TabloSutunu(string.Empty, false, "46", 0, false),
                new TabloSutunu("Borçlu", false, "1.6*", 0, false),
                new TabloSutunu("Açıklama", false, "3*", 0, false),
                new TabloSutunu("Vade", false, "Auto", 0, false),
                new TabloSutunu("Kalan", true, "Auto", 0, false),
            },
            satirlar,
            null,
            null,
            "Malik dışındaki kişilere ait açık borç yok.");

        return new SayfaIcerigi(
            Ui.Dikey(16,
                Ui.Kart(bilgi, "Bölüm"),
                kartlar.Count > 0 ? Ui.Izgara(kartlar, 3, 16, 200) : null,
                Ui.Kart(tablo, "Malik dışındaki kişilerin açık borçları",
                    buton == null ? null : tumu == null ? buton : Ui.Yatay(8, tumu, buton)),
                SdArayuz.Not("\"Eski kiracıda kalsın\" için bir şey yapmanız gerekmez: borç eski kiracının adına kalır, kişi kutusuna tıklayarak ona özel ekstreyi alabilirsiniz. Devir işlem kaydına yazılır.")),
            "Kiracı çıkışı — " + bagimsiz.Metin("ad"))
        { Aksiyonlar = { Ui.Buton("Bölüm kartı", "hayalet", "anahtar", () => Gezgin.Ac("bagimsiz_bolum", id)) } };
    }

    private static System.Windows.UIElement Liste(Uygulama app, SayfaBaglami b)
    {
        // Groups open debts by unit, leaving out those of the owner and of the current occupant.
        // Units are sorted by total open amount, largest first, and the list is capped at 100.
        var rows = app.Db.Satirlar("SELECT b.`id`, b.`ad`, b.`malik_id`, COALESCE(SUM(br.`kalan`),0) AS acik, COUNT(DISTINCT br.`kisi_id`) AS kisi FROM `bagimsiz_bolum` b JOIN `borc` br ON br.`bagimsiz_bolum_id` = b.`id` WHERE br.`kalan` > 0.004 AND br.`kisi_id` IS NOT NULL AND (b.`malik_id` IS NULL OR br.`kisi_id` <> b.`malik_id`) AND (b.`oturan_id` IS NULL OR br.`kisi_id` <> b.`oturan_id`) GROUP BY b.`id`, b.`ad`, b.`malik_id` ORDER BY acik DESC LIMIT 100");
        var data = rows.Select(r => new object[] { SdArayuz.Baglanti(r.Metin("ad"), () => Git(b, r.Tam("id")), null, false), Sd.KisiAdi(app, r["malik_id"]), Tr.ParaBicim(Cevir.Ondalik(r["acik"]), "₺") }).ToList();
        var tablo = Ui.Tablo(
            new[]
            {
                new TabloSutunu("Bölüm", false, "2*", 0, false),
                new TabloSutunu("Malik", false, "2*", 0, false),
                new TabloSutunu("Eski kullanıcıların açık borcu", true, "Auto", 0, false),
            },
            data,
            null,
            new Action<int>(i => Git(b, rows[i].Tam("id"))),
            "Bölümünden ayrılmış kişilere ait açık borç yok.");
        return Ui.Dikey(16, Ui.Kart(tablo, "Ayrılmış kullanıcıların açık borçları"), SdArayuz.Not("Bölüm kartında \"Oturan\" değiştirildiğinde eski kiracıya ait borçlar bu listeye düşer. KMK m.22: kiracı ortak giderlerden kira bedeliyle sınırlı olarak malikle birlikte sorumludur."));
    }

    private static void Git(SayfaBaglami b, long bolumId)
    {
        // Clearing first removes any "bolum" parameter, so the new "id" alone decides which unit
        // Ciz shows.
        b.Parametreler.Clear();
        b.Parametreler["id"] = bolumId.ToString(Inv);
        b.Yenile();
    }

    private static void Devret(Uygulama app, long bolumId, long malikId, IReadOnlyList<long> secili)
    {
        // Repeats the button's owner check, because Devret shows its own error instead of failing
        // silently.
        if (malikId == 0)
        {
            app.Bildir("hata", "Bölümün kat maliki tanımlı değil.");
            return;
        }

        if (secili.Count == 0)
        {
            app.Bildir("uyari", "Devredilecek borçları seçin.");
            return;
        }

        var sayi = 0;
        var toplam = 0m;
        if (!SdArayuz.Dene(app, () => Sd.TopluMahsup(app, () =>
        {
            foreach (var borcId in secili)
            {
                // Each debt is re-read inside the batch and restricted to this unit. A debt is
                // skipped if it is gone, already belongs to the owner, or is settled by now, so a
                // stale checkbox cannot move it.
                var kayit = app.Db.Satir("SELECT * FROM `borc` WHERE `id` = ? AND `bagimsiz_bolum_id` = ?", borcId, bolumId);
                if (kayit == null || kayit.Tam("kisi_id") == malikId || kayit.Ondalik("kalan") <= 0.004m)
                {
                    continue;
                }

                var eski = Sd.KisiAdi(app, kayit["kisi_id"]);
                // Reassigns the debt to the owner and appends a note naming the previous debtor to
                // the description. The description is shortened to 250 characters.
                app.Kaydet("borc", new Kayit
                {
                    ["kisi_id"] = malikId,
                    ["aciklama"] = Tr.Kisalt(kayit.Metin("aciklama") + " (" + eski + " adına iken malike devredildi)", 250)
                }, borcId, null, KaydetSecenek.SessizSecenek);
                app.KayitEkle("devir", "borc", borcId, "Kiracı çıkışı borç devri: " + eski + " → " + Sd.KisiAdi(app, malikId) + " · " + Tr.ParaBicim(kayit.Ondalik("kalan"), "₺"));
                sayi++;
                // The total uses the balance as read in this pass, matching the amount written to
                // the log entry.
                toplam += kayit.Ondalik("kalan");
            }
        }), null, 4, false))
        {
            // When the wrapped operation reports failure, no success message is shown.
            return;
        }

        // Reports only the debts actually moved. For example, with two of three selections
        // skipped, the message says 1 debt.
        app.Bildir("basari", sayi.ToString(Inv) + " borç (" + Tr.ParaBicim(toplam, "₺") + ") kat malikine devredildi.");
    }
}
