/*
 * Renders an independent unit's account statement. It resolves the unit from several possible
 * parameters and always shows a searchable unit selector. When no unit is chosen or none matches,
 * it shows only a prompt. Otherwise it loads the statement through Sd.Ekstre, optionally narrowed
 * to one debtor, and shows four summary boxes, the unit details, a debtor filter and the movement
 * table. The actions are print, open the unit card and take a payment. Changing either selector
 * rewrites the page parameters and refreshes, so every filter change is a full redraw.
 */
using System.Globalization;
using System.Windows;
using CY.Arayuz;
using CY.Veri;

namespace SiteDefter;

/* Bağımsız bölüm hesap ekstresi: hesap hareketleri ile kalan anapara, işlemiş
   tazminat, avans ve ödenecek toplam özeti. Bölüm (ve isteğe bağlı borçlu)
   seçilince açılır. */
public static class EkstreSayfasi
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        long bolumId = b.AlTam("bolum");
        // The first non-zero value wins: "bolum", then "id" when the page was opened from a unit
        // record (v is bagimsiz_bolum), then "bagimsiz_bolum".
        if (bolumId == 0 && b.Al("v") == "bagimsiz_bolum") bolumId = b.AlTam("id");
        if (bolumId == 0) bolumId = b.AlTam("bagimsiz_bolum");
        long kisiId = b.AlTam("kisi");

        /* Bölüm seçimi (site > bölüm hiyerarşisiyle) */
        var secenekler = new List<SecimOgesi>();
        // Options run site by site, and each option's value is the unit id as text.
        foreach (var (sid, ad) in Sd.SiteSecenekleri(app))
            foreach (var (bid, bolumAdi) in Sd.BolumSecenekleri(app, sid))
                secenekler.Add(new SecimOgesi(bid.ToString(Inv), bolumAdi));
        var secim = Ui.AramaliSecim(null, secenekler, bolumId != 0 ? bolumId.ToString(Inv) : null,
                "Bölüm seçin…");
        secim.Width = 380;
        secim.Degisti += (_, _) =>
        {
            long yeni = Cevir.Tam(secim.SeciliDeger);
            // Clearing the box or picking the current unit does nothing; a new unit replaces all
            // parameters, which also drops any debtor filter.
            if (yeni == 0 || yeni == bolumId) return;
            b.Parametreler.Clear();
            b.Parametreler["bolum"] = yeni.ToString(Inv);
            b.Yenile();
        };
        var secimKart = Ui.Kart(SdArayuz.FiltreCubugu(secim));
        if (bolumId == 0)
            return Ui.Dikey(16, secimKart, Ui.Kart(Ui.Bos("Ekstresini görmek istediğiniz bağımsız bölümü seçin.", "belge")));

        var bolum = app.Db.Satir("SELECT * FROM `bagimsiz_bolum` WHERE `id` = ?", bolumId);
        // An id with no matching row gets the same prompt as no selection.
        if (bolum is null)
            return Ui.Dikey(16, secimKart, Ui.Kart(Ui.Bos("Ekstresini görmek istediğiniz bağımsız bölümü seçin.", "belge")));

        // A positive kisiId narrows the statement to that debtor; otherwise null requests all
        // debtors.
        var ekstre = Sd.Ekstre(app, bolumId, kisiId > 0 ? kisiId : null);
        var ozet = ekstre.Ozet;
        // A missing site row becomes an empty record, so the site name and IBAN read as empty.
        var site = app.Db.Satir("SELECT * FROM `site` WHERE `id` = ?", bolum.Tam("site_id")) ?? new Kayit();

        // This holds the distinct debtor ids found in this unit's debts with their names; it feeds
        // both the filter and the table title.
        var borclular = new OrderedDictionary<long, string>();
        foreach (long kid in app.Db.KolonTam(
                     "SELECT DISTINCT `kisi_id` FROM `borc` WHERE `bagimsiz_bolum_id` = ? AND `kisi_id` IS NOT NULL",
                     bolumId))
            borclular[kid] = Sd.KisiAdi(app, kid);

        var bilgi = Ui.Dikey(12, Ui.TanimListesi(
        [
            new("Site", site.Metin("ad")),
            new("Kat maliki", Sd.KisiAdi(app, bolum["malik_id"])),
            new("Oturan", Sd.Ya(Sd.KisiAdi(app, bolum["oturan_id"]), "Boş")),
            new("Arsa payı", $"{Tr.SayiKisa(bolum.Ondalik("arsa_payi"), 4)} / {bolum.Tam("arsa_payi_payda").ToString(Inv)}"),
            new("Ödeme kodu", SdArayuz.KodSatiri("", bolum.Metin("odeme_kodu"), true)),
            new("IBAN", site.Bos("tahsilat_iban") ? null : SdArayuz.KodSatiri("", Sd.IbanGrupla(site.Metin("tahsilat_iban")))),
        ], 3));

        // The debtor filter appears only with at least two debtors, since one leaves nothing to
        // choose.
        if (borclular.Count > 1)
        {
            var kisiSec = Ui.Secim(null, SdArayuz.Secenekler(borclular), kisiId > 0 ? kisiId.ToString(Inv) : null,
                "Tüm borçlular (malik ve kullanıcılar)");
            kisiSec.Width = 340;
            kisiSec.Degisti += (_, _) =>
            {
                long yeni = SdArayuz.SeciliId(kisiSec);
                // Choosing "all" (id 0) keeps the unit and drops the kisi parameter.
                if (yeni == kisiId) return;
                b.Parametreler.Clear();
                b.Parametreler["bolum"] = bolumId.ToString(Inv);
                if (yeni != 0) b.Parametreler["kisi"] = yeni.ToString(Inv);
                b.Yenile();
            };
            bilgi.Children.Add(SdArayuz.FiltreCubugu(SdArayuz.Etiket("Borçlu"), kisiSec));
        }

        var ozetAlt = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Kalan anapara", Tr.ParaBicim(ozet.Anapara, "₺"), "cuzdan",
                ozet.VadesiGecen > 0 ? "kirmizi" : "yesil",
                alt: ozet.VadesiGecen > 0 ? "Vadesi geçen " + Tr.ParaBicim(ozet.VadesiGecen, "₺") : null),
            Ui.Istatistik("İşlemiş tazminat", Tr.ParaBicim(ozet.Tazminat, "₺"), "yuzde", "turuncu",
                alt: ozet.GecikmeGun > 0 ? "En eski " + ozet.GecikmeGun.ToString(Inv) + " gün" : null),
            Ui.Istatistik("Avans", Tr.ParaBicim(ozet.Avans, "₺"), "para", "mavi"),
            Ui.Istatistik("Ödenecek toplam", Tr.ParaBicim(Math.Max(0, ozet.Net), "₺"), "hesap",
                ozet.Net > 0 ? "kirmizi" : "yesil"),
        }, 4);
        var icerik = new SayfaIcerigi(Ui.Dikey(16,
            secimKart,
            ozetAlt,
            Ui.Kart(bilgi, "Bölüm bilgisi"),
            Ui.Kart(SdArayuz.EkstreTablosu(app, ekstre), "Hesap hareketleri" + (kisiId > 0 && borclular.TryGetValue(kisiId, out string? kAd) ? " — " + kAd : "")),
            SdArayuz.Not("Borçlar vade tarihinde, tahsilatlar ödeme tarihinde gösterilir. Tahsil edilen gecikme tazminatı ayrı satırdır; ödenmemiş tazminat bugüne kadar hesaplanıp özet kutusunda verilir.")
        ), "Ekstre — " + bolum.Metin("ad"));
        icerik.Aksiyonlar.Add(Ui.Buton("Yazdır", stil: "hayalet", ikon: "yazdir",
            tiklama: () => Gezgin.Yazdir("bagimsiz_bolum", bolumId, "hesap-ekstresi")));
        icerik.Aksiyonlar.Add(Ui.Buton("Bölüm kartı", stil: "hayalet", ikon: "anahtar",
            tiklama: () => Gezgin.Ac("bagimsiz_bolum", bolumId)));
        // The payment button needs write permission on tahsilat and pre-fills the unit and, when
        // filtered, the debtor.
        if (app.Kimlik.Izin("tahsilat", "yaz"))
        {
            var onDeger = new Dictionary<string, object?> { ["bagimsiz_bolum_id"] = bolumId };
            if (kisiId > 0) onDeger["kisi_id"] = kisiId;
            icerik.Aksiyonlar.Add(Ui.Buton("Tahsilat al", stil: "ana", ikon: "para",
                tiklama: () => b.YeniKayit("tahsilat", onDeger)));
        }
        return icerik;
    }
}
