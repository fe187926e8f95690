/*
 * Builds the resident portal page from the person card chosen for it and from that person's linked
 * units. Ciz pins a resident to their own card, while staff with read permission on "kisi" get it
 * from the page parameters, or from Onizleme's picker when none is given. For each unit it shows a
 * balance summary, payment codes, recent ledger rows, receipts and the budget share, then the
 * sites' announcements, recent assembly decisions, the person's requests and a form for a new
 * request. A shared refresh action keeps the staff preview on the same person after a save.
 * MakbuzYazdir and EkstreYazdir export PDFs, checking the requested record against the unit list
 * taken when the page was drawn.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SiteDefter;

/// <summary>Sakin portalı — kişi kartına bağlı kat maliki/kullanıcının kendi borç ekstresi, makbuzları, duyuruları ve talepleri.</summary>
public static class PortalSayfasi
{
    /// <summary>
    /// Invariant culture keeps ids and counts written into page parameters and labels in plain
    /// digits whatever the machine's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns a notice card, the staff preview picker, or the full portal content titled with the
    /// person's name.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // For the "sakin" role the person card comes only from Sd.KullaniciKisi, so any "kisi" or
        // "id" parameter is ignored for residents.
        bool sakin = app.Kimlik.Rol == "sakin";
        Kayit? kisi = null;
        if (sakin) kisi = Sd.KullaniciKisi(app);
        else if (app.Kimlik.Izin("kisi", "oku"))
        {
            long kid = b.AlTam("kisi");
            // Staff arrive either with an explicit "kisi" parameter or from a person view (v =
            // "kisi") carrying "id"; the explicit value wins when nonzero, and zero means nothing
            // chosen.
            if (kid == 0 && b.Al("v") == "kisi") kid = b.AlTam("id");
            // An id with no matching row leaves kisi null, so staff then land on the picker.
            if (kid != 0) kisi = app.Db.Satir("SELECT * FROM `kisi` WHERE `id` = ?", kid);
        }
        // A resident with no linked person card gets only a notice, and so does staff without read
        // permission on "kisi". Staff with no chosen person fall through to the preview picker.
        if (kisi == null)
        {
            if (sakin) return Ui.Kart(Ui.Uyari("Hesabınız henüz bir kişi kartına bağlanmamış. Lütfen site yönetimiyle görüşün.", "bilgi"));
            if (!app.Kimlik.Izin("kisi", "oku")) return Ui.Kart(Ui.Uyari("Bu listeyi görme yetkiniz yok.", "hata"));
            return Onizleme(app, b);
        }
        long kisiId = kisi.Id;
        var bolumler = Sd.KisiBolumleri(app, kisiId);
        // These unit ids are the list that MakbuzYazdir, EkstreYazdir and Gonder check requested
        // ids against.
        var bolumIdler = bolumler.Select(x => x.Id).ToList();
        // For staff, refresh clears every parameter and keeps only "kisi", so a preview opened via
        // v/id reloads the same person after a save. A resident's card follows their identity, so
        // their parameters are left as they are.
        Action yenile = () => { if (!sakin) { b.Parametreler.Clear(); b.Parametreler["kisi"] = kisiId.ToString(Inv); } b.Yenile(); };
        var icerik = Ui.Dikey(16);
        if (!sakin) icerik.Children.Add(Ui.Uyari("Önizleme: " + kisi.Metin("ad_soyad") + " adlı sakinin portal ekranı.", "bilgi"));

        // ---------- KVKK aydınlatma onayı (m.10) ------------------------------
        if (kisi.Bos("kvkk_aydinlatma"))
        {
            // The null-coalescing fallback repeats the default in case Ayar returns null for an
            // empty setting.
            string firma = app.Ayar("firma_adi", "Site yönetimi") ?? "Site yönetimi";
            string metin = firma + " veri sorumlusu sıfatıyla; adınız, iletişim bilgileriniz, bağımsız bölüm, aidat ve ödeme bilgileriniz 6698 sayılı KVKK kapsamında yalnızca kat mülkiyeti ilişkisinden doğan yönetim, borçlandırma, tahsilat, bildirim ve yasal yükümlülükler için işlenir; kanunen yetkili kurumlar dışında üçüncü kişilerle paylaşılmaz. KVKK m.11 kapsamındaki haklarınız için yönetime başvurabilirsiniz.";
            var kart = Ui.Dikey(12, Ui.Yazi(metin, false, 13, false, true));
            // Only the resident can record the acknowledgement; staff see a line saying it has not
            // been confirmed.
            if (sakin)
            {
                void Onayla()
                {
                    // The card is updated with kvkk_aydinlatma = 1; if Dene reports failure, the
                    // method returns before the success message and refresh.
                    if (!SdArayuz.Dene(app, () =>
                        app.Kaydet("kisi", new Dictionary<string, object?> { ["kvkk_aydinlatma"] = 1 }, kisiId, null, KaydetSecenek.SessizSecenek), null, 4)) return;
                    app.Bildir("basari", "Aydınlatma metnini okuduğunuzu kaydettik. Teşekkür ederiz.");
                    yenile();
                }
                kart.Children.Add(SdArayuz.Dugmeler(Ui.Buton("Okudum, bilgilendirildim", "ana", "onay", Onayla)));
            }
            else kart.Children.Add(Ui.Yazi("Sakin onaylamadı.", true, 13, false, true));
            icerik.Children.Add(Ui.Kart(kart, "Kişisel verilerin işlenmesi hakkında aydınlatma"));
        }

        foreach (var bolum in bolumler)
        {
            long bid = bolum.Id;
            string rol = bolum.Metin("rol");
            // A missing site row becomes an empty Kayit so the Bos/Metin calls below still work;
            // the IBAN line is then skipped.
            var site = app.Db.Satir("SELECT * FROM `site` WHERE `id` = ?", bolum.Tam("site_id")) ?? new Kayit();
            // For the "kullanici" role the ledger and receipts are narrowed to this person; for
            // any other role taraf is null and the whole unit is used.
            long? taraf = rol == "kullanici" ? kisiId : null;
            var ekstre = Sd.Ekstre(app, bid, taraf);
            var ozet = ekstre.Ozet;

            // ---------- Ödeme bilgileri + özet ------------------------------
            var odeme = Ui.Dikey(6, SdArayuz.KodSatiri("Ödeme kodu (açıklamaya yazın):", bolum.Metin("odeme_kodu"), kopyala: true));
            // The IBAN line appears only when the site has tahsilat_iban; it is displayed through
            // Sd.IbanGrupla while the ungrouped value is passed as the last argument.
            if (!site.Bos("tahsilat_iban")) odeme.Children.Add(SdArayuz.KodSatiri("IBAN:", Sd.IbanGrupla(site.Metin("tahsilat_iban")), true, (site.Metin("banka_adi") + " " + site.Metin("hesap_sahibi")).Trim(), site.Metin("tahsilat_iban")));
            // A negative net is shown as 0 to pay, and the tile turns red with the overdue amount
            // whenever VadesiGecen is positive.
            var izgara = Ui.Izgara(new[]
            {
                Ui.Istatistik("Ödenecek", Tr.ParaBicim(Math.Max(0, ozet.Net), "₺"), "cuzdan",
                    ozet.VadesiGecen > 0 ? "kirmizi" : "yesil", ozet.VadesiGecen > 0 ? "Vadesi geçen " + Tr.ParaBicim(ozet.VadesiGecen, "₺") : "Gecikmiş borç yok"),
                Ui.Istatistik("Gecikme tazminatı", Tr.ParaBicim(ozet.Tazminat, "₺"), "yuzde", "turuncu",
                    "KMK m.20 · aylık %" + Tr.SayiKisa(Sd.SiteKural(app, bolum.Tam("site_id")).Oran, 4)),
                Ui.Istatistik("Avans", Tr.ParaBicim(ozet.Avans, "₺"), "para", "mavi", "Sonraki borçlara mahsup edilir")}, 3, 12, 180);

            // The table takes the last ten entries of ekstre.Satirlar in reverse order; zero debit
            // or credit cells are left blank.
            var icerik2 = Ui.Dikey(12, izgara, odeme, Ui.UstBaslik("Son hareketler"),
                Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Tarih", false, "Auto", 0, false), new TabloSutunu("Açıklama", false, "2.6*", 0, false), "Borç:sag", "Ödeme:sag", "Bakiye:sag" },
                    ekstre.Satirlar.AsEnumerable().Reverse().Take(10).Select(s => new object?[] { Tr.TarihBicim(s.Tarih), s.Aciklama, s.Borc != 0 ? Tr.ParaBicim(s.Borc, "₺") : null, s.Alacak != 0 ? Tr.ParaBicim(s.Alacak, "₺") : null, Tr.ParaBicim(s.Bakiye, "₺") }),
                    bos: "Hareket yok."));

            // ---------- Makbuzlar -------------------------------------------
            string sorgu = "SELECT * FROM `tahsilat` WHERE `bagimsiz_bolum_id` = ? AND `iptal` = 0"
                + (taraf != null ? " AND `kisi_id` = ?" : "") + " ORDER BY `tarih` DESC LIMIT 6";
            // The argument count must match the placeholders: the kisi_id clause and the extra
            // argument both depend on taraf. An owner gives one placeholder and one argument; a
            // "kullanici" gives two. At most six non-cancelled receipts are listed.
            var makbuzlar = taraf != null ? app.Db.Satirlar(sorgu, bid, kisiId) : app.Db.Satirlar(sorgu, bid);
            if (makbuzlar.Count > 0)
            {
                icerik2.Children.Add(Ui.UstBaslik("Makbuzlar"));
                var y = Ui.Dikey(2);
                foreach (var t in makbuzlar)
                {
                    // Each receipt id is copied into a local so every link's closure prints its
                    // own receipt.
                    long tid = t.Id;
                    y.Children.Add(SdArayuz.FiltreCubugu(Ui.Baglanti(t.Metin("makbuz_no"), () => MakbuzYazdir(app, tid, bolumIdler, bolumler, kisiId)),
                        Ui.Yazi(Tr.TarihBicim(t["tarih"]) + " · " + Tr.ParaBicim(t["tutar"], "₺"), false, 12.5)));
                }
                icerik2.Children.Add(y);
            }

            // ---------- Onaylanmış bütçe — borcunuzun kaynağı ----------------
            var proje = Sd.GecerliProje(app, bolum.Tam("site_id"));
            // The budget box appears only when a current project exists, is not a draft, and its
            // share map has an entry for this unit.
            if (proje != null && proje.Metin("durum") != "taslak" && Sd.ProjePaylari(app, proje).TryGetValue(bid, out var pay))
            {
                var dokum = pay.Dokum.Select(kv => new object?[] { kv.Key, Tr.ParaBicim(kv.Value, "₺") }).ToList();
                // Expander metin rengini temadan dinamik alır; kart zemini değiştiğinde de okunur kalır.
                var kutu = new Expander { Header = "İşletme projesi " + proje.Metin("proje_no") + " · " + app.Goster("isletme_projesi", "durum", proje["durum"]) + " · aylık payınız " + Tr.ParaBicim(pay.Kullanici + pay.Malik, "₺"),
                    Content = Ui.Dikey(8, Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Gider kalemi", false, "2*", 0, false), "Aylık payınız:sag" }, dokum, bos: "Kalem yok."),
                        Ui.Ipucu("Yıllık bütçe " + Tr.ParaBicim(proje["yillik_toplam"], "₺") + " · " + Tr.TarihBicim(proje["baslangic"]) + " – " + Tr.TarihBicim(proje["bitis"]))), Margin = new Thickness(0, 4, 0, 0) };
                kutu.SetResourceReference(Control.ForegroundProperty, "TextBrush");
                icerik2.Children.Add(kutu);
            }
            // The card title shows "malik" and "kullanici" by name; any other role value is shown
            // as both owner and user.
            icerik.Children.Add(Ui.Kart(icerik2, bolum.Metin("ad") + " · " + (rol == "malik" ? "Kat maliki" : rol == "kullanici" ? "Kullanıcı" : "Kat maliki ve kullanıcı"),
                Ui.Buton("Ekstre (yazdır)", "hayalet", "yazdir", () => EkstreYazdir(app, bid, bolumIdler, bolumler, kisi))));
        }
        // With no units, siteler below is empty, so announcements show the empty notice, decisions
        // are skipped and the request form is not offered.
        if (bolumler.Count == 0) icerik.Children.Add(Ui.Kart(Ui.Bos("Kişi kartınıza bağlı bağımsız bölüm bulunamadı.", "anahtar")));

        // ---------- Duyurular -------------------------------------------------
        var siteler = bolumler.Select(x => x.Tam("site_id")).Distinct().ToList();
        var duyuruBlok = new List<UIElement>();
        if (siteler.Count > 0)
        {
            string bugun = Tr.Bugun();
            // One "?" is generated per site id, followed by today's date twice for yayin_tarihi
            // and bitis_tarihi. Two sites give "?,?" and four arguments. Pinned announcements come
            // first, and at most 30 are fetched before filtering.
            var duyurular = app.Db.Satirlar("SELECT * FROM `duyuru` WHERE `site_id` IN (" + string.Join(",", siteler.Select(_ => "?")) + ") AND `yayin_tarihi` <= ? "
                + "AND (`bitis_tarihi` IS NULL OR `bitis_tarihi` >= ?) ORDER BY `sabitle` DESC, `yayin_tarihi` DESC LIMIT 30", siteler.Cast<object?>().Concat(new object?[] { bugun, bugun }).ToArray());
            foreach (var d in duyurular)
            {
                // kanal is a comma-separated list; only items containing the exact entry "portal"
                // pass.
                if (!d.Metin("kanal").Split(',').Contains("portal")) continue;
                // Yalnız sakinin bölümlerinden birine uygun duyurular gösterilir.
                if (!bolumler.Any(x => x.Tam("site_id") == d.Tam("site_id") && Sd.DuyuruUygun(app, d, x, x.Metin("rol")))) continue;
                // Pinned announcements get a 3-unit left border and the accent brush so they stand
                // out from the rest.
                var kutu = new Border { BorderThickness = new Thickness(d.Bool("sabitle") ? 3 : 1, 1, 1, 1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10, 12, 10) };
                kutu.SetResourceReference(Border.BorderBrushProperty, d.Bool("sabitle") ? "AccentBrush" : "LineBrush");
                var it = Ui.Dikey(4, SdArayuz.FiltreCubugu(Ui.Yazi(d.Metin("baslik"), false, 13, true), Ui.Yazi(Tr.TarihBicim(d["yayin_tarihi"]), true, 11.5)), Ui.Yazi(d.Metin("metin"), false, 13, false, true));
                // The attachment link opens a file only when app.DosyaYolu returns a path for the
                // stored value.
                if (!d.Bos("ek")) { string ek = d.Metin("ek"); it.Children.Add(Ui.Baglanti(System.IO.Path.GetFileName(ek), () => { string? yol = app.DosyaYolu(ek); if (yol != null) Ileti.KabuklaAc(yol); })); }
                kutu.Child = it;
                duyuruBlok.Add(kutu);
            }
        }
        // At most eight are shown. Since filtering happens after the 30-row limit, fewer than
        // eight can appear even when more would match.
        icerik.Children.Add(Ui.Kart(duyuruBlok.Count > 0 ? Ui.Dikey(10, duyuruBlok.Take(8).ToArray()) : Ui.Bos("Güncel duyuru yok.", "mesaj"), "Duyurular"));

        // ---------- Son kurul kararları (yalnız sonuç + özet) -----------------
        if (siteler.Count > 0)
        {
            // Only assemblies with durum 'yapildi' are read, the two most recent across the
            // person's sites.
            var sonKurullar = app.Db.Satirlar("SELECT * FROM `genel_kurul` WHERE `site_id` IN (" + string.Join(",", siteler.Select(_ => "?")) + ") AND `durum` = 'yapildi' ORDER BY `toplanti_tarihi` DESC LIMIT 2", siteler.Cast<object?>().ToArray());
            if (sonKurullar.Count > 0)
            {
                var kutu = Ui.Dikey(12);
                foreach (var gk in sonKurullar)
                {
                    var bas = Ui.Dikey(4, Ui.Yazi(Tr.TarihBicim(Sd.Gun10(gk.Metin("toplanti_tarihi"))) + " " + app.Goster("genel_kurul", "tur", gk["tur"]) + " kat malikleri kurulu · katılım " + gk.Tam("katilan_bolum").ToString(Inv) + " / " + gk.Tam("toplam_bolum").ToString(Inv), false, 13, true, true));
                    // Decisions are numbered 1, 2, 3… in gundem_no order, regardless of gaps in
                    // gundem_no.
                    int no = 1;
                    foreach (var k in app.Db.Satirlar("SELECT * FROM `kurul_karar` WHERE `genel_kurul_id` = ? ORDER BY `gundem_no`", gk.Id))
                    {
                        var satir = SdArayuz.FiltreCubugu(Ui.Yazi(no++.ToString(Inv) + ". " + k.Metin("konu"), false, 13, false, true), SdArayuz.SecimRozeti(app, "kurul_karar", "sonuc", k["sonuc"]));
                        bas.Children.Add(satir);
                        if (Sd.Dolu(k.Metin("karar_metni"))) bas.Children.Add(Ui.Yazi(Tr.Kisalt(k.Metin("karar_metni"), 200), true, 11.5, false, true));
                    }
                    kutu.Children.Add(bas);
                }
                if (kutu.Children.Count > 0) icerik.Children.Add(Ui.Kart(kutu, "Kurul kararları"));
            }
        }

        // ---------- Taleplerim ------------------------------------------------
        var talepler = app.Db.Satirlar("SELECT * FROM `talep` WHERE `kisi_id` = ? ORDER BY `acilis` DESC LIMIT 10", kisiId);
        var tablo = Ui.Tablo(new TabloSutunu[] { new TabloSutunu("No", false, "Auto", 0, false), new TabloSutunu("Tarih", false, "Auto", 0, false), new TabloSutunu("Konu", false, "Auto", 0, false), new TabloSutunu("Açıklama", false, "2*", 0, false), new TabloSutunu("Durum", false, "1.2*", 0, false) },
            talepler.Select(t => new object?[] { t.Metin("talep_no"), Tr.TarihSaatBicim(t["acilis"]), SdArayuz.SecimRozeti(app, "talep", "kategori", t["kategori"]), Tr.Kisalt(t.Metin("aciklama"), 60),
                t.Metin("durum") == "tamamlandi" && Sd.Dolu(t.Metin("cozum_notu")) ? (UIElement)Ui.Dikey(2, SdArayuz.SecimRozeti(app, "talep", "durum", t["durum"]), Ui.Yazi(Tr.Kisalt(t.Metin("cozum_notu"), 80), true, 11.5, false, true)) : SdArayuz.SecimRozeti(app, "talep", "durum", t["durum"])
            }), bos: "Açtığınız talep yok.");
        var form = Ui.Dikey(14, tablo);
        // The form needs at least one unit because bolumIdler[0] is the default selection.
        if (bolumler.Count > 0)
        {
            var bolumSec = Ui.Secim("Bölüm", bolumler.Select(x => new SecimOgesi(x.Id.ToString(Inv), x.Metin("ad"))), bolumIdler[0].ToString(Inv));
            var kategoriSec = Ui.Secim("Konu", (app.Varlik("talep").Alan("kategori")?.Secenekler ?? new Dictionary<string, string>()).Select(kv => new SecimOgesi(kv.Key, kv.Value)), "diger");
            var konumSec = Ui.Secim("Yer", new[] { new SecimOgesi("ortak_alan", "Ortak alan"), new SecimOgesi("daire_ici", "Bölüm içi") }, "ortak_alan");
            var aciliyetSec = Ui.Secim("Öncelik", new[] { new SecimOgesi("normal", "Normal"), new SecimOgesi("acil", "Acil (su baskını, asansörde kalma…)") }, "normal");
            var konuKutu = Ui.UzunMetin("Açıklama", null, "Sorunu ve yerini kısaca yazın", true);
            void Gonder()
            {
                long bid = SdArayuz.SeciliId(bolumSec);
                // The selected id is checked against bolumIdler before loading, so an id outside
                // this person's units yields null and the error message.
                Kayit? bolum = bolumIdler.Contains(bid) ? app.Db.Satir("SELECT * FROM `bagimsiz_bolum` WHERE `id` = ?", bid) : null;
                string konu = konuKutu.Deger.Trim();
                // Description length is counted with Tr.KarakterSayisi after trimming; fewer than
                // 5 characters is rejected.
                if (bolum == null || Tr.KarakterSayisi(konu) < 5) { app.Bildir("hata", "Bölüm seçin ve sorunu birkaç kelimeyle açıklayın."); return; }
                long tid = 0;
                bool gitti = SdArayuz.Dene(app, () =>
                {
                    // kategori falls back to "diger"; konum and oncelik are forced to one of two
                    // values each, and the description is cut to 2000 characters.
                    tid = app.Kaydet("talep", new Dictionary<string, object?>
                    {
                        ["site_id"] = bolum.Tam("site_id"), ["bagimsiz_bolum_id"] = bid, ["kisi_id"] = kisiId, ["kaynak"] = "sakin_portali",
                        ["kategori"] = Sd.Ya(kategoriSec.SeciliDeger, "diger"), ["konum"] = konumSec.SeciliDeger == "daire_ici" ? "daire_ici" : "ortak_alan",
                        ["oncelik"] = aciliyetSec.SeciliDeger == "acil" ? "acil" : "normal", ["aciklama"] = Tr.Kisalt(konu, 2000), ["durum"] = "yeni"
                    });
                }, null, 3);
                // On failure nothing else happens; on success the user is notified,
                // KayitIslemleri.Duyur is called with the new id, and the page refreshes.
                if (!gitti) return;
                app.Bildir("basari", "Talebiniz alındı: " + app.GorunumAdi("talep", tid) + ". Durumunu bu sayfadan izleyebilirsiniz.");
                KayitIslemleri.Duyur("talep", tid);
                yenile();
            }
            form.Children.Add(Ui.Form(
                (bolumSec, AlanGenisligi.Yarim), (kategoriSec, AlanGenisligi.Yarim),
                (konumSec, AlanGenisligi.Uc), (aciliyetSec, AlanGenisligi.Uc), (konuKutu, AlanGenisligi.Tam)));
            form.Children.Add(SdArayuz.Dugmeler(Ui.Buton("Talep gönder", "ana", "gonder", Gonder)));
        }
        icerik.Children.Add(Ui.Kart(form, "Arıza ve taleplerim"));
        return new SayfaIcerigi(icerik, "Sakin portalı — " + kisi.Metin("ad_soyad"));
    }

    /// <summary>
    /// Staff landing view: a searchable list of up to 500 people who are owner or occupant of some
    /// unit, plus portal-access and acknowledgement counts.
    /// </summary>
    static UIElement Onizleme(Uygulama app, SayfaBaglami b)
    {
        var kayitlar = app.Db.Satirlar("SELECT DISTINCT k.`id`, k.`ad_soyad` FROM `kisi` k JOIN `bagimsiz_bolum` b ON b.`malik_id` = k.`id` OR b.`oturan_id` = k.`id` ORDER BY k.`ad_soyad` LIMIT 500");
        var kisiler = kayitlar.Select(r => new SecimOgesi(r.Id.ToString(Inv), r.Metin("ad_soyad"))).ToList();
        long hesapli = app.Db.DegerTam("SELECT COUNT(*) FROM `kisi` WHERE `portal_erisimi` = 1");
        long kvkkli = app.Db.DegerTam("SELECT COUNT(*) FROM `kisi` WHERE `kvkk_aydinlatma` = 1");
        // The total is floored at 1 so the percentage never divides by zero: 0 people give 0/1 =
        // %0, while 30 of 120 give %25.
        long toplam = Math.Max(1, app.Db.DegerTam("SELECT COUNT(*) FROM `kisi`"));
        var secim = Ui.AramaliSecim(null, kisiler, null, "Sakin seçin…", false);
        secim.Width = 360;
        // Picking a person rewrites the parameters to only "kisi" and reloads, and Ciz then reads
        // it through b.AlTam("kisi"); an id of 0 is ignored.
        secim.Degisti += (_, _) =>
        {
            long id = Cevir.Tam(secim.SeciliDeger);
            if (id == 0) return;
            b.Parametreler.Clear();
            b.Parametreler["kisi"] = id.ToString(Inv);
            b.Yenile();
        };
        return Ui.Dikey(16,
            Ui.Izgara(new[]{
                Ui.Istatistik("Portal erişimi olan kişi", hesapli.ToString(Inv), "kullanicilar", "mavi"),
                Ui.Istatistik("KVKK onayı", "%" + Tr.SayiKisa(kvkkli * 100m / toplam, 0), "kalkan", "yesil", kvkkli.ToString(Inv) + " / " + toplam.ToString(Inv) + " kişi")}, 2, 16, 0),
            Ui.Kart(Ui.Dikey(12,
                SdArayuz.FiltreCubugu(secim),
                Ui.Yazi("Sakinler \"Sakin (malik / kiracı)\" rolüyle açılan kullanıcı hesabıyla girer; hesap kişi kartındaki \"Portal kullanıcı hesabı\" alanından bağlanır. Buradan bir sakinin gördüğü ekranı önizleyebilirsiniz.", true, 13, false, true)), "Sakin ekranı önizleme"));
    }

    /// <summary>
    /// The receipt is re-read at click time and must belong to one of the person's units, carry
    /// this person's kisi_id when the unit role is "kullanici", and not be cancelled. Every failure
    /// gives the same "not found" message.
    /// </summary>
    static void MakbuzYazdir(Uygulama app, long tahsilatId, List<long> bolumIdler, List<Kayit> bolumler, long kisiId)
    {
        var t = app.Bul("tahsilat", tahsilatId);
        string? rol = t == null ? null : bolumler.FirstOrDefault(x => x.Id == t.Tam("bagimsiz_bolum_id"))?.Metin("rol");
        if (t == null || !bolumIdler.Contains(t.Tam("bagimsiz_bolum_id")) || (rol == "kullanici" && t.Tam("kisi_id") != kisiId) || t.Bool("iptal")) { app.Bildir("hata", "Makbuz bulunamadı."); return; }
        DisaAktar.Pdf(app, SdBelgeler.PortalMakbuzu(app, t), "Tahsilat makbuzu - " + t.Metin("makbuz_no"));
    }

    static void EkstreYazdir(Uygulama app, long bolumId, List<long> bolumIdler, List<Kayit> bolumler, Kayit kisi)
    {
        // Because bolumIdler was built from bolumler, passing this check guarantees that First
        // below finds the unit.
        if (!bolumIdler.Contains(bolumId)) { app.Bildir("hata", "Ekstre bulunamadı."); return; }
        var bolum = bolumler.First(x => x.Id == bolumId);
        // The ledger is rebuilt at print time with the same role rule as the on-screen card,
        // narrowing to the person only for "kullanici".
        var ekstre = Sd.Ekstre(app, bolumId, bolum.Metin("rol") == "kullanici" ? kisi.Id : null);
        DisaAktar.Pdf(app, SdBelgeler.PortalEkstresi(app, bolum, kisi, ekstre), "Hesap ekstresi - " + bolum.Metin("ad") + " - " + Tr.Bugun());
    }
}
