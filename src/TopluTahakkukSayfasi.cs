/*
 * Builds a WPF page that previews and saves a bulk charge for one site, taken from an operating
 * project, a shareable expense or an amount typed in by hand. Ciz reads the page context
 * parameters once, checks them against fixed lists and falls back to defaults where they fail. It
 * then either computes preview rows or stops at the first blocking error, which it shows as a
 * single card. Each form control writes its value back into the context parameters and reloads the
 * page, so every change runs Ciz again from the start. The preview amount boxes can be edited, and
 * their values reach the rows only when Olustur runs from a save button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Arayuz;
using CY.Veri;

namespace SiteDefter
{
    /// <summary>
    /// Toplu aidat tahakkuku: işletme projesi (aylık avans) ya da paylaştırılacak giderden (dönemlik) otomatik tahakkuk.
    /// </summary>
    public static class TopluTahakkukSayfasi
    {
        /// <summary>
        /// Used for ids, period keys and dates written into parameters or selectors, so these
        /// strings do not depend on the user's culture.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// The only accepted source keys, in the order the source selector lists them; any other
        /// kaynak value is replaced with "isletme_projesi" further down.
        /// </summary>
        private static readonly OrderedDictionary<string, string> Kaynaklar =
            new(StringComparer.Ordinal)
            {
                ["isletme_projesi"] = "İşletme projesi (aylık aidat)",
                ["gider"] = "Paylaştırılacak gider",
                ["elle"] = "Elle tutar",
            };

        /// <summary>
        /// Local functions declared after the return capture this render's locals, so the event
        /// handlers act on the state computed in this call.
        /// </summary>
        public static object Ciz(Uygulama app, SayfaBaglami b)
        {
            // With no selectable site the page returns early with a prompt to add one, before any
            // parameter is read.
            OrderedDictionary<long, string> siteler = Sd.SiteSecenekleri(app, true);
            if (siteler.Count == 0)
            {
                return Ui.Kart(Ui.Bos("Önce bir site / apartman ve bağımsız bölümlerini tanımlayın.",
                    "bina", Ui.Buton("Site ekle", "ana", "ekle", () => b.YeniKayit("site"))));
            }

            string v = b.Al("v") ?? "";
            long idParam = b.AlTam("id");                 // gider aksiyonu ?id=<gider> gönderir; v=gider ile eşleşebilir
            long siteParam = b.AlTam("site");
            string kaynakParam = b.Al("kaynak") ?? "";
            long projeParam = b.AlTam("proje");
            long giderParam = b.AlTam("gider");
            // A missing or unparseable amount becomes 0, which later stops a hand-entered source
            // with the "enter the amount" error.
            decimal tutarParam = Tr.SayiCoz(b.Al("tutar")) ?? 0m;
            string dagitimParam = b.Al("dagitim") ?? "";
            string borcluParam = b.Al("borclu") ?? "";
            string turParam = b.Al("tur") ?? "";
            // Defaults to the current year-month, so a page opened without parameters charges the
            // current period.
            string donemParam = Sd.DonemCoz(b.Al("donem") ?? Saat.Simdi.ToString("yyyy-MM", Inv));
            string vadeParam = Alan.TarihCoz(b.Al("vade") ?? "") ?? "";
            string aciklamaParam = (b.Al("aciklama") ?? "").Trim();

            // ?v=gider&id=<gider> → o giderin paylaştırılması
            if (v == "gider" && idParam != 0) { kaynakParam = "gider"; giderParam = idParam; }
            // ?v=isletme_projesi&id=<proje> → o projeden aidat tahakkuku
            if (v == "isletme_projesi" && idParam != 0) { kaynakParam = "isletme_projesi"; projeParam = idParam; }
            // An empty or unknown source, as on a first visit, falls back to the project-based
            // monthly charge.
            if (!Kaynaklar.ContainsKey(kaynakParam)) kaynakParam = "isletme_projesi";

            // Each record loads only for its own source, so a proje parameter is ignored while the
            // source is gider, and the reverse.
            Kayit gider = kaynakParam == "gider" && giderParam != 0 ? app.Bul("gider", giderParam) : null;
            Kayit proje = kaynakParam == "isletme_projesi" && projeParam != 0 ? app.Bul("isletme_projesi", projeParam) : null;

            // Site precedence is the expense's site, then the project's site, then the site
            // parameter, so a loaded record overrides a conflicting site parameter.
            long siteId = siteParam;
            if (gider != null) siteId = gider.Tam("site_id");
            else if (proje != null) siteId = proje.Tam("site_id");
            // A site id of 0 or one missing from the options falls back to the first option, so
            // siteId is always a key of siteler after this line.
            if (!siteler.ContainsKey(siteId)) siteId = siteler.Keys.First();

            // Cannot return null here, because siteId was just confirmed to be one of the listed
            // sites.
            Kayit site = app.Db.Satir("SELECT * FROM `site` WHERE `id` = ?", siteId)!;

            // Geçerli proje (sayfaya site_id ile gelindi ise de bulur) — aylık avans tutarı buradan gelir.
            if (kaynakParam == "isletme_projesi" && proje == null)
                proje = Sd.GecerliProje(app, siteId, donemParam + "-15");
            // Gidere girilmeden tahakkuka gelinirse bu sitenin paylaştırılabilir bir gideri seçilir.
            if (kaynakParam == "gider" && gider == null)
            {
                // Picks the newest shareable expense that has no charge yet; a result of 0 is
                // treated as "none found".
                long bekleyen = app.Db.DegerTam(
                    "SELECT `id` FROM `gider` WHERE `site_id` = ? AND `paylastir` = 1 AND `tahakkuk_id` IS NULL ORDER BY `tarih` DESC LIMIT 1", siteId);
                gider = bekleyen != 0 ? app.Bul("gider", bekleyen) : null;
            }

            // Tür/dağıtım/borçlu türetmesi (gider varsa gider kaleminden)
            if (gider != null)
            {
                // Explicit dagitim, borclu, tur and aciklama parameters take precedence, and the
                // expense's own fields act as fallbacks.
                string kalem = gider.Metin("gider_kalemi");
                dagitimParam = Sd.Ya(dagitimParam, Sd.Ya(gider.Metin("dagitim"), "arsa_payi"));
                borcluParam = Sd.Ya(borcluParam, Sd.Ya(gider.Metin("borclu_tipi"), "malik"));
                // Type is derived from the expense item alone, whoever the debtor is.
                turParam = Sd.Ya(turParam,
                    Sd.MalikKalemleri.Contains(kalem) ? "demirbas"
                    : kalem == "dogalgaz" ? "yakit" : "ek_gider");
                // The default description is the period name, then the expense description or item
                // name, then " payı", shortened to 250 characters.
                aciklamaParam = Sd.Ya(aciklamaParam, Tr.Kisalt(Sd.DonemAdi(donemParam) + " " +
                    Sd.Ya(gider.Metin("aciklama"), Sd.GiderKalemleri.TryGetValue(kalem, out string? kalemAdi) ? kalemAdi : "ek gider") + " payı", 250));
            }
            // The project source always uses type aidat, whatever tur says, and the duplicate
            // check below matches on this value.
            if (kaynakParam == "isletme_projesi") turParam = "aidat";
            // These lookups keep each value a valid key; for example, an unknown borclu on a
            // demirbas charge becomes "malik", and on any other type "kullanici".
            if (!Sd.TahakkukTuru.ContainsKey(turParam)) turParam = "ek_gider";
            if (!Sd.Dagitim.ContainsKey(dagitimParam)) dagitimParam = "arsa_payi";
            if (!Sd.BorcluTipi.ContainsKey(borcluParam)) borcluParam = turParam == "demirbas" ? "malik" : "kullanici";
            // An empty or unparseable due date is derived from the site and the period.
            if (vadeParam.Length == 0) vadeParam = Sd.Vade(site, donemParam);
            if (aciklamaParam.Length == 0)
                aciklamaParam = Sd.DonemAdi(donemParam) + " " + Tr.TrKucuk(Sd.TahakkukTuru[turParam]);

            // Bölümler ve kontrol
            List<Kayit> bolumler = Sd.Bolumler(app, siteId, true);
            // A non-null error blocks the preview and the save buttons; entries in uyarilar are
            // only notices shown above the preview.
            string? uyariHatasi = null;
            List<UIElement> uyarilar = new();
            List<Sd.TahakkukSatiri> satirlar = new();
            decimal hedefToplam = 0m;
            (decimal Toplam, bool Tamam) kontrol = Sd.ArsaKontrol(bolumler);

            // An empty section list blocks every source before any rows are computed.
            if (bolumler.Count == 0)
            {
                uyariHatasi = "Bu sitede aktif bağımsız bölüm yok.";
            }
            else if (kaynakParam == "isletme_projesi")
            {
                if (proje == null)
                {
                    uyariHatasi = "Bu site için işletme projesi bulunamadı. Önce yıllık bütçeyi (işletme projesi) girin.";
                }
                else
                {
                    // A share-ratio mismatch blocks a project charge only if at least one project
                    // item resolves to land-share distribution; otherwise the mismatch is
                    // tolerated.
                    bool arsaBagli = app.Kalemler("isletme_projesi", proje.Id)
                        .Any(k => Sd.KalemDagitim(k.Metin("gider_kalemi"), k.MetinVeyaNull("dagitim"), site) == "arsa_payi");
                    if (arsaBagli && !kontrol.Tamam)
                        uyariHatasi = $"Arsa payları toplamı paydayla tutmuyor (Σ oran = {Tr.SayiKisa(kontrol.Toplam, 6)}); arsa payıyla dağıtılan kalemler var. Bölüm kartlarını düzeltin.";
                    // A draft project gets a warning and any status other than kesinlesti gets an
                    // info note, but rows are still computed in both cases.
                    if (proje.Metin("durum") == "taslak")
                        uyarilar.Add(Ui.Uyari("İşletme projesi henüz kurulda onaylanmadı (taslak). Tahakkuk yapılabilir ama icra takibinde dayanak olmaz.", "uyari"));
                    else if (proje.Metin("durum") != "kesinlesti")
                        uyarilar.Add(Ui.Uyari($"İşletme projesi \"{app.Goster("isletme_projesi", "durum", proje["durum"])}\" durumunda; tebliğden 7 gün sonra kesinleşir (KMK m.37).", "bilgi"));

                    // The target here is the rounded sum of the computed rows, so any later
                    // difference comes only from manual edits to the boxes.
                    satirlar = Sd.SatirlarProjeden(app, proje, bolumler, donemParam);
                    hedefToplam = Sd.Yuvarla(satirlar.Sum(s => s.Tutar));
                }
            }
            else
            {
                // An expense source targets the expense's toplam (0 when no expense was found),
                // and a hand-entered source targets the typed amount.
                hedefToplam = kaynakParam == "gider" ? Sd.Yuvarla(gider?.Ondalik("toplam") ?? 0)
                            : Sd.Yuvarla(tutarParam);
                // The checks run in order and the first match wins; for example, a hand-entered
                // source with an amount of 0 reports "enter the amount" before the share ratios
                // are checked.
                if (kaynakParam == "gider" && gider == null)
                    uyariHatasi = "Dairelere paylaştırılmayı bekleyen gider yok. Gider kaydında \"Dairelere paylaştırılacak\" işaretleyin.";
                else if (gider != null && !gider.Bos("tahakkuk_id"))
                    uyariHatasi = "Bu gider zaten paylaştırılmış: " + app.GorunumAdi("tahakkuk", gider.Tam("tahakkuk_id"));
                else if (hedefToplam <= 0)
                    uyariHatasi = "Dağıtılacak tutarı girin.";
                else if (dagitimParam == "arsa_payi" && !kontrol.Tamam)
                    uyariHatasi = $"Arsa payları toplamı paydayla tutmuyor (Σ oran = {Tr.SayiKisa(kontrol.Toplam, 6)}). Arsa payına göre dağıtım yapılamaz.";
                else
                    satirlar = Sd.SatirlarDagitarak(bolumler, hedefToplam, dagitimParam, borcluParam, aciklamaParam);
            }

            // Aynı dönem + sitede aynı türde tahakkuk varsa mükerrer engeli
            if (uyariHatasi == null)
            {
                // Runs only when nothing else failed, and matches on site, period and type, so a
                // second charge of the same type in the same period is refused.
                Kayit? mevcut = Sd.MukerrerTahakkuk(app, siteId, donemParam, turParam);
                if (mevcut != null)
                    uyariHatasi = $"{Sd.DonemAdi(donemParam)} dönemi için bu sitede zaten aidat tahakkuku var: {mevcut.Metin("tahakkuk_no")} ({app.Goster("tahakkuk", "durum", mevcut["durum"])}). Mükerrer tahakkuk yapılamaz.";
            }

            // Form alanları
            SecimAlani siteSec = Ui.Secim("Site", SdArayuz.Secenekler(siteler),
                siteId.ToString(Inv));
            SecimAlani kaynakSec = Ui.Secim("Kaynak", SdArayuz.Secenekler(Kaynaklar),
                kaynakParam);
            MetinAlani donemKutu = Ui.Metin("Dönem (YYYY-AA)", donemParam);
            // Only the controls for the current source are created; the others stay null and are
            // skipped when parameters are written back.
            SecimAlani? projeSec = null, giderSec = null, turSec = null, dagitimSec = null, borcluSec = null;
            ParaAlani? tutarKutu = null;

            // Pairs each control with its width; site, source and period always come first.
            List<(UIElement Eleman, AlanGenisligi Genislik)> formEl = new()
            {
                (siteSec, AlanGenisligi.Dort),
                (kaynakSec, AlanGenisligi.Dort),
                (donemKutu, AlanGenisligi.Dort),
            };

            if (kaynakParam == "isletme_projesi")
            {
                OrderedDictionary<long, string> projeler = new();
                // Lists every project of the site, newest start date first, and the current
                // project is preselected when there is one.
                foreach (Kayit r in app.Db.Satirlar("SELECT `id`, `proje_no`, `durum`, `baslangic`, `bitis` FROM `isletme_projesi` WHERE `site_id` = ? ORDER BY `baslangic` DESC", siteId))
                    projeler[r.Id] = r.Metin("proje_no") + " · " + Tr.TarihBicim(r["baslangic"]) + " – " + Tr.TarihBicim(r["bitis"]) + " · " + app.Goster("isletme_projesi", "durum", r["durum"]);
                projeSec = Ui.Secim("İşletme projesi", SdArayuz.Secenekler(projeler), proje?.Id.ToString(Inv), "Geçerli proje");
                formEl.Add((projeSec, AlanGenisligi.Sekiz));
            }
            else
            {
                if (kaynakParam == "gider")
                {
                    OrderedDictionary<long, string> giderler = new();
                    // Lists up to 100 shareable expenses, including ones already charged, which
                    // are marked; choosing one of those gives the "already shared" error.
                    foreach (Kayit r in app.Db.Satirlar("SELECT `id`, `gider_no`, `tedarikci`, `toplam`, `tahakkuk_id` FROM `gider` WHERE `site_id` = ? AND `paylastir` = 1 ORDER BY `tarih` DESC LIMIT 100", siteId))
                        giderler[r.Id] = r.Metin("gider_no") + " · " + r.Metin("tedarikci") + " · " + Tr.ParaBicim(r["toplam"]) + (!r.Bos("tahakkuk_id") ? " (paylaştırıldı)" : "");
                    giderSec = Ui.Secim("Gider", SdArayuz.Secenekler(giderler), gider?.Id.ToString(Inv), "Gider seçin…");
                    formEl.Add((giderSec, AlanGenisligi.Sekiz));
                }
                else
                {
                    tutarKutu = Ui.Para("Dağıtılacak tutar", tutarParam == 0 ? null : tutarParam);
                    // The hand-entered source cannot pick aidat, because that type is reserved for
                    // the project source.
                    turSec = Ui.Secim("Tür", SdArayuz.Secenekler(Sd.TahakkukTuru.Where(kv => kv.Key != "aidat")), turParam);
                    formEl.Add((tutarKutu, AlanGenisligi.Dort));
                    formEl.Add((turSec, AlanGenisligi.Dort));
                }
                dagitimSec = Ui.Secim("Dağıtım anahtarı", SdArayuz.Secenekler(Sd.Dagitim), dagitimParam);
                borcluSec = Ui.Secim("Borçlu", SdArayuz.Secenekler(Sd.BorcluTipi), borcluParam);
                formEl.Add((dagitimSec, AlanGenisligi.Dort));
                formEl.Add((borcluSec, AlanGenisligi.Dort));
            }

            TarihAlani vadeKutu = Ui.Tarih("Son ödeme (vade)", Cevir.Tarih(vadeParam));
            MetinAlani aciklamaKutu = Ui.Metin("Açıklama", aciklamaParam);
            formEl.Add((vadeKutu, AlanGenisligi.Dort));
            formEl.Add((aciklamaKutu, AlanGenisligi.Sekiz));

            // A site or source change reloads only when the value differs from the rendered one,
            // and it drops the dependent fields, which belong to the old choice.
            siteSec.Degisti += (_, _) =>
            {
                if (SdArayuz.SeciliId(siteSec) != siteId) GuncelleParametreler(siteVeyaKaynakDegisti: true);
            };
            kaynakSec.Degisti += (_, _) =>
            {
                if (kaynakSec.SeciliDeger != kaynakParam) GuncelleParametreler(siteVeyaKaynakDegisti: true);
            };
            // Formu göndermek için Enter tuşu sayfayı yeniler
            donemKutu.Kutu.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; GuncelleParametreler(siteVeyaKaynakDegisti: false); } };
            // The description and amount boxes reload on Enter in the same way, keeping every
            // field.
            aciklamaKutu.Kutu.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; GuncelleParametreler(siteVeyaKaynakDegisti: false); } };
            if (tutarKutu != null)
                tutarKutu.Kutu.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; GuncelleParametreler(siteVeyaKaynakDegisti: false); } };

            // The preview button reloads with every current field value kept.
            UIElement form = Ui.Kart(Ui.Dikey(12,
                Ui.Form(formEl.ToArray()),
                SdArayuz.Dugmeler(Ui.Buton("Önizle", "ikincil", "hesap", () => GuncelleParametreler(siteVeyaKaynakDegisti: false)))));

            Yigin sayfa = Ui.Dikey(16, form);
            // Notices are added before the error check, so they appear even when an error stops
            // the page.
            foreach (UIElement u in uyarilar) sayfa.Children.Add(u);

            bool onayYetkili = Sd.OnayYetkili(app);
            if (uyariHatasi != null)
            {
                sayfa.Children.Add(Ui.Kart(Ui.Uyari(uyariHatasi, "hata")));
                return sayfa;
            }
            // Guards against a computation that returns no rows without setting an error.
            if (satirlar.Count == 0)
            {
                sayfa.Children.Add(Ui.Kart(Ui.Bos("Dağıtılacak satır oluşmadı.", "hesap")));
                return sayfa;
            }

            // Düzenlenebilir tutar kutuları
            List<TextBox> kutular = new();
            // Starts as the computed rows' sum and is then refreshed by ToplamGuncelle whenever a
            // box changes.
            TextBlock toplamYazi = SdArayuz.Kalin(Tr.ParaBicim(satirlar.Sum(s => s.Tutar)));
            void ToplamGuncelle()
            {
                decimal t = kutular.Sum(k => Tr.SayiCoz(k.Text) ?? 0);
                // An unparseable box counts as 0; a difference is shown only when a target exists
                // and the gap is at least 0.0005, for example target 1000 and boxes summing to
                // 999.50 show a difference of -0.50.
                toplamYazi.Text = Tr.ParaBicim(t) + (hedefToplam > 0 && Math.Abs(t - hedefToplam) >= 0.0005m
                    ? $" (fark {Tr.ParaBicim(t - hedefToplam)})" : "");
            }

            // Boxes are added to kutular in the same order as satirlar, and Olustur depends on
            // that order by index.
            List<object[]> satirlarTablo = satirlar.Select(s =>
            {
                TextBox kutu = SdArayuz.SayiKutusu(Sd.TutarDuz(s.Tutar));
                kutu.TextChanged += (_, _) => ToplamGuncelle();
                kutular.Add(kutu);
                UIElement tutarHucre = s.Dokum.Length > 0
                    ? Ui.Dikey(2, kutu, Ui.Yazi(Tr.Kisalt(s.Dokum, 60), true, 11)) : kutu;
                // The shortened breakdown sits under the box, and the full breakdown appears as a
                // tooltip.
                if (s.Dokum.Length > 0 && tutarHucre is FrameworkElement f) f.ToolTip = s.Dokum;
                return new object[]
                {
                    s.Bolum.Metin("ad"),
                    SdArayuz.IkiSatir(Sd.KisiAdi(app, s.KisiId),
                        Sd.BorcluTipi.TryGetValue(s.BorcluTipi, out string? tipAdi) ? tipAdi : s.BorcluTipi),
                    "%" + Tr.SayiKisa(s.PayOrani, 3),
                    s.Muaf > 0 ? Tr.ParaBicim(s.Muaf) : null!,
                    s.Fark != 0 ? Ui.Rozet((s.Fark > 0 ? "+" : "") + Sd.Tutar(s.Fark), "sari", true) : null!,
                    tutarHucre,
                };
            }).ToList();
            decimal muafToplam = satirlar.Sum(s => s.Muaf);
            sayfa.Children.Add(
                Ui.Izgara(new UIElement[]
                {
                    Ui.Istatistik("Satır", satirlar.Count.ToString(Inv), "anahtar", "mavi", bolumler.Count.ToString(Inv) + " aktif bölüm"),
                    Ui.Istatistik("Dağıtılan", Tr.ParaBicim(satirlar.Sum(s => s.Tutar)), "hesap", "yesil",
                        kaynakParam == "isletme_projesi" ? "Aylık avans toplamı" : "Hedef: " + Tr.ParaBicim(hedefToplam)),
                    Ui.Istatistik("Muafiyet", Tr.ParaBicim(muafToplam), "yuzde", "turuncu", "Diğer bölümlere dağıtılmaz"),
                    Ui.Istatistik("Vade", Tr.TarihBicim(vadeParam), "takvim", "mor", Sd.DonemAdi(donemParam)),
                }, 4));
            // Anyone can save a draft; the approve-and-charge button appears only for users who
            // pass the approval check.
            Yigin islemler = Ui.Yatay(8, Ui.Buton("Taslak olarak kaydet", "ikincil", "kaydet", () => Olustur(false)));
            if (onayYetkili) islemler.Children.Add(Ui.Buton("Onayla ve borçlandır", "ana", "onay", () => Olustur(true)));
            TabloSutunu[] sutunlar =
            {
                new("Bölüm", false, "1.5*"),
                new("Borçlu", false, "1.6*"),
                new("Pay", true),
                new("Muafiyet", true),
                new("Kuruş farkı", true),
                new("Tutar", true, "1.4*"),
            };
            // The footer row shows the exemption total and the live total text, which includes any
            // difference.
            sayfa.Children.Add(Ui.Kart(Ui.Tablo(sutunlar, satirlarTablo,
                new object[] { "Toplam", null!, null!, SdArayuz.Kalin(Tr.ParaBicim(muafToplam)), null!, toplamYazi }),
                "Önizleme — " + Sd.TahakkukTuru[turParam] + " · " + Sd.DonemAdi(donemParam), islemler));
            // The note text changes with the source and with the user's approval right.
            sayfa.Children.Add(SdArayuz.Not(
                "Hesap: her pay 2 haneye yuvarlanır, kuruş farkı en büyük paya eklenir (Σ pay = tutar). Muafiyet kurul kararıyla bölüm kartında tanımlanır ve diğer bölümlere yüklenmez. "
                + (kaynakParam == "isletme_projesi"
                    ? "Kapıcı, kaloriferci, bahçıvan ve bekçi giderleri eşit, diğer kalemler arsa payıyla dağıtılır (KMK m.20; site kartındaki eşit kalemler ve proje kalemindeki seçim esas alınır). Demirbaş ve onarım kalemleri malike yazılır."
                    : "")
                + (onayYetkili ? "" : " Muhasebe rolü tahakkuku taslak kaydeder; borçlandırma onayı site yöneticisindedir.")));
            return sayfa;

            // Copies each parseable box value back into its row, rounded; a box that fails to
            // parse keeps the computed amount.
            void Olustur(bool onayla)
            {
                for (int i = 0; i < satirlar.Count; i++)
                    if (Tr.SayiCoz(kutular[i].Text) is decimal t) satirlar[i].Tutar = Sd.Yuvarla(t);
                // Checked again so approval cannot happen without the right, whatever the caller
                // passes.
                onayla = onayla && onayYetkili;
                // For a project source, dagitim is stored as "proje" and borclu_tipi as "karisik",
                // and gider_id is set only for the expense source.
                Kayit baslik = new()
                {
                    ["site_id"] = siteId,
                    ["donem"] = donemParam,
                    ["tur"] = turParam,
                    ["aciklama"] = aciklamaParam,
                    ["vade_tarihi"] = vadeParam,
                    ["dagitim"] = kaynakParam == "isletme_projesi" ? "proje" : dagitimParam,
                    ["borclu_tipi"] = kaynakParam == "isletme_projesi" ? "karisik" : borcluParam,
                    ["kaynak"] = kaynakParam,
                    ["isletme_projesi_id"] = proje?.Id,
                    ["gider_id"] = kaynakParam == "gider" ? gider?.Id : null,
                };

                long id = 0;
                // When saving fails, the method returns early with no notice, broadcast or
                // navigation.
                if (!SdArayuz.Dene(app, () => id = Sd.TahakkukOlustur(app, baslik, satirlar, onayla), "Tahakkuk kaydedilemedi: "))
                    return;

                Kayit? tah = app.Bul("tahakkuk", id);
                decimal toplam = tah?.Ondalik("toplam_tutar") ?? 0m;
                // The saved total is compared with the target, and the difference is reported only
                // for non-project sources when it is at least 0.01.
                decimal fark = Sd.Yuvarla(toplam - hedefToplam);
                app.Bildir("basari", (onayla
                    ? "Tahakkuk onaylandı; " + satirlar.Count.ToString(Inv) + " borç kaydı oluştu ve varsa avanslar mahsup edildi."
                    : "Taslak tahakkuk kaydedildi; site yöneticisi onayıyla borçlandırılır.")
                    + " Toplam " + Tr.ParaBicim(toplam) + (kaynakParam != "isletme_projesi" && Math.Abs(fark) >= 0.01m
                        ? " (elle düzeltme farkı " + Tr.ParaBicim(fark) + ")" : "") + ".");
                // Broadcasts the new charge, the debts after an approval and the linked expense,
                // then opens the new charge.
                KayitIslemleri.Duyur("tahakkuk", id);
                if (onayla) KayitIslemleri.Duyur("borc", 0);
                if (kaynakParam == "gider" && gider != null) KayitIslemleri.Duyur("gider", gider.Id);
                Gezgin.Ac("tahakkuk", id);
            }

            // Clears every parameter first, so v and id are gone after the reload and no longer
            // redirect the source.
            void GuncelleParametreler(bool siteVeyaKaynakDegisti)
            {
                Dictionary<string, string?> p = b.Parametreler;
                p.Clear();
                // Site, source and period are always kept; the other fields are kept only when
                // site and source are unchanged.
                p["site"] = siteSec.SeciliDeger;
                p["kaynak"] = kaynakSec.SeciliDeger;
                p["donem"] = donemKutu.Deger;
                if (!siteVeyaKaynakDegisti)
                {
                    if (projeSec != null) p["proje"] = projeSec.SeciliDeger;
                    if (giderSec != null) p["gider"] = giderSec.SeciliDeger;
                    // An empty amount box writes null, so the reload parses it as 0.
                    if (tutarKutu != null) p["tutar"] = tutarKutu.Deger is decimal td ? Sd.TutarDuz(td) : null;
                    if (turSec != null) p["tur"] = turSec.SeciliDeger;
                    if (dagitimSec != null) p["dagitim"] = dagitimSec.SeciliDeger;
                    if (borcluSec != null) p["borclu"] = borcluSec.SeciliDeger;
                    p["vade"] = vadeKutu.Deger?.ToString("yyyy-MM-dd", Inv);
                    p["aciklama"] = aciklamaKutu.Deger;
                }
                // The reload runs Ciz again from the new parameters, so every value is recomputed.
                b.Yenile();
            }
        }
    }
}
