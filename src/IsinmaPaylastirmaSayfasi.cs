/*
 * Lets a user create and work through heating-cost sharing periods for a site, splitting one fuel
 * bill between its units on a common part and a consumption part. Ciz chooses the screen from the
 * "id" page parameter: the new-period form with the recent periods, or one period's screen.
 * Creating a period stores one line per unit with its heated area. Pasted or typed readings are
 * saved back as those lines, and the page is rebuilt from the stored shares. Once the stored
 * distributed amount matches the fuel amount, an accrual can be created for the period, and the
 * period's screen then becomes read-only.
 */
using System;
using System.Linq;
using System.Windows;
using System.Text.Json;
using System.Globalization;
using System.Windows.Controls;
using System.Collections.Generic;
using CY.Veri;
using CY.Arayuz;
using static CY.Arayuz.Ui;
using static SiteDefter.Sd;

namespace SiteDefter
{
    // ══════════════════════════ Isınma paylaştırma sayfası (70/30) ══════════════════════════
    /// <summary>
    /// Merkezi doğalgaz/ısıtma faturasının yönetmelik 70/30 formülüyle paylaştırılması:
    /// • Dönem formu: site + yakıt faturası (gider) + dönem + ortak pay oranı.
    /// • Dönem ekranı: bölüm listesi — ısıtılan m²'ler otomatik gelir; admin okunan bölümlerin
    ///   pay ölçer birimlerini yapıştırır; okunamayanlar, okunanlardan türetilen
    ///   m² tüketim oranıyla tahmin edilir.
    /// • Hesapla: 70/30 tutarlar, kuruş farkı en büyük paya eklenir.
    /// • Yakıt tahakkuku: dağıtılan tutar kadar borç (bölüm başına toplam_pay) oluşturulur.
    ///   Aynı dönem iki kez tahakkuk edilmez.
    /// </summary>
    public static class IsinmaPaylastirmaSayfasi
    {
        /// <summary>
        /// Used for every number-to-text conversion in page parameters and messages, so ids and
        /// counts never pick up the user's digit grouping.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static object Ciz(Uygulama app, SayfaBaglami b)
        {
            // A period id can arrive as "id" or as "isinma_donemi". A zero or unknown id falls
            // through to the new-period form rather than an error.
            long id = b.AlTam("id");
            if (id == 0) id = b.AlTam("isinma_donemi");
            Kayit donem = id != 0 ? app.Bul("isinma_donemi", id) : null;
            return donem is not null ? Donem(app, b, donem) : YeniDonem(app, b);
        }

        // ═══════════════════════════════ YENİ DÖNEM ═══════════════════════════════
        private static object YeniDonem(Uygulama app, SayfaBaglami b)
        {
            // Serves as both the form's initial common share and the fallback stored when the box
            // is left blank.
            const decimal varsayilanOrtak = 30m;
            var siteler = new OrderedDictionary<long, string>();
            // Sites with central heating sort first, and the first key becomes the default
            // selection, so the form opens on a heated site when there is one.
            foreach (Kayit s in app.Db.Satirlar("SELECT `id`, `ad`, `merkezi_isitma` FROM `site` WHERE `aktif` = 1 ORDER BY `merkezi_isitma` DESC, `ad`"))
                siteler[s.Id] = s.Metin("ad") + (s.Bool("merkezi_isitma") ? "" : " (merkezi ısıtma işaretli değil)");
            var yakitlar = new OrderedDictionary<long, string>();
            // Only the latest 50 expense rows in the 'dogalgaz' category are offered. An older
            // invoice cannot be picked here.
            foreach (Kayit g in app.Db.Satirlar("SELECT `id`, `gider_no`, `tedarikci`, `toplam`, `tarih` FROM `gider` WHERE `gider_kalemi` = 'dogalgaz' ORDER BY `tarih` DESC LIMIT 50"))
                yakitlar[g.Id] = g.Metin("gider_no") + " · " + g.Metin("tedarikci") + " · " + Tr.TarihBicim(g["tarih"]) + " · " + Tr.ParaBicim(g["toplam"]);

            // Feeds the period table below. Its row index i is mapped back through this same list
            // when a row is clicked.
            List<Kayit> donemler = app.Listele("isinma_donemi", new Kosul(), "baslangic DESC", 30);
            List<object[]> satirlar = donemler.Select(d => (object[])[
                d.Metin("donem_adi"), app.GorunumAdi("site", d.Tam("site_id")), Tr.TarihBicim(d["baslangic"]) + " – " + Tr.TarihBicim(d["bitis"]), Tr.ParaBicim(d["yakit_tutari"]), SdArayuz.SecimRozeti(app, "isinma_donemi", "durum", d["durum"])]).ToList();

            UIElement icerik;
            // The form needs a selected site id, so without active sites only an empty-state
            // message is shown.
            if (siteler.Count > 0)
            {
                DateTime simdi = Saat.Simdi;
                SecimAlani siteSec = Ui.Secim("Site", SdArayuz.Secenekler(siteler), siteler.Keys.First().ToString(Inv));
                MetinAlani adKutu = Ui.Metin("Dönem adı", Tr.AyAdi(simdi.Month) + " " + simdi.Year.ToString(Inv) + " yakıtı", null, true);
                TarihAlani basKutu = Ui.Tarih("Başlangıç", Cevir.Tarih(Tr.AyBasi(null)));
                TarihAlani bitKutu = Ui.Tarih("Bitiş", Cevir.Tarih(Tr.AySonu(null)));
                SecimAlani giderSec = Ui.Secim("Yakıt faturası (gider)", SdArayuz.Secenekler(yakitlar), null, "Seçilmedi");
                ParaAlani yakitKutu = Ui.Para("Yakıt tutarı", null, false, "Boşsa faturanın KDV dahil toplamı");
                SayiAlani ortakKutu = Ui.Sayi("Ortak pay", varsayilanOrtak, 2, "%");
                TarihAlani vadeKutu = Ui.Tarih("Tahakkuk vadesi", Cevir.Tarih(Tr.TarihEkle(Tr.AySonu(null), 10, "day")));

                icerik = Ui.Dikey(12, Ui.Form(
                    siteSec.Genis(4),
                    adKutu.Genis(4),
                    basKutu.Genis(3),
                    bitKutu.Genis(3),
                    giderSec.Genis(8),
                    yakitKutu.Genis(3),
                    ortakKutu.Genis(3),
                    vadeKutu.Genis(3)),
                    SdArayuz.Dugmeler(Ui.Buton("Dönemi oluştur", "ana", "ekle", () =>
                {
                    // The second argument to Bolumler is true here and false on the period screen,
                    // so the two calls may return different unit sets.
                    long siteId = SdArayuz.SeciliId(siteSec);
                    List<Kayit> bolumler = Bolumler(app, siteId, true);
                    // Isıtılan m² kolonuna çekilir (eksikse brüt m²); pay ölçer birimleri sonradan girilir.
                    var kalemler = bolumler.Select(bl => new Kayit { ["bagimsiz_bolum_id"] = bl.Id, ["isinma_m2"] = bl.Ondalik("isinma_m2") != 0 ? bl.Ondalik("isinma_m2") : bl.Ondalik("brut_m2"), ["birim"] = 0, ["okunamadi"] = 0 }).ToList();
                    long giderSeciliId = SdArayuz.SeciliId(giderSec);
                    // The selector reports 0 for "not selected", and that is stored as a null
                    // invoice link.
                    long? giderId = giderSeciliId == 0 ? null : giderSeciliId;
                    object yakit = yakitKutu.Kutu.Text.Trim();
                    // The invoice total is looked up only when the amount box is blank and an
                    // invoice is chosen. A blank box with no invoice is passed to the save as an
                    // empty string.
                    if (yakit is string ys && ys == "" && giderId is not null)
                        yakit = app.Db.DegerOndalik("SELECT `toplam` FROM `gider` WHERE `id` = ?", giderId.Value); // boşsa faturanın KDV dahil toplamı
                    string ortak = ortakKutu.Kutu.Text.Trim();
                    long yeni = 0;
                    // The period header and its unit lines are saved in one call. If Dene reports
                    // failure, nothing is announced and the page stays on the form.
                    if (!SdArayuz.Dene(app, () => yeni = app.Kaydet("isinma_donemi", new Kayit
                    {
                        ["site_id"] = siteId, ["donem_adi"] = adKutu.Deger.Trim(), ["baslangic"] = basKutu.Deger, ["bitis"] = bitKutu.Deger,
                        ["gider_id"] = giderId, ["yakit_tutari"] = yakit,
                        ["ortak_oran"] = ortak.Length > 0 ? ortak : varsayilanOrtak, ["vade_tarihi"] = vadeKutu.Deger,
                    }, kalemler: kalemler, secenek: KaydetSecenek.SessizSecenek), "Dönem oluşturulamadı: "))
                        return;
                    app.Bildir("basari", "Isınma dönemi oluşturuldu; " + kalemler.Count.ToString(Inv) + " bölüm ısıtılan m²'leriyle listelendi. Pay ölçer birimlerini girin.");
                    KayitIslemleri.Duyur("isinma_donemi", yeni);
                    // Clearing the parameters before setting "id" stops a leftover "isinma_donemi"
                    // value from being read again. Yenile then routes through Ciz to the new
                    // period's screen.
                    b.Parametreler.Clear(); b.Parametreler["id"] = yeni.ToString(Inv); b.Yenile();
                })));
            }
            else
                icerik = Ui.Bos("Aktif site yok.", "bina");

            return Ui.Dikey(16,
                Ui.Kart(icerik, "Yeni ısınma dönemi"),
                Ui.Kart(Ui.Tablo([new TabloSutunu("Dönem", oran: "1.6*"), new TabloSutunu("Site", oran: "1.4*"), new TabloSutunu("Tarih", oran: "1.4*"), "Yakıt:sag", new TabloSutunu("Durum", false)], satirlar,
                    tiklama: i => { b.Parametreler.Clear(); b.Parametreler["id"] = donemler[i].Id.ToString(Inv); b.Yenile(); }, bos: "Henüz ısınma dönemi yok."), "Dönemler"),
                SdArayuz.Not("Yakıt faturası seçilir ve tutar boş bırakılırsa faturanın KDV dahil toplamı kullanılır."));
        }

        // ═══════════════════════════════ DÖNEM ÖZETİ / PAYLAŞTIRMA ═══════════════════════════════
        private static object Donem(Uygulama app, SayfaBaglami b, Kayit donem)
        {
            long id = donem.Id;
            // Only this status locks the screen. Every other status keeps the inputs editable.
            bool kilitli = donem.Metin("durum") == "tahakkuk_edildi";
            List<Kayit> kalemler = app.Kalemler("isinma_donemi", id);
            // Indexed by unit id so each line can find its unit name, payment code, block and door
            // number without another query.
            var bolumIndex = Bolumler(app, donem.Tam("site_id"), false).ToDictionary(x => x.Id);
            decimal toplamM2 = kalemler.Sum(k => k.Ondalik("isinma_m2"));
            // Average distributed cost per heated m². For example, 10 000 distributed over 500 m²
            // gives 20.
            decimal ortM2 = toplamM2 > 0 ? donem.Ondalik("dagitilan") / toplamM2 : 0;

            // Bölüm satır kutuları: m² ve birim alanları sadece kilitli değilken düzenlenebilir.
            var m2Kutulari = new List<TextBox>();
            var birimKutulari = new List<TextBox>();
            var okunamadiKutulari = new List<CheckBox>();
            // ToList forces this projection at once, so the three box lists are filled in the same
            // order as kalemler. KaydetVeHesapla depends on that when it reads box i for line i.
            var satirlar = kalemler.Select(k =>
            {
                bolumIndex.TryGetValue(k.Tam("bagimsiz_bolum_id"), out Kayit bl);
                // A line with zero area gets zero here, which avoids dividing by it.
                decimal birimM2 = k.Ondalik("isinma_m2") > 0 ? k.Ondalik("toplam_pay") / k.Ondalik("isinma_m2") : 0;
                // Percentage deviation from the average. For example, a unit paying 2 100 for 75
                // m² pays 28/m²; against an average of 20 that is +40, which reaches the 40% badge
                // threshold and shows red.
                decimal sapma = ortM2 > 0 ? (birimM2 - ortM2) / ortM2 * 100 : 0;
                object m2 = kilitli ? Tr.SayiKisa(k["isinma_m2"], 2) : (object)SdArayuz.SayiKutusu(Tr.SayiKisa(k["isinma_m2"], 2), 90);
                object birim = kilitli ? Tr.SayiKisa(k["birim"], 3) : (object)SdArayuz.SayiKutusu(Tr.SayiKisa(k["birim"], 3), 100);
                object okunamadi = kilitli
                    ? (k.Bool("okunamadi") ? "Evet" : (object)null)
                    : new CheckBox { IsChecked = k.Bool("okunamadi"), VerticalAlignment = VerticalAlignment.Center, ToolTip = "Okunamadı" };
                // The lists are filled only when the screen is editable. When it is locked they
                // stay empty, and the save handler, which needs them, is not offered.
                if (!kilitli) { m2Kutulari.Add((TextBox)m2); birimKutulari.Add((TextBox)birim); okunamadiKutulari.Add((CheckBox)okunamadi); }
                string sapmaMetin = (sapma > 0 ? "+" : "") + "%" + Tr.SayiKisa(sapma, 0);
                return new object[]
                {
                    bl?.Metin("ad") ?? ("#" + k.Tam("bagimsiz_bolum_id").ToString(Inv)),
                    m2, birim, okunamadi,
                    k.Bool("okunamadi") ? Ui.Yatay(4, Ui.Yazi(Tr.SayiKisa(k["birim_hesap"], 2), false, 13), Ui.Rozet("tahmini", "sari", true)) : (object)Tr.SayiKisa(k["birim_hesap"], 2),
                    Tr.ParaBicim(k["ortak_pay"]), Tr.ParaBicim(k["tuketim_pay"]), SdArayuz.Kalin(Tr.ParaBicim(k["toplam_pay"])),
                    Math.Abs(sapma) >= 40 ? Ui.Rozet(sapmaMetin, sapma > 0 ? "kirmizi" : "mavi", true) : sapmaMetin,
                };
            }).ToList();

            // A tolerance of one hundredth allows rounding differences between the stored
            // distributed total and the fuel amount.
            bool dagitimDogru = Math.Abs(donem.Ondalik("dagitilan") - donem.Ondalik("yakit_tutari")) < 0.01m;
            decimal ortPay = donem.Ondalik("ortak_oran");
            EsitIzgara istat = Ui.Izgara([
                Ui.Istatistik("Yakıt tutarı", Tr.ParaBicim(donem["yakit_tutari"]), "alev", "turuncu", alt: donem.Bos("gider_id") ? null : app.GorunumAdi("gider", donem.Tam("gider_id"))),
                Ui.Istatistik("Ortak / tüketim", "%" + Tr.SayiKisa(ortPay, 4) + " / %" + Tr.SayiKisa(100 - ortPay, 4), "pasta", "mavi", alt: Tr.ParaBicim(donem.Ondalik("yakit_tutari") * ortPay / 100) + " m² esaslı"),
                Ui.Istatistik("Toplam m² / birim", Tr.SayiKisa(toplamM2, 2) + " / " + Tr.SayiKisa(kalemler.Sum(k => k.Ondalik("birim_hesap")), 1), "olcu", "mor"),
                Ui.Istatistik("Dağıtılan", Tr.ParaBicim(donem["dagitilan"]), "hesap", dagitimDogru ? "yesil" : "kirmizi", alt: dagitimDogru ? "Fatura tutarına eşit" : "Hesaplanmadı"),
            ], 4, 16, 190);

            UIElement aks = null;
            if (!kilitli)
            {
                var dugmeler = Ui.Yatay(8, Ui.Buton("Kaydet ve hesapla", "ana", "hesap", KaydetVeHesapla));
                // The accrual button appears only once the stored distribution matches the fuel
                // amount and the period has lines. Users without approval rights get a draft
                // wording.
                if (dagitimDogru && kalemler.Count > 0)
                    dugmeler.Children.Add(Ui.Buton(OnayYetkili(app) ? "Yakıt tahakkuku oluştur" : "Taslak yakıt tahakkuku", "basari", "onay", TahakkukOlustur));
                aks = dugmeler;
            }

            Border tablo = Ui.Kart(Ui.Tablo([new TabloSutunu("Bölüm", oran: "1.6*"), new TabloSutunu("Isıtılan m²", true), new TabloSutunu("Pay ölçer birimi", true), new TabloSutunu("Okunamadı"), new TabloSutunu("Hesap birimi", true), new TabloSutunu("Ortak pay", true), new TabloSutunu("Tüketim payı", true), new TabloSutunu("Toplam", true), new TabloSutunu("m² başına sapma", true)], satirlar,
                toplamSatiri: satirlar.Count == 0 ? null : new object[] { "Toplam", SdArayuz.Kalin(Tr.SayiKisa(toplamM2, 2)), null, null, SdArayuz.Kalin(Tr.SayiKisa(kalemler.Sum(k => k.Ondalik("birim_hesap")), 2)), null, null, SdArayuz.Kalin(Tr.ParaBicim(donem["dagitilan"])), null },
                bos: "Bu dönemde bölüm satırı yok."), "Okumalar ve paylar", aks);

            // Excel ile okuma aktarımı (yapıştırma metni): bölüm + birim çiftleri eşleştirilir.
            UIElement giris = null;
            if (!kilitli)
            {
                // Each pasted row needs a unit identifier first and a unit count last, for example
                // "A-001;412,5".
                var metin = Ui.UzunMetin("Okuma firmasının Excel raporundan iki kolon yapıştırın: bölüm (ödeme kodu ya da A12 / A-012) ve birim", null, "A-001;412,5\nA-002;388");
                giris = Ui.Kart(Ui.Dikey(12, metin, SdArayuz.Dugmeler(Ui.Buton("Okumaları aktar ve hesapla", "ikincil", "yukle", Aktar))), "Excel okuma raporundan aktar");
                void Aktar()
                {
                    // These start from the stored values, not from unsaved edits in the table
                    // boxes. A pasted row overrides a line, and every other line keeps its stored
                    // reading.
                    var birimByKalem = kalemler.ToDictionary(k => k.Id, k => k.Ondalik("birim"));
                    var okunamadiByKalem = kalemler.ToDictionary(k => k.Id, k => k.Bool("okunamadi"));
                    int ok = 0; var eslesmeyen = new List<string>();
                    foreach (List<string> satir in CsvOku(metin.Deger))
                    {
                        // A row is skipped when it has fewer than two columns or its last column
                        // does not parse as an amount. Skipped rows are not listed as unmatched.
                        if (satir.Count < 2 || TutarCoz(satir[^1]) is null) continue;
                        string parca = Kompakt(satir[0]);
                        long? kalemId = null;
                        foreach (Kayit k in kalemler)
                        {
                            if (!bolumIndex.TryGetValue(k.Tam("bagimsiz_bolum_id"), out Kayit bl)) continue;
                            string kod = Kompakt(bl.Metin("odeme_kodu"));
                            // Candidates for one unit: the payment code, block+door, block+door
                            // padded to three digits (block "A", door "12" gives "A"+"012"), and
                            // the door alone only when there is no block.
                            string[] adaylar = [kod,
                                Kompakt(bl.Metin("blok") + bl.Metin("kapi_no")),
                                Kompakt(bl.Metin("blok") + bl.Metin("kapi_no").PadLeft(3, '0')),
                                bl.Bos("blok") ? Kompakt(bl.Metin("kapi_no")) : null];
                            // An exact match against any non-empty candidate wins. A fragment of
                            // at least four characters also matches when it appears inside the
                            // payment code. The first matching line stops the search, so the order
                            // of lines decides ties.
                            if ((adaylar.Where(x => Dolu(x)).Contains(parca))
                                || (parca.Length >= 4 && kod.Contains(parca, StringComparison.Ordinal))) { kalemId = k.Id; break; }
                        }
                        // A matched reading also clears the unreadable flag. If the same unit
                        // appears twice, the later row overwrites the earlier one and both count
                        // toward the total.
                        if (kalemId is { } eslesen) { birimByKalem[eslesen] = TutarCoz(satir[^1]).Value; okunamadiByKalem[eslesen] = false; ok++; } else eslesmeyen.Add(satir[0]);
                    }
                    // Only the first six unmatched identifiers go into the message, which keeps it
                    // short.
                    string rapor = ok.ToString(Inv) + " okuma aktarıldı" + (eslesmeyen.Count > 0 ? "; eşleşmeyen: " + string.Join(", ", eslesmeyen.Take(6)) : "") + ".";
                    // Every line is sent, including those the paste did not touch, so the save
                    // receives the full set of readings.
                    var satirlarHes = kalemler.Select(k => new Kayit
                    {
                        ["id"] = k.Id, ["bagimsiz_bolum_id"] = k.Tam("bagimsiz_bolum_id"), ["isinma_m2"] = k["isinma_m2"], ["birim"] = birimByKalem[k.Id], ["okunamadi"] = okunamadiByKalem[k.Id] ? 1 : 0
                    }).ToList();
                    // The page is rebuilt only after a successful save, so a failure leaves the
                    // pasted text in place.
                    if (Hesapla(satirlarHes, rapor)) { b.Parametreler.Clear(); b.Parametreler["id"] = id.ToString(Inv); b.Yenile(); }
                }
            }

            // The estimate factor shown in the hint defaults to 1 when okunamayan_katsayi is
            // empty.
            UIElement durum = kilitli
                ? Ui.Uyari("Bu dönemin yakıt tahakkuku yapıldı: " + (donem.Bos("tahakkuk_id") ? "" : app.GorunumAdi("tahakkuk", donem.Tam("tahakkuk_id"))), "basari")
                : Ui.Uyari("Okunamayan bölümün birimi = (okunan toplam birim / okunan m²) × bölüm m² × " + Tr.SayiKisa(donem.Bos("okunamayan_katsayi") ? 1m : donem.Ondalik("okunamayan_katsayi"), 2) + " katsayısıyla tahmin edilir. Hiç okuma yoksa tutarın tamamı m² esaslı dağıtılır. Kuruş farkı en büyük paya eklenir.", "bilgi");

            return new SayfaIcerigi(Ui.Dikey(16, istat, durum, tablo, giris), "Isınma paylaştırma — " + donem.Metin("donem_adi"))
            {
                Aksiyonlar = { Ui.Buton("Bildirim dökümü", "hayalet", "yazdir", () => Gezgin.Yazdir("isinma_donemi", id, "isinma-dokumu")),
                    Ui.Buton("Dönem kaydı", "hayalet", "alev", () => Gezgin.Ac("isinma_donemi", id)),
                    Ui.Buton("Tüm dönemler", "hayalet", "liste", () => { b.Parametreler.Clear(); b.Yenile(); }) },
            };

            // Girilen paylaştırma verisiyle hesaplama + kaydetme.
            bool Hesapla(List<Kayit> satirlar, string rapor)
            {
                // An empty field record is passed with the period id, so only the lines are
                // submitted. The shares shown after the refresh are whatever this save stores. A
                // false return tells the callers not to refresh.
                if (!SdArayuz.Dene(app, () => app.Kaydet("isinma_donemi", new Kayit(), id, kalemler: satirlar, secenek: KaydetSecenek.SessizSecenek))) return false;
                app.Bildir("basari", ((rapor.Length > 0 ? rapor + " " : "") + "Paylaştırma hesaplandı."));
                KayitIslemleri.Duyur("isinma_donemi", id); return true;
            }
            void KaydetVeHesapla()
            {
                // kilitli was captured when the page was drawn. This check also guards the handler
                // should it be reached while locked.
                if (kilitli) { app.Bildir("uyari", "Bu dönemin yakıt tahakkuku yapılmış; okumalar değiştirilemez."); return; }
                // Box text is passed as typed (trimmed, not parsed). Whether it is valid is left
                // to the save.
                var satirlar = kalemler.Select((k, i) => new Kayit
                {
                    ["id"] = k.Id, ["bagimsiz_bolum_id"] = k.Tam("bagimsiz_bolum_id"),
                    ["isinma_m2"] = m2Kutulari[i].Text.Trim(), ["birim"] = birimKutulari[i].Text.Trim(), ["okunamadi"] = okunamadiKutulari[i].IsChecked == true ? 1 : 0,
                }).ToList();
                if (Hesapla(satirlar, "")) { b.Parametreler.Clear(); b.Parametreler["id"] = id.ToString(Inv); b.Yenile(); }
            }
            // Hesaplanmış paylarla yakıt tahakkuku: dağıtılan tutar kadar borç oluşturulur.
            void TahakkukOlustur()
            {
                // The period is reloaded here instead of using the drawn record, because another
                // window may have changed it. If it has been deleted, the page returns to the
                // period list.
                Kayit guncel = app.Bul("isinma_donemi", id);
                if (guncel is null) { b.Parametreler.Clear(); b.Yenile(); return; }
                List<Kayit> kalemlerDb = app.Kalemler("isinma_donemi", id);
                // Either the status or an existing accrual link blocks a second accrual for the
                // same period.
                if (guncel.Metin("durum") == "tahakkuk_edildi" || !guncel.Bos("tahakkuk_id")) { app.Bildir("uyari", "Bu dönemin tahakkuku zaten var."); return; }
                // The same balance check as the button, re-run on fresh data, so stale screens
                // cannot accrue an unbalanced split.
                if (kalemlerDb.Count == 0 || Math.Abs(guncel.Ondalik("dagitilan") - guncel.Ondalik("yakit_tutari")) > 0.01m)
                { app.Bildir("hata", "Önce okumaları girip paylaştırmayı hesaplayın (dağıtılan tutar yakıt tutarına eşit olmalı)."); return; }
                Kayit site = app.Db.Satir("SELECT * FROM `site` WHERE `id` = ?", guncel.Tam("site_id"));
                string donemKod = DonemCoz(Gun10(guncel.Metin("bitis")));
                var satirlar = new List<TahakkukSatiri>();
                foreach (Kayit k in kalemlerDb)
                {
                    // Lines whose unit is not in the index, or whose total share is zero or
                    // negative, get no debt row.
                    if (!bolumIndex.TryGetValue(k.Tam("bagimsiz_bolum_id"), out Kayit bl) || k.Ondalik("toplam_pay") <= 0) continue;
                    satirlar.Add(new TahakkukSatiri { Bolum = bl, BorcluTipi = "kullanici", KisiId = BorcluKisi(bl, "kullanici"),
                        PayOrani = guncel.Ondalik("yakit_tutari") > 0 ? Yuvarla(k.Ondalik("toplam_pay") / guncel.Ondalik("yakit_tutari") * 100, 4) : 0m, Tutar = k.Ondalik("toplam_pay"),
                        Aciklama = guncel.Metin("donem_adi") + " ısınma payı (ortak " + Tutar(k.Ondalik("ortak_pay")) + " + tüketim " + Tutar(k.Ondalik("tuketim_pay")) + ")" });
                }
                bool onay = OnayYetkili(app);
                long tid = 0;
                // The period's own due date wins. Otherwise Vade gets the site and the period code
                // moved one month ahead: "-01" is appended, one month is added, and the result is
                // cut to seven characters.
                string vade = Dolu(guncel.Metin("vade_tarihi")) ? guncel.Metin("vade_tarihi") : Vade(site, Tr.TarihEkle(donemKod + "-01", 1, "month")[..7]);
                // The approval flag decides whether the accrual is created approved or as a draft,
                // and the message below follows the same flag.
                if (!SdArayuz.Dene(app, () => tid = Sd.TahakkukOlustur(app, new Kayit
                {
                    ["site_id"] = guncel.Tam("site_id"), ["donem"] = donemKod, ["tur"] = "yakit", ["aciklama"] = guncel.Metin("donem_adi") + " ısınma gideri (70/30)",
                    ["vade_tarihi"] = vade, ["dagitim"] = "isinma", ["borclu_tipi"] = "kullanici", ["kaynak"] = "isinma_donemi", ["isinma_donemi_id"] = id, ["gider_id"] = null
                }, satirlar, onay))) return;
                app.Bildir("basari", onay
                    ? "Yakıt tahakkuku onaylandı; " + satirlar.Count.ToString(Inv) + " bölüm borçlandırıldı."
                    : "Yakıt tahakkuku taslak olarak oluşturuldu; site yöneticisi onayıyla borçlandırılır.");
                // Announcing the new accrual before opening it lets other open views refresh.
                KayitIslemleri.Duyur("tahakkuk", tid); Gezgin.Ac("tahakkuk", tid);
            }
        }
    }
}
