/*
 * Builds the summary sections shown on detail pages for operating projects, accruals, collections,
 * cash and bank accounts, expenses, heating distributions and general meetings. Each public method
 * takes the page's record and the app, reads related data through Sd helpers or direct SQL on
 * app.Db, and returns a Ui.Bolum section, or null where there is nothing to show. Table rows and
 * statistics link to other records or list pages through Gezgin, and buttons open the matching
 * workflow pages. HesapDetay uses HareketTutari to render each movement amount with its sign and
 * colour.
 */
namespace SiteDefter;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

public static partial class SdDetay
{
    /// <summary>
    /// Lists every unit of the project's site with its user and owner shares from Sd.ProjePaylari,
    /// plus a totals row. If the site has no units, it returns an empty-state section instead.
    /// </summary>
    public static UIElement? ProjeDetay(Kayit k, Uygulama app)
    {
        var bolumler = Sd.Bolumler(app, k.Tam("site_id"));
        if (bolumler.Count == 0) return Ui.Bolum("Daire bazında aylık avans", Ui.Bos("Bu sitede bağımsız bölüm yok.", "anahtar"));
        var paylar = Sd.ProjePaylari(app, k, bolumler);
        decimal toplamKullanici = 0m, toplamMalik = 0m;
        var satirlar = new List<object[]>();
        foreach (var b in bolumler)
        {
            // Looks up each unit's share by unit id, so this relies on ProjePaylari returning an
            // entry for every unit it was given.
            var p = paylar[b.Id];
            // Totals build up in the same loop as the rows, so the footer matches the table. For
            // example, units at 100/50 and 200/0 give totals of 300 and 50, with a monthly total
            // of 350.
            toplamKullanici += p.Kullanici; toplamMalik += p.Malik;
            satirlar.Add([SdArayuz.IkiSatir(b.Metin("ad"), "Arsa payı " + Tr.SayiKisa(b.Ondalik("arsa_payi"), 4) + " / " + b.Tam("arsa_payi_payda").ToString(Inv) + " · " + Tr.SayiKisa(b.Ondalik("brut_m2")) + " m²"),
                Tr.ParaBicim(p.Kullanici), Tr.ParaBicim(p.Malik), SdArayuz.Kalin(Tr.ParaBicim(p.Kullanici + p.Malik))]);
        }
        var icerik = Ui.Dikey(10);
        // A mismatch in land-share totals only adds a warning. The table is still built from the
        // shares as returned.
        if (!Sd.ArsaKontrol(bolumler).Tamam)
            icerik.Children.Add(Ui.Uyari("Arsa payı toplamı paydayla tutmuyor; arsa payıyla dağıtılan kalemler hatalı çıkar. Bölüm kartlarını düzeltin.", "hata"));
        // Applies only to notified projects that have a finalisation date. A non-negative day
        // count shows the remaining days as info, and a negative one tells the user to mark the
        // project final.
        if (k.Metin("durum") == "teblig_edildi" && !k.Bos("kesinlesme_tarihi"))
        {
            int kalan = Tr.GunFarki(Tr.Bugun(), k.Metin("kesinlesme_tarihi"));
            icerik.Children.Add(Ui.Uyari(kalan >= 0 ? "İtiraz süresi " + Tr.TarihBicim(k["kesinlesme_tarihi"]) + " tarihinde doluyor (" + kalan.ToString(Inv) + " gün)."
                : "İtiraz süresi doldu; itiraz yoksa \"Kesinleşti olarak işaretle\" düğmesini kullanın.", kalan >= 0 ? "bilgi" : "basari"));
        }
        // Rows were added in the same order as bolumler, so click index i opens the matching unit.
        icerik.Children.Add(Ui.Tablo([new TabloSutunu("Bölüm", false, "2*", 0d, false), "Kullanıcı:sag", "Malik:sag", "Aylık:sag"], satirlar,
            toplamSatiri: ["Toplam", SdArayuz.Kalin(Tr.ParaBicim(toplamKullanici)), SdArayuz.Kalin(Tr.ParaBicim(toplamMalik)), SdArayuz.Kalin(Tr.ParaBicim(toplamKullanici + toplamMalik))],
            tiklama: i => Gezgin.Ac("bagimsiz_bolum", bolumler[i].Id), bos: "Kayıt bulunamadı."));
        return Ui.Bolum("Daire bazında aylık avans tablosu", icerik);
    }

    /// <summary>
    /// Summarises the debt rows created by an accrual. A draft gets a warning, an approved one gets
    /// a statistics grid, and any other state yields no section.
    /// </summary>
    public static UIElement? TahakkukDetay(Kayit k, Uygulama app)
    {
        long id = k.Id;
        // COALESCE turns the sums into 0 when there are no debt rows, and the empty Kayit covers a
        // missing result row.
        var ozet = app.Db.Satir("SELECT COUNT(*) AS n, COALESCE(SUM(`tutar`),0) AS t, COALESCE(SUM(`odenen`),0) AS o, COALESCE(SUM(`kalan`),0) AS k FROM `borc` WHERE `tahakkuk_id` = ?", id) ?? new Kayit();
        var icerik = Ui.Dikey(10);
        if (k.Metin("durum") == "taslak")
            icerik.Children.Add(Ui.Uyari("Taslak tahakkuk: borç kayıtları henüz oluşmadı. Satırları kontrol edip site yöneticisi onayıyla borçlandırın.", "uyari"));
        if (k.Metin("durum") == "onaylandi")
        {
            // Guards against dividing by zero. For example, 850 collected out of 1000 gives 85,
            // which is exactly the threshold for green.
            decimal oran = ozet.Ondalik("t") > 0 ? ozet.Ondalik("o") / ozet.Ondalik("t") * 100m : 0m;
            icerik.Children.Add(Ui.Izgara(
                Ui.Istatistik("Borç kaydı", ozet.Tam("n").ToString(Inv), "cuzdan", "mavi", tiklama: () => Gezgin.Liste("borc", new { tahakkuk_id = id })),
                Ui.Istatistik("Tahsil edilen", Tr.ParaBicim(ozet.Ondalik("o")), "para", "yesil"),
                Ui.Istatistik("Kalan", Tr.ParaBicim(ozet.Ondalik("k")), "uyari", ozet.Ondalik("k") > 0 ? "kirmizi" : "yesil"),
                Ui.Istatistik("Tahsilat oranı", "%" + Tr.SayiKisa(oran, 1), "artis", oran >= 85m ? "yesil" : "turuncu")));
        }
        // The container stays empty for states other than draft and approved, and null then hides
        // the section.
        return icerik.Children.Count > 0 ? Ui.Bolum("Tahakkuk durumu", icerik) : null;
    }

    /// <summary>
    /// Shows which debts a receipt closed, ordered by oldest due date, with penalty and principal
    /// per line.
    /// </summary>
    public static UIElement? TahsilatDetay(Kayit k, Uygulama app)
    {
        var kalemler = app.Db.Satirlar("SELECT tk.*, b.`aciklama`, b.`vade_tarihi`, b.`tutar` FROM `tahsilat_kalem` tk JOIN `borc` b ON b.`id` = tk.`borc_id` WHERE tk.`tahsilat_id` = ? ORDER BY b.`vade_tarihi`", k.Id);
        var satirlar = kalemler.Select(s => new object[] {
            SdArayuz.IkiSatir(s.Metin("aciklama"), "Vade " + Tr.TarihBicim(s["vade_tarihi"]) + " · " + Tr.ParaBicim(s["tutar"])),
            Tr.ParaBicim(s["kapatilan_tazminat"]), SdArayuz.Kalin(Tr.ParaBicim(s["kapatilan_anapara"]))}).ToList();
        var icerik = Ui.Dikey(10);
        // A cancellation notice takes precedence. The advance-carried message appears only on
        // receipts that were not cancelled.
        if (k.Bool("iptal"))
            icerik.Children.Add(Ui.Uyari("Makbuz iptal edildi" + (Sd.Dolu(k.Metin("iptal_nedeni")) ? ": " + k.Metin("iptal_nedeni") : "") + ". Kapatılan borçlar yeniden açıldı.", "uyari"));
        else if (k.Ondalik("avansa_aktarilan") > 0)
            icerik.Children.Add(Ui.Uyari(Tr.ParaBicim(k["avansa_aktarilan"]) + " açık borç kalmadığı için avans olarak saklandı; sonraki tahakkukta otomatik mahsup edilir.", "bilgi"));
        // Footer totals come from the receipt's own fields, not from summing the lines. The footer
        // is omitted when the receipt closed no debts.
        icerik.Children.Add(Ui.Tablo([new TabloSutunu("Kapatılan borç", false, "2*", 0d, false), "Tazminat:sag", "Anapara:sag"], satirlar,
            toplamSatiri: satirlar.Count > 0 ? ["Toplam", SdArayuz.Kalin(Tr.ParaBicim(k["kapatilan_tazminat"])), SdArayuz.Kalin(Tr.ParaBicim(k["kapatilan_anapara"]))] : null,
            tiklama: i => Gezgin.Ac("borc", kalemler[i].Tam("borc_id")), bos: "Bu tahsilat bir borca mahsup edilmedi."));
        return Ui.Bolum("Mahsup ayrıntısı (en eski borçtan)", icerik);
    }

    /// <summary>
    /// Any non-zero Giris counts as income and shows a plus sign. Otherwise Cikis is shown with a
    /// minus sign and the danger brush.
    /// </summary>
    internal static UIElement HareketTutari(Sd.HesapHareketi h)
    {
        var gelir = h.Giris != 0;
        var t = Ui.Yazi((gelir ? "+" : "−") + Tr.ParaBicim(gelir ? h.Giris : h.Cikis), false, 12.8);
        t.SetResourceReference(TextBlock.ForegroundProperty, gelir ? "OkBrush" : "DangerBrush");
        t.HorizontalAlignment = HorizontalAlignment.Right;
        return t;
    }

    /// <summary>
    /// Shows the last 60 days of account movements with a running balance after each one, newest
    /// first.
    /// </summary>
    public static UIElement? HesapDetay(Kayit k, Uygulama app)
    {
        string bugun = Tr.Bugun();
        string bas = Tr.TarihEkle(bugun, -60, "day");
        var liste = Sd.HesapHareketleri(app, k.Id, bas, bugun);
        // The opening balance is taken as of the day before the window starts, so the first
        // movement in the window builds on it.
        decimal bakiye = Sd.HesapBakiye(app, k.Id, Tr.TarihEkle(bas, -1, "day"));
        var satirlar = new List<(Sd.HesapHareketi Hareket, decimal Bakiye)>();
        // Each step is rounded with Sd.Yuvarla. For example, an opening of 1000 followed by +200
        // and −50 gives 1200, then 1150.
        foreach (var s in liste) { bakiye = Sd.Yuvarla(bakiye + s.Giris - s.Cikis); satirlar.Add((s, bakiye)); }
        // The list is reversed after the balances are computed, so each row keeps its own balance.
        // The click handler indexes this same reversed list.
        satirlar.Reverse();
        var tablo = Ui.Tablo([new TabloSutunu("Tarih / açıklama", false, "*", 0d, false), "Tutar:sag", "Bakiye:sag"],
            satirlar.Select(satir => new object[] { SdArayuz.IkiSatir(Tr.TarihBicim(satir.Hareket.Tarih) + " · " + satir.Hareket.Tur, Tr.Kisalt(satir.Hareket.Aciklama, 70)), HareketTutari(satir.Hareket), SdArayuz.Kalin(Tr.ParaBicim(satir.Bakiye)) }).ToList(),
            tiklama: i => Gezgin.Ac(satirlar[i].Hareket.V, satirlar[i].Hareket.Id), bos: "Son 60 günde hareket yok.");
        var icerik = Ui.Dikey(10);
        // Every account type except "kasa" gets the statement upload and matching button.
        if (k.Metin("tur") != "kasa")
            icerik.Children.Add(SdArayuz.Dugmeler(Ui.Buton("Ekstre yükle / eşleştir", "ikincil", ikon: "yukle", tiklama: () => Gezgin.Sayfa("banka-eslestirme", new { hesap = k.Id }))));
        icerik.Children.Add(tablo);
        return Ui.Bolum("Son 60 gün hareketleri (güncel bakiye " + Tr.ParaBicim(k.Ondalik("bakiye")) + ")", icerik);
    }

    /// <summary>
    /// Returns a section only for expenses marked for sharing that are not yet linked to an
    /// accrual.
    /// </summary>
    public static UIElement? GiderDetay(Kayit k, Uygulama app)
    {
        if (k.Tam("paylastir") != 1 || !k.Bos("tahakkuk_id")) return null;
        // Uses the display name from Sd.Dagitim when the key is known, falls back to the raw value
        // otherwise, and uses placeholder text when the value is empty.
        string nasil = Sd.Dolu(k.Metin("dagitim")) ? (Sd.Dagitim.TryGetValue(k.Metin("dagitim"), out var dagitimAdi) ? dagitimAdi : k.Metin("dagitim")) : "anahtar seçilmedi";
        // Left as an empty string when the debtor type is empty or unknown.
        string kim = Sd.Dolu(k.Metin("borclu_tipi")) && Sd.BorcluTipi.TryGetValue(k.Metin("borclu_tipi"), out var borcluAdi) ? borcluAdi : "";
        long id = k.Id;
        return Ui.Bolum("Paylaştırma", Ui.Dikey(10,
            Ui.Uyari("Bu ek gider dairelere henüz paylaştırılmadı (" + nasil + ", " + kim + ").", "bilgi"),
            SdArayuz.Dugmeler(Ui.Buton("Dairelere paylaştır", "ana", ikon: "hesap", tiklama: () => Gezgin.Sayfa("toplu-tahakkuk", new { v = "gider", id })))));
    }

    public static UIElement? IsinmaDetay(Kayit k, Uygulama app)
    {
        long id = k.Id;
        // Counts the fuel cost as fully distributed when the two amounts differ by less than 0.01,
        // which turns the tile green.
        bool tamam = Math.Abs(k.Ondalik("dagitilan") - k.Ondalik("yakit_tutari")) < 0.01m;
        return Ui.Bolum("Paylaştırma özeti", Ui.Dikey(10,
            Ui.Izgara([
                Ui.Istatistik("Yakıt tutarı", Tr.ParaBicim(k["yakit_tutari"]), "alev", "turuncu"),
                Ui.Istatistik("Ortak / tüketim", "%" + Tr.SayiKisa(k["ortak_oran"], 4) + " / %" + Tr.SayiKisa(100m - k.Ondalik("ortak_oran"), 4), "pasta", "mavi"),
                Ui.Istatistik("Toplam m² / birim", Tr.SayiKisa(k["toplam_m2"]) + " / " + Tr.SayiKisa(k["toplam_birim"], 1), "olcu", "mor"),
                Ui.Istatistik("Dağıtılan", Tr.ParaBicim(k["dagitilan"]), "hesap", tamam ? "yesil" : "kirmizi")],
                2),
            SdArayuz.Dugmeler(Ui.Buton("Okuma ve paylaştırma ekranı", "ana", ikon: "alev", tiklama: () => Gezgin.Sayfa("isinma-paylastirma", new { id })))));
    }

    /// <summary>
    /// Shows attendance, land-share turnout, the quorum result and the decision count for a general
    /// meeting.
    /// </summary>
    public static UIElement? KurulDetay(Kayit k, Uygulama app)
    {
        long id = k.Id;
        string oturum = Sd.Ya(k.Metin("oturum"), "birinci");
        // The quorum check receives the session value, which defaults to "birinci". The tile's
        // subtitle notes that the second meeting needs no quorum.
        bool saglandi = Sd.YeterSayi(k.Tam("toplam_bolum"), k.Tam("katilan_bolum"), k.Ondalik("katilan_arsa_orani"), oturum);
        var icerik = Ui.Dikey(10, Ui.Izgara([
            Ui.Istatistik("Katılan bölüm", k.Tam("katilan_bolum").ToString(Inv) + " / " + k.Tam("toplam_bolum").ToString(Inv), "kullanicilar", "mavi"),
            Ui.Istatistik("Katılan arsa payı", "%" + Tr.SayiKisa(k["katilan_arsa_orani"]), "pasta", "mor"),
            Ui.Istatistik("Yeter sayı", saglandi ? "Sağlandı" : "Sağlanmadı", saglandi ? "onay" : "uyari", saglandi ? "yesil" : "kirmizi", oturum == "ikinci" ? "İkinci toplantı: yeter sayı aranmaz" : "Sayı ve arsa payı çoğunluğu"),
            Ui.Istatistik("Karar", app.Say("kurul_karar", new Kosul { ["genel_kurul_id"] = id }).ToString(Inv), "onay", "yesil", tiklama: () => Gezgin.Liste("kurul_karar", new { genel_kurul_id = id }))],
            2));
        // An extra warning is added only when the helper returns text for the site.
        string? uyari = Sd.OySiniriUyarisi(app, k.Tam("site_id"));
        if (uyari != null) icerik.Children.Add(Ui.Uyari(uyari));
        icerik.Children.Add(SdArayuz.Dugmeler(Ui.Buton("Genel kurul sihirbazı", "ana", ikon: "terazi", tiklama: () => Gezgin.Sayfa("genel-kurul", new { id }))));
        return Ui.Bolum("Toplantı özeti", icerik);
    }
}
