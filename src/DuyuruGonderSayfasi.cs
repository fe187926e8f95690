/*
 * Renders the page for sending one announcement, or, when no valid announcement id is given, a
 * list of the latest announcements to pick from. For a chosen announcement it builds a recipient
 * table from Sd.DuyuruAlicilari, with a per-person WhatsApp button and summary counts. It also
 * offers an e-mail button that, after confirmation, runs EpostaGonder and then re-renders the
 * page. Navigation between the list and a single announcement goes through Git, which rewrites the
 * page parameters and refreshes.
 */
using System.Globalization;
using System.Windows;
using CY.Arayuz;
using CY.Veri;

namespace SiteDefter;

/* Duyuru gönderimi: duyurunun hedefine uyan kişilere e-posta ve/veya WhatsApp
   bağlantısıyla tek tek ulaşılır. */
public static class DuyuruGonderSayfasi
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // An id of 0 means nothing was selected, so the lookup is skipped; an id that matches no
        // record also falls back to the list.
        long id = b.AlTam("id");
        var d = id != 0 ? app.Bul("duyuru", id) : null;
        if (d is null) return Liste(app, b);
        var alicilar = Sd.DuyuruAlicilari(app, d).Values.ToList();
        var siteAd = app.Db.DegerMetin("SELECT `ad` FROM `site` WHERE `id` = ?", d.Tam("site_id")) ?? "";
        // The WhatsApp text puts the title, a blank line, the body, a blank line, and then a
        // signature built from the sector setting mesaj_imza and the site name; the site name is
        // empty if the site row is missing.
        string mesaj = d.Metin("baslik") + "\n\n" + d.Metin("metin") + "\n\n"
                       + Sd.Ya(app.SektorAyarMetin("mesaj_imza", ""), siteAd + " Yönetimi");

        var satirlar = new List<object[]>();
        int epostali = 0, whatsappli = 0;
        foreach (var alici in alicilar)
        {
            // WhatsApp needs the recipient's consent flag; with consent but no link produced the
            // cell reads "telefon yok", and without consent it reads "izin yok".
            bool wa = !alici.Bos("whatsapp_bildirim");
            var url = wa ? Sd.WaUrl(alici.MetinVeyaNull("telefon"), mesaj) : null;
            // The two counters are independent, so a person with both an address and a link counts
            // in both boxes.
            if (!alici.Bos("eposta")) epostali++;
            if (url is not null) whatsappli++;
            satirlar.Add(new object[]
            {
                alici.Metin("ad_soyad"), alici.Metin("_bolum"),
                alici.Bos("eposta") ? Ui.Yazi("—", true, 13, false, true) : alici.Metin("eposta"),
                url is not null
                    ? (object)Ui.Buton("WhatsApp", stil: "basari", ikon: "whatsapp",
                        tiklama: () => Ileti.Baglanti(url), etiket: $"{alici.Metin("ad_soyad")} · {Tr.TelefonBicim(alici.MetinVeyaNull("telefon"))}")
                    : Ui.Yazi(wa ? "telefon yok" : "izin yok", pasif: true, boyut: 12.5)
            });
        }

        var ozet = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Hedef kişi", alicilar.Count.ToString(Inv), "kullanicilar", "mavi",
                alt: app.Goster("duyuru", "hedef", d["hedef"])),
            Ui.Istatistik("E-posta adresi olan", epostali.ToString(Inv), "posta", "mor"),
            Ui.Istatistik("WhatsApp ile ulaşılabilen", whatsappli.ToString(Inv), "mesaj", "yesil"),
        }, 3);

        // The count is captured by the click handler, so the confirmation shows the number known
        // when the page was drawn; with zero the button is not shown at all.
        int gonderilebilir = epostali;
        var gonderBtn = gonderilebilir > 0
            ? Ui.Buton("E-posta ile gönder", "ana", "posta", () =>
            {
                if (!Ileti.Sor($"{gonderilebilir.ToString(Inv)} kişiye e-posta gönderilsin mi?",
                        "Duyuru gönder", "Gönder", "Vazgeç")) return;
                // The finally block always restores the cursor, but if sending throws, the change
                // announcement and refresh below do not run.
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                try { EpostaGonder(app, d, alicilar, siteAd); }
                finally { System.Windows.Input.Mouse.OverrideCursor = null; }
                KayitIslemleri.Duyur("duyuru", d.Id);
                // Refreshing redraws the page so the "Son gönderim" notice shows the newly saved
                // gonderim_notu.
                b.Yenile();
            })
            : null;

        var icerik = new SayfaIcerigi(Ui.Dikey(16, new UIElement?[]
        {
            ozet,
            d.Bos("gonderim_notu") ? null : Ui.Uyari("Son gönderim: " + d.Metin("gonderim_notu"), "bilgi"),
            Ui.Kart(Ui.Yazi(d.Metin("metin"), false, 13, false, true), "Duyuru metni"),
            Ui.Kart(Ui.Tablo(new[]
            {
                new TabloSutunu("Kişi", false, "1.6*"),
                new TabloSutunu("Bölüm", false, "1.4*"),
                new TabloSutunu("E-posta", false, "1.8*"),
                new TabloSutunu("WhatsApp", false, "Auto"),
            }, satirlar, bos: "Hedefe uyan kişi yok."), "Alıcılar", gonderBtn),
            SdArayuz.Not("Duyurular bilgilendirme amaçlıdır; ticari ileti değildir (İYS kaydı gerekmez). "
                         + "WhatsApp bağlantıları sırayla açılır, gönderim uygulamadan yapılır."),
        }), $"Duyuru gönder — {d.Metin("baslik")}");

        icerik.Aksiyonlar.Add(Ui.Buton("Bina panosu çıktısı", stil: "hayalet", ikon: "yazdir",
            tiklama: () => Gezgin.Yazdir("duyuru", d.Id, "duyuru-panosu")));
        icerik.Aksiyonlar.Add(Ui.Buton("Duyuru kaydı", stil: "hayalet", ikon: "mesaj",
            tiklama: () => Gezgin.Ac("duyuru", d.Id)));
        return icerik;
    }

    private static UIElement Liste(Uygulama app, SayfaBaglami b)
    {
        // Only the 20 most recent announcements by publish date are listed.
        var liste = app.Listele("duyuru", new Kosul(), "yayin_tarihi DESC", 20);
        var satirlar = liste.Select(r => new object[]
        {
            SdArayuz.Baglanti(r.Metin("baslik"), () => Git(b, r.Id)),
            app.GorunumAdi("site", r.Tam("site_id")), Tr.TarihBicim(r.MetinVeyaNull("yayin_tarihi")),
            SdArayuz.SecimRozeti(app, "duyuru", "hedef", r["hedef"]), r.Metin("gonderim_notu"),
        }).ToList();
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Duyuru", false, "2.4*"), new TabloSutunu("Site", false, "1.4*"),
            new TabloSutunu("Yayın", false, "Auto"), new TabloSutunu("Hedef", false, "Auto"),
            new TabloSutunu("Gönderim", false, "2*"),
        }, satirlar, tiklama: i => Git(b, liste[i].Id), bos: "Duyuru yok.");
        // The page switches to the new announcement only when a new record id comes back.
        var eylem = Ui.Buton("Yeni duyuru", "ana", "ekle",
            () => { if (Gezgin.YeniKayit("duyuru") is { } yeniId) Git(b, yeniId); });
        return Ui.Kart(tablo, "Gönderilecek duyuruyu seçin", eylem);
    }

    private static void Git(SayfaBaglami b, long duyuruId)
    {
        // All other parameters are dropped so only the chosen id drives the next render.
        b.Parametreler.Clear();
        b.Parametreler["id"] = duyuruId.ToString(Inv);
        b.Yenile();
    }

    /* Duyuru, e-posta adresi olan alıcılara tek tek gönderilir.
       Boş e-postalı kişiler atlanır; sonuç duyurunun gönderim notuna yazılır. */
    private static void EpostaGonder(Uygulama app, Kayit d,
        IReadOnlyList<Kayit> alicilar, string siteAd)
    {
        int gonderildi = 0, hatali = 0;
        PostaSonucu? son = null;
        // The body is sent as one HTML paragraph, with each newline turned into a <br> line break.
        string govde = "<p>" + Tr.H(d.Metin("metin")).Replace("\n", "<br>\n") + "</p>";
        foreach (var alici in alicilar)
        {
            if (alici.Bos("eposta")) continue;
            // Each message goes to one address, so recipients are sent separate mails and a
            // failure counts against one person only.
            var sonuc = app.Posta.Gonder([alici.Metin("eposta")],
                d.Metin("baslik") + " — " + siteAd, govde, "duyuru");
            if (sonuc.Ok) gonderildi++; else hatali++;
            // A failed result is kept, so the message shown to the user is the last failure's reason.
            if (!sonuc.Ok) son = sonuc;
        }
        // With 3 sent and 1 failed the note reads "3 e-posta gönderildi, 1 gönderilemedi" after a
        // dd.MM.yyyy HH:mm timestamp; with no failures the second part is left out.
        string not = $"{Saat.Simdi.ToString("dd.MM.yyyy HH:mm", Inv)}: "
                     + $"{gonderildi.ToString(Inv)} e-posta gönderildi"
                     + (hatali > 0 ? $", {hatali.ToString(Inv)} gönderilemedi" : "");
        // Only gonderim_notu is saved, with the silent save option, run through Sd.Bayrakla under
        // the key "duyuru_gonderim".
        Sd.Bayrakla("duyuru_gonderim", () => app.Kaydet("duyuru", new Kayit { ["gonderim_notu"] = not }, d.Id, null, KaydetSecenek.SessizSecenek));
        app.KayitEkle("bildirim", "duyuru", d.Id, "Duyuru e-postası: " + not);
        // The notification is a success when at least one mail went out; otherwise it is a
        // warning, and when there were failures the last failure's error text is appended.
        app.Bildir(gonderildi > 0 ? "basari" : "uyari",
            not + (hatali > 0 && son is not null ? ". " + son.Hata : "."));
    }
}
