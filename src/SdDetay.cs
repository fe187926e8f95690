/*
 * Holds the shared invariant culture for this partial class and builds the detail summaries for
 * sites, units and persons. Each method reads the record's related data through Sd helpers or
 * direct queries, then assembles statistics, code lines, warnings, tables and action buttons into
 * one Ui.Bolum. Buttons and links navigate through Gezgin or open reports, and each passes the
 * record id as a parameter.
 */
namespace SiteDefter;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

/// <summary>
/// Varlık detay sayfalarının geniş özetleri ve hesap yönleri.
/// </summary>
public static partial class SdDetay
{
    /// <summary>
    /// Forwards to SdArayuz.Inv. Both parts of the class use it to format counts and numbers.
    /// </summary>
    private static CultureInfo Inv => SdArayuz.Inv;

    /// <summary>
    /// Combines unit count, open receivables, this month's collection rate and active cash and bank
    /// balances into one overview, followed by the payment code sample, the current project and
    /// shortcut buttons.
    /// </summary>
    public static UIElement? SiteDetay(Kayit k, Uygulama app)
    {
        long id = k.Id;
        var bolumler = Sd.Bolumler(app, id);
        var (pay, tamam) = Sd.ArsaKontrol(bolumler);
        // Adds up the balance of each active cash or bank account of the site, one Sd.HesapBakiye
        // call per account.
        decimal kasaBanka = app.Db.KolonTam("SELECT `id` FROM `kasa_banka` WHERE `site_id` = ? AND `aktif` = 1", id)
            .Sum(h => Sd.HesapBakiye(app, h));
        // Covers only debts whose due date falls in the current month. A missing row or a zero
        // total leaves the rate at 0.
        var ay = app.Db.Satir("SELECT COALESCE(SUM(`tutar`),0) AS t, COALESCE(SUM(`odenen`),0) AS o FROM `borc` WHERE `site_id` = ? AND `vade_tarihi` BETWEEN ? AND ?", id, Tr.AyBasi(), Tr.AySonu());
        decimal ayTutar = ay?.Ondalik("t") ?? 0m, ayOdenen = ay?.Ondalik("o") ?? 0m;
        decimal oran = ayTutar > 0 ? ayOdenen / ayTutar * 100m : 0m;
        var proje = Sd.GecerliProje(app, id);

        var icerik = Ui.Dikey(10,
            Ui.Izgara([
                Ui.Istatistik("Aktif bölüm", bolumler.Count.ToString(Inv), "anahtar", "mavi"),
                Ui.Istatistik("Açık alacak", Tr.ParaBicim(k.Ondalik("acik_alacak")), "cuzdan", "kirmizi", tiklama: () => Gezgin.Liste("borc", new { site_id = id })),
                Ui.Istatistik("Bu ay tahsilat oranı", "%" + Tr.SayiKisa(oran, 1), "artis", oran >= 85m ? "yesil" : "turuncu", Tr.ParaBicim(ayOdenen) + " / " + Tr.ParaBicim(ayTutar)),
                Ui.Istatistik("Kasa + banka", Tr.ParaBicim(kasaBanka), "kart", "yesil")],
                2));
        // Skipped for sites with no units, where there is no land share to check.
        if (bolumler.Count > 0 && !tamam)
            icerik.Children.Add(Ui.Uyari("Arsa payları toplamı paydayla tutmuyor (Σ oran = " + Tr.SayiKisa(pay, 6) + "). Arsa payına göre dağıtım bu düzeltilene kadar yapılamaz."));
        // Builds a sample code from the site code and fixed sample values "A" and "1".
        icerik.Children.Add(SdArayuz.KodSatiri("Ödeme kodu örneği:", Sd.OdemeKodu(k.Metin("kod"), "A", "1")));
        icerik.Children.Add(SdArayuz.FiltreCubugu(
            SdArayuz.Etiket("İşletme projesi:"),
            proje != null ? SdArayuz.Baglanti(proje.Metin("proje_no"), () => Gezgin.Ac("isletme_projesi", proje.Id)) : Ui.Yazi("tanımlı değil", true, 13.0),
            proje != null ? SdArayuz.SecimRozeti(app, "isletme_projesi", "durum", proje["durum"]) : null));
        icerik.Children.Add(SdArayuz.Dugmeler(
            Ui.Buton("Toplu tahakkuk", "ana", ikon: "hesap", tiklama: () => Gezgin.Sayfa("toplu-tahakkuk", new { site = id })),
            Ui.Buton("Borçlu takip", "ikincil", ikon: "zil", tiklama: () => Gezgin.Sayfa("borclu-takip", new { site = id })),
            Ui.Buton("Yönetici hesap raporu", "hayalet", ikon: "kitap", tiklama: () => SdRaporlar.Ac("yonetici-hesap-raporu", new { site = id }))));
        return Ui.Bolum("Site özeti", icerik);
    }

    /// <summary>
    /// Shows a unit's balance boxes, payment code and IBAN, plus buttons that depend on permission
    /// and overdue state.
    /// </summary>
    public static UIElement? BolumDetay(Kayit k, Uygulama app)
    {
        long id = k.Id;
        var o = Sd.BolumOzet(app, id);
        var site = app.Db.Satir("SELECT * FROM `site` WHERE `id` = ?", k.Tam("site_id")) ?? new Kayit();
        long? kisiId = Sd.BorcluKisi(k, "kullanici");
        // A null or non-positive person id skips the lookup, which leaves kullanici null and hides
        // the WhatsApp button.
        var kullanici = kisiId is > 0 ? app.Db.Satir("SELECT * FROM `kisi` WHERE `id` = ?", kisiId.Value) : null;
        var icerik = Ui.Dikey(10, SdArayuz.OzetKutulari(o, 2, "gün gecikme"));
        icerik.Children.Add(SdArayuz.KodSatiri("Ödeme kodu:", k.Metin("odeme_kodu"), kopyala: true));
        if (!site.Bos("tahsilat_iban"))
            icerik.Children.Add(SdArayuz.KodSatiri("IBAN:", Sd.IbanGrupla(site.Metin("tahsilat_iban"))));
        var dugmeler = new List<UIElement>();
        // The collection button appears only with write permission on "tahsilat". It prefills the
        // amount with the net balance when that is positive, and leaves it empty otherwise.
        if (app.Kimlik.Izin("tahsilat", "yaz"))
        {
            decimal net = o.Net;
            dugmeler.Add(Ui.Buton("Tahsilat al", "ana", ikon: "para", tiklama: () => Gezgin.YeniKayit("tahsilat",
                new Dictionary<string, object?> { ["bagimsiz_bolum_id"] = id, ["tutar"] = net > 0 ? net : null })));
        }
        // Shown only when something is overdue, a user record exists and Sd.WaUrl returns a URL
        // for that phone and message.
        if (o.VadesiGecen > 0 && kullanici != null && Sd.WaUrl(kullanici.MetinVeyaNull("telefon"), Sd.BorcMesaji(app, k, kullanici, o)) != null)
            dugmeler.Add(Ui.Buton("WhatsApp hatırlatma", "basari", ikon: "whatsapp", tiklama: () => SdArayuz.WhatsAppHatirlat(app, id)));
        dugmeler.Add(Ui.Buton("Ekstre", "hayalet", ikon: "belge", tiklama: () => Gezgin.Sayfa("ekstre", new { bolum = id })));
        icerik.Children.Add(SdArayuz.Dugmeler(dugmeler.ToArray()));
        return Ui.Bolum("Hesap durumu", icerik);
    }

    /// <summary>
    /// Lists every unit linked to the person, with the role and outstanding amounts for each.
    /// </summary>
    public static UIElement? KisiDetay(Kayit k, Uygulama app)
    {
        long id = k.Id;
        var bolumler = Sd.KisiBolumleri(app, id);
        var satirlar = new List<object[]>();
        foreach (var b in bolumler)
        {
            // Passes the person's id to BolumOzet only when their role on the unit is "kullanici".
            var o = Sd.BolumOzet(app, b.Id, b.Metin("rol") == "kullanici" ? id : null);
            // A negative net, such as a credit of −50, is shown as 0 in the payable column.
            satirlar.Add([SdArayuz.IkiSatir(b.Metin("ad"), Sd.RolAdi(b.Metin("rol")) + " · " + b.Metin("odeme_kodu")),
                Tr.ParaBicim(o.Anapara), Tr.ParaBicim(o.Tazminat), SdArayuz.Kalin(Tr.ParaBicim(Math.Max(0, o.Net)))]);
        }
        var icerik = Ui.Dikey(10);
        if (k.Bos("kvkk_aydinlatma"))
            icerik.Children.Add(Ui.Uyari("KVKK aydınlatma onayı alınmamış. Portal girişinde onay istenir ya da imzalı metin alınıp işaretlenmelidir."));
        icerik.Children.Add(Ui.Tablo([new TabloSutunu("Bölüm / rolü", false, "2*", 0d, false), "Kalan:sag", "Tazminat:sag", "Ödenecek:sag"], satirlar,
            tiklama: i => Gezgin.Ac("bagimsiz_bolum", bolumler[i].Id), bos: "Bu kişiye bağlı bölüm yok."));
        return Ui.Bolum("Bölümleri ve borç durumu", icerik);
    }
}
