/*
 * Builds the bank-matching page for one active bank or POS account. The page is driven by its page
 * parameters: "hesap" picks the account, and "adim"="esle" with raw text in "ham" switches to the
 * column-mapping screen. Otherwise it draws an import card, pending incoming movements with scores
 * and suggested units, outgoing movements with a guessed expense item, and the last matched rows.
 * Every action button writes to the database, announces the changed table and calls hesabaDon.
 * hesabaDon clears all parameters except "hesap" and refreshes, so the page is rebuilt from fresh
 * queries. Checkbox and picker lists are filled in the same order as their query rows, and buttons
 * address them by the same index.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using System.Windows.Controls;

namespace SiteDefter;

/// <summary>"Banka eşleştirme" eklentisi — ekstre yükleme (CSV/XLSX) ve otomatik haveleri bağlama.</summary>
public static class BankaEslestirmeSayfasi
{
    /// <summary>
    /// Ids and dates written into parameters and sample rows are formatted with the invariant
    /// culture, so the text does not change with the user's regional settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Ekstre aktarımında eşlenebilen kolonlar; (alan, etiket).</summary>
    static readonly OrderedDictionary<string, string> Hedefler = new(StringComparer.Ordinal)
    {
        ["tarih"] = "Tarih *",
        ["aciklama"] = "Açıklama *",
        ["tutar"] = "Tutar (+ giriş / − çıkış)",
        ["alacak"] = "Alacak (giriş) kolonu",
        ["borc"] = "Borç (çıkış) kolonu",
        ["gonderen"] = "Gönderen / alıcı",
        ["iban"] = "Gönderen IBAN",
        ["referans"] = "Referans / dekont no"
    };

    /// <summary>Giden ödemeleri gider kalemine açıklamdan yaklaşık tahmin etmek için kalıplar.</summary>
    static readonly (string ParcaKalibi, string KalemKodu)[] GiderTahminleri =
    {
        ("ELEKTRIK", "elektrik"), ("UEDAS", "elektrik"), ("BUSKI", "su"),
        ("DOGALGAZ", "dogalgaz"), ("BURSAGAZ", "dogalgaz"), ("ASANSOR", "asansor"),
        ("SGK", "sgk_vergi"), ("MASRAF", "banka_kirtasiye"), ("KOMISYON", "banka_kirtasiye"),
        ("MAAS", "kapici"), ("SIGORTA", "sigorta"), ("SU", "su")
    };

    /// <summary>
    /// Returns one of three results: an empty-state card when no account exists, the mapping screen
    /// when raw text is waiting, or the full page content.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Seçilebilir hesaplar: aktif banka ve POS hesapları.
        var hesaplar = new OrderedDictionary<long, string>();
        // The dictionary is keyed by account id and ordered by site, then name, so its first key
        // is the default account. Each label is the account name plus the site's display name.
        foreach (var r in app.Db.Satirlar(
                     "SELECT `id`, `ad`, `site_id` FROM `kasa_banka` WHERE `aktif` = 1 AND `tur` IN ('banka','pos') ORDER BY `site_id`, `ad`"))
            hesaplar[r.Id] = r.Metin("ad") + " — " + app.GorunumAdi("site", r.Tam("site_id"));
        // With no active bank or POS account, the page only offers to create a kasa_banka record
        // with tur preset to "banka".
        if (hesaplar.Count == 0)
            return Ui.Kart(Ui.Bos("Önce bir banka hesabı tanımlayın (Kasa ve banka hesapları).",
                "kart", Ui.Buton("Banka hesabı ekle", "ana", "ekle",
                    () => b.YeniKayit("kasa_banka", new Dictionary<string, object?> { ["tur"] = "banka" }))));

        // A missing, deleted or deactivated account id falls back to the first listed account. For
        // example, parameter 0 selects the first key.
        long hesapId = b.AlTam("hesap", 0);
        if (!hesaplar.ContainsKey(hesapId)) hesapId = hesaplar.Keys.First();
        // The account's site id scopes the matching context, the sample statement and every
        // expense created below.
        var hesap = app.Db.Satir("SELECT * FROM `kasa_banka` WHERE `id` = ?", hesapId);
        long siteId = hesap.Tam("site_id");

        // Clears every parameter, then puts back only the account id. Leaving the mapping step
        // this way drops "adim" and the possibly large "ham" text.
        void hesabaDon()
        {
            b.Parametreler.Clear();
            b.Parametreler["hesap"] = hesapId.ToString(Inv);
            b.Yenile();
        }

        // ---- Kolon eşleme adımı: "esle" + "ham" → eşleme ekranı ----
        if (b.Al("adim") == "esle")
        {
            // The mapping screen opens only for non-empty raw text. "adim"="esle" without text
            // falls through to the normal page.
            string? ham = b.Al("ham");
            if (ham != null && ham.Length > 0) return EslemeEkrani(app, b, hesapId, hesaplar[hesapId], hesap, ham, hesabaDon);
        }

        // ---- Arayüz durumu ----
        var baglam = Sd.EslesmeBaglam(app, siteId);
        var bolumSecenek = baglam.Bolumler.Select(x => new SecimOgesi(x.Id.ToString(Inv), x.Metin("ad"))).ToList();
        // Default 80. A pending row whose score reaches this value and that has a suggested unit
        // starts checked. The value is also quoted in the info banner.
        long otoEsik = app.SektorAyarTam("eslesme_oto_esik", 80);

        var hesapSec = Ui.Secim(null, SdArayuz.Secenekler(hesaplar), hesapId.ToString(Inv));
        hesapSec.Width = 360;
        // Choosing the current account, or a value that reads as 0, does nothing. Any other choice
        // wipes all parameters, including a pending mapping step, before refreshing.
        hesapSec.Degisti += (_, _) =>
        {
            long seciliHesap = SdArayuz.SeciliId(hesapSec);
            if (seciliHesap == 0 || seciliHesap == hesapId) return;
            b.Parametreler.Clear();
            b.Parametreler["hesap"] = seciliHesap.ToString(Inv);
            b.Yenile();
        };
        // The header shows the last statement date, or a dash when it is empty, and the account
        // balance.
        var ustSerit = Ui.Kart(SdArayuz.FiltreCubugu(
            hesapSec,
            Ui.Yazi("Son aktarım: " + (hesap.Bos("son_ekstre_tarihi") ? "—" : Tr.TarihBicim(hesap["son_ekstre_tarihi"]))
                    + " · Bakiye: " + Tr.ParaBicim(Sd.HesapBakiye(app, hesapId), "₺"), true, 12.5)));

        // ---- Ekstre içe aktarma: dosya seç + Excel'den yapıştır ----
        string? secilenDosya = null;
        var dosyaYazi = Ui.Yazi("Dosya seçilmedi", true, 12.5);
        dosyaYazi.VerticalAlignment = VerticalAlignment.Center;
        var metinKutu = Ui.UzunMetin("ya da Excel'den kopyalayıp yapıştırın", null,
            "Tarih;Açıklama;Tutar;Gönderen;IBAN;Referans");
        // The chosen path lives only in this closure variable, so it is lost on the next refresh.
        // Only the text read from it is carried forward.
        var dosyaButonu = Ui.Buton("Dosya seç (CSV / TXT / Excel)", "ikincil", "klasor", () =>
        {
            string? dosya = Ileti.DosyaSec("Banka ekstresi (*.csv;*.txt;*.xlsx)|*.csv;*.txt;*.xlsx;*.xlsm|Tüm dosyalar (*.*)|*.*");
            if (dosya == null) return;
            secilenDosya = dosya;
            dosyaYazi.Text = Path.GetFileName(dosya);
        });
        var yuklemeButonu = Ui.Buton("Oku ve kolonları eşle", "ana", "yukle", () =>
        {
            // A chosen file takes precedence over pasted text. The raw text goes into the "ham"
            // parameter so it survives the refresh into the mapping step.
            string? ham = secilenDosya != null ? DosyaMetni(secilenDosya) : metinKutu.Deger;
            if (ham == null || ham.Length == 0)
            {
                app.Bildir("uyari", "Önce bir dosya seçin ya da ekstrenin satırlarını yapıştırın.");
                return;
            }
            b.Parametreler["adim"] = "esle";
            b.Parametreler["ham"] = ham;
            b.Yenile();
        });
        var sablonButonu = Ui.Buton("Örnek ekstre indir", "hayalet", "indir",
            () => OrnekEkstre(app, siteId));
        var yukleme = Ui.Kart(
            Ui.Dikey(12, SdArayuz.FiltreCubugu(dosyaButonu, dosyaYazi), metinKutu, SdArayuz.Dugmeler(yuklemeButonu, sablonButonu)),
            "Ekstre yükle");

        // ---- Eşleşme bekleyen girişler ----
        var girisler = app.Db.Satirlar(
            "SELECT * FROM `banka_hareketi` WHERE `hesap_id` = ? AND `yon` = 'giris' AND `eslesme_durumu` IN ('bekliyor','oneri') AND `tahsilat_id` IS NULL " +
            "ORDER BY `eslesme_puani` DESC, `tarih` DESC LIMIT 200", hesapId);
        // Filled inside the Select below, in the same order as girisler. The ToList that ends the
        // Select forces this now, so index i means the same movement in all three lists when a
        // button runs.
        var secimler = new List<CheckBox>();
        var bolumKutulari = new List<ComboBox>();

        var girisSatirlari = girisler.Select(h =>
        {
            int puan = (int)h.Tam("eslesme_puani");
            long onerilen = h.Tam("eslesen_bolum_id");
            // Open debt of the suggested unit. It is 0 when there is no suggestion or the unit is
            // not in baglam.Acik.
            decimal acik = onerilen != 0 && baglam.Acik.TryGetValue(onerilen, out var t) ? t : 0;
            // With the threshold at 80, a score of 85 with a suggested unit starts checked. A
            // score of 85 without a unit, or 79 with one, does not.
            var secim = new CheckBox { IsChecked = puan >= otoEsik && onerilen != 0, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seç" };
            secimler.Add(secim);
            // Preselects the suggested unit when there is one, otherwise shows the placeholder.
            var bolumSec = SdArayuz.TabloSecimi(bolumSecenek, onerilen != 0 ? onerilen.ToString(Inv) : null, "Bölüm seçin…", 210);
            bolumKutulari.Add(bolumSec);
            return new object?[]
            {
                secim, Tr.TarihBicim(h["tarih"]),
                SdArayuz.IkiSatir(Tr.Kisalt(h.Metin("aciklama"), 70),
                    (h.Metin("gonderen_ad") + (Sd.Dolu(h.Metin("gonderen_iban")) ? " · " + app.KvkkMetin("banka_hareketi", "gonderen_iban", h.Metin("gonderen_iban")) : string.Empty)).Trim()),
                SdArayuz.Kalin(Tr.ParaBicim(h["tutar"], "₺")), Ui.Rozet(puan.ToString(Inv), Sd.PuanRengi(app, puan)),
                Ui.Dikey(2, bolumSec, Ui.Yazi(h.Metin("eslesme_nedeni") + (onerilen != 0 ? " · açık borç " + Tr.ParaBicim(acik, "₺") : string.Empty), true, 11, false, true))
            };
        }).ToList();

        // The action row exists only when there are pending incoming rows. Otherwise null is
        // passed to the card.
        UIElement? eylemler = girisSatirlari.Count > 0
            ? Ui.Yatay(8,
                SdArayuz.TumuKutusu(secimler),
                Ui.Buton("Seçilenleri tahsilata dönüştür", "ana", "onay", () =>
                {
                    // Each checked row uses its own unit picker. A row with no unit, or one that
                    // throws Hata, is recorded and skipped, so the other rows are still converted.
                    // Only the first five errors are shown.
                    int bagli = 0;
                    var hatalar = new List<string>();
                    for (int i = 0; i < girisler.Count; i++)
                    {
                        if (secimler[i].IsChecked != true) continue;
                        long hid = girisler[i].Id;
                        long bolumId = Cevir.Tam(SdArayuz.TabloSecimDegeri(bolumKutulari[i]));
                        if (bolumId == 0) { hatalar.Add("#" + hid + ": bölüm seçilmedi"); continue; }
                        try { Sd.HareketiTahsilEt(app, hid, bolumId); bagli++; }
                        catch (Hata e) { hatalar.Add("#" + hid + ": " + e.Message); }
                    }
                    if (bagli > 0)
                        app.Bildir("basari", bagli + " hareket tahsilata dönüştürüldü; borçlar en eski vadeden kapatıldı, gönderen IBAN'lar kişilere kaydedildi.");
                    if (hatalar.Count > 0) app.Bildir("uyari", string.Join(" · ", hatalar.Take(5)));
                    // Both counters at zero means nothing was checked.
                    if (bagli == 0 && hatalar.Count == 0) app.Bildir("uyari", "İşlem için en az bir hareket seçin.");
                    // Announces and returns to the account view even after partial failure, so
                    // converted rows disappear from the list.
                    KayitIslemleri.Duyur("tahsilat");
                    hesabaDon();
                }),
                Ui.Buton("Yok say", "hayalet", "kapat", () => YoksayiSecilenleri(app, girisler, secimler, hesabaDon)),
                Ui.Buton("Yeniden puanla", "hayalet", "yenile", () =>
                {
                    // Kisi borçları zaman içinde değişiyor; puanlar sorgu anına göre yenilenir.
                    var baglamTazele = Sd.EslesmeBaglam(app, siteId);
                    // The suggestion threshold (default 50) is separate from the auto-check
                    // threshold (default 80). A score of 60 becomes "oneri" with its unit stored.
                    // A score of 40 becomes "bekliyor" and its suggested unit is cleared to null.
                    long esik = app.SektorAyarTam("eslesme_oneri_esik", 50);
                    int sayaci = 0;
                    // This query has no LIMIT, so every pending incoming row of the account is
                    // rescored, not only the 200 shown.
                    foreach (var h in app.Db.Satirlar("SELECT * FROM `banka_hareketi` WHERE `hesap_id` = ? AND `yon` = 'giris' AND `eslesme_durumu` IN ('bekliyor','oneri') AND `tahsilat_id` IS NULL", hesapId))
                    {
                        var sonuc = Sd.EslesmePuanla(baglamTazele, h);
                        app.Db.Guncelle("banka_hareketi", new Kayit
                        {
                            ["eslesme_puani"] = sonuc.Puan, ["eslesme_nedeni"] = sonuc.Neden,
                            ["eslesen_bolum_id"] = sonuc.Puan >= esik ? sonuc.BolumId : null,
                            ["eslesme_durumu"] = sonuc.Puan >= esik ? "oneri" : "bekliyor"
                        }, h.Id);
                        sayaci++;
                    }
                    app.Bildir("basari", sayaci + " hareket yeniden puanlandı.");
                    KayitIslemleri.Duyur("banka_hareketi");
                    hesabaDon();
                }))
            : null;
        var eslesmelerKarti = Ui.Kart(Ui.Tablo(
        [
            new TabloSutunu("Seç", false, "58"), new TabloSutunu("Tarih"), new TabloSutunu("Açıklama / gönderen", false, "2.4*"),
            new TabloSutunu("Tutar", true), new TabloSutunu("Puan", true), new TabloSutunu("Önerilen bölüm", false, "2*")
        ], girisSatirlari, bos: "Eşleşme bekleyen giriş hareketi yok."), "Eşleşme bekleyen girişler (" + girisler.Count + ")", eylemler);

        // ---- Giden ödemeleri gidere bağla ----
        var cikislar = app.Db.Satirlar(
            "SELECT * FROM `banka_hareketi` WHERE `hesap_id` = ? AND `yon` = 'cikis' AND `eslesme_durumu` IN ('bekliyor','oneri') AND `gider_id` IS NULL ORDER BY `tarih` DESC LIMIT 100", hesapId);
        // The outgoing card is built only when outgoing rows exist. Otherwise the null element is
        // passed to the page layout.
        UIElement? cikisKarti = null;
        if (cikislar.Count > 0)
        {
            var cSecim = new List<CheckBox>();
            var cKalem = new List<ComboBox>();
            var kalemSecenek = SdArayuz.Secenekler(Sd.GiderKalemleri).ToList();
            var satirlar = cikislar.Select(h =>
            {
                // Açıklamadan kalem tahmini; eşleşme yoksa "diger".
                string aciklama = Sd.Kompakt(h.Metin("aciklama") + " " + h.Metin("gonderen_ad"));
                // Patterns are checked in array order with an ordinal, case-sensitive Contains on
                // the compacted text, so the first hit wins. Because "SU" is a short pattern, it
                // matches any text that contains those two letters, so it is tried last.
                string tahmin = GiderTahminleri.FirstOrDefault(t => aciklama.Contains(t.ParcaKalibi, StringComparison.Ordinal)).KalemKodu ?? "diger";
                // Unlike incoming rows, outgoing rows never start checked.
                var secim = new CheckBox { VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seç" };
                cSecim.Add(secim);
                // The guessed item code preselects the picker.
                var kalemSec = SdArayuz.TabloSecimi(kalemSecenek, tahmin, null, 200);
                cKalem.Add(kalemSec);
                return new object?[]
                {
                    secim, Tr.TarihBicim(h["tarih"]),
                    SdArayuz.IkiSatir(Tr.Kisalt(h.Metin("aciklama"), 70), h.Metin("gonderen_ad")),
                    SdArayuz.Kalin(Tr.ParaBicim(h["tutar"], "₺")), kalemSec
                };
            }).ToList();
            var eylem = Ui.Yatay(8,
                SdArayuz.TumuKutusu(cSecim),
                Ui.Buton("Seçilenleri gider olarak kaydet", "ikincil", "fis", () =>
                {
                    int sayi = 0;
                    for (int i = 0; i < cikislar.Count; i++)
                    {
                        if (cSecim[i].IsChecked != true) continue;
                        long hid = cikislar[i].Id;
                        // The movement is re-read before saving. It is skipped if it is gone, is
                        // no longer outgoing, or already has an expense, so a second click or a
                        // change made after the list was drawn does not create a second expense.
                        var h = app.Bul("banka_hareketi", hid);
                        if (h == null || h.Metin("yon") != "cikis" || !h.Bos("gider_id")) continue;
                        // An empty picker or an unknown code both end as "diger".
                        string kalem = SdArayuz.TabloSecimDegeri(cKalem[i]) ?? "diger";
                        if (!Sd.GiderKalemleri.ContainsKey(kalem)) kalem = "diger";
                        // The expense insert and the movement update run together inside
                        // app.Db.Islem, wrapped by SdArayuz.Dene. When Dene returns false, the row
                        // is not counted.
                        if (!SdArayuz.Dene(app, () => app.Db.Islem(() =>
                        {
                            // The supplier is the sender name, or "Banka çıkışı" when empty, cut
                            // to 200 characters. VAT is 0, the expense is marked paid on the
                            // movement date, and it is linked back through banka_hareketi_id.
                            long gid = Sd.Bayrakla("banka_bagla", () =>
                                app.Kaydet("gider", new Kayit
                                {
                                    ["site_id"] = siteId, ["tarih"] = h["tarih"], ["tedarikci"] = Tr.Kisalt(Sd.Ya(h.Metin("gonderen_ad"), "Banka çıkışı"), 200),
                                    ["belge_no"] = h["referans"], ["gider_kalemi"] = kalem,
                                    ["aciklama"] = Tr.Kisalt(h.Metin("aciklama"), 250),
                                    ["tutar"] = h.Ondalik("tutar"), ["kdv_orani"] = 0, ["odeme_durumu"] = "odendi", ["odeme_tarihi"] = h["tarih"],
                                    ["hesap_id"] = h.Tam("hesap_id"), ["banka_hareketi_id"] = hid
                                }, null, null, KaydetSecenek.SessizSecenek));
                            // Setting gider_id and "eslesti" removes the movement from the
                            // outgoing query, which needs a null gider_id and a pending status,
                            // and adds it to the recent list.
                            app.Db.Guncelle("banka_hareketi", new Kayit { ["gider_id"] = gid, ["eslesme_durumu"] = "eslesti" }, hid);
                        }))) continue;
                        sayi++;
                    }
                    // Zero saved rows gives a warning, whether nothing was checked or every row
                    // was skipped.
                    app.Bildir(sayi > 0 ? "basari" : "uyari", sayi > 0 ? sayi + " çıkış hareketi gider olarak kaydedildi." : "İşlem için çıkış hareketi seçin.");
                    KayitIslemleri.Duyur("gider");
                    hesabaDon();
                }),
                Ui.Buton("Yok say", "hayalet", "kapat", () => YoksayiSecilenleri(app, cikislar, cSecim, hesabaDon)));
            cikisKarti = Ui.Kart(Ui.Tablo(
            [
                new TabloSutunu(string.Empty, false, "46"), new TabloSutunu("Tarih"), new TabloSutunu("Açıklama", false, "2.4*"),
                new TabloSutunu("Tutar", true), new TabloSutunu("Gider kalemi", false, "1.6*")
            ], satirlar, bos: "Çıkış hareketi yok."), "Çıkış hareketleri (" + cikislar.Count + ")", eylem);
        }

        // ---- Son eşleşenler ----
        var sonListe = app.Db.Satirlar("SELECT * FROM `banka_hareketi` WHERE `hesap_id` = ? AND `eslesme_durumu` = 'eslesti' ORDER BY `id` DESC LIMIT 8", hesapId);
        // The last column shows the linked collection if present, else the linked expense, else an
        // empty string.
        var sonSatirlar = sonListe.Select(h => (object?[])
            [Tr.TarihBicim(h["tarih"]), Tr.Kisalt(h.Metin("aciklama"), 60), Tr.ParaBicim(h["tutar"], "₺"),
             !h.Bos("tahsilat_id") ? app.GorunumAdi("tahsilat", h.Tam("tahsilat_id")) : !h.Bos("gider_id") ? app.GorunumAdi("gider", h.Tam("gider_id")) : string.Empty]).ToList();
        var sonKarti = Ui.Kart(Ui.Tablo(
        [
            new TabloSutunu("Tarih"), new TabloSutunu("Açıklama", false, "2.4*"), new TabloSutunu("Tutar", true),
            new TabloSutunu("Bağlandığı kayıt", false, "1.6*")
        ], sonSatirlar, tiklama: i =>
            {
                // Row click index i maps straight into sonListe, because the rows were built from
                // it in the same order.
                var hareket = sonListe[i];
                if (!hareket.Bos("tahsilat_id")) Gezgin.Ac("tahsilat", hareket.Tam("tahsilat_id"));
                else if (!hareket.Bos("gider_id")) Gezgin.Ac("gider", hareket.Tam("gider_id"));
            }, bos: "Henüz eşleşen hareket yok."), "Son eşleşenler");

        // cikisKarti may be null. The header action opens the full movement list filtered by this
        // account.
        return new SayfaIcerigi(Ui.Dikey(16,
                ustSerit,
                Ui.Uyari("Puan: ödeme kodu +60 · kayıtlı gönderen IBAN +40 · blok/kapı kalıbı (A5, A BLOK 5, D:12) +25 · ad benzerliği +20 · tutar = açık borç ya da aidat +15. "
                         + "Yeşil (≥" + otoEsik + ") işaretli gelir, sarı seçim bekler, kırmızıda bölüm önerilmez. "
                         + "Elle eşleştirdiğiniz havalenin IBAN'ı kişiye öğrenilir ve bir dahaki ekstrede otomatik tanınır.", "bilgi"),
                yukleme, eslesmelerKarti, cikisKarti, sonKarti), null)
            { Aksiyonlar = { Ui.Buton("Tüm banka hareketleri", "hayalet", "liste", () => Gezgin.Liste("banka_hareketi", new { hesap_id = hesapId })) } };
    }

    // =========================================================================
    // KOLON EŞLEME: ham metin → satırlar → hedef kod → aktar
    // =========================================================================
    static object EslemeEkrani(Uygulama app, SayfaBaglami b, long hesapId, string hesapAdi, Kayit hesap, string ham, Action geri)
    {
        // Parses the raw text into rows. The first row is treated as the header throughout this
        // screen.
        var satirlar = Sd.CsvOku(ham);
        // A single header line gives one row and fails here. Removing "adim" and "ham" makes the
        // next refresh show the normal page.
        if (satirlar.Count < 2)
        {
            app.Bildir("hata", "Ekstrede okunabilir satır bulunamadı (en az başlık + bir hareket satırı olmalı).");
            b.Parametreler.Remove("adim");
            b.Parametreler.Remove("ham");
            return Ui.Kart(Ui.Bos("Ekstrede okunabilir satır bulunamadı.", "kart", Ui.Buton("Geri dön", "ikincil", "geri", geri)));
        }
        // The header's width sets the number of picker options and preview columns.
        var baslik = satirlar[0];

        // Önce hesaba kayıtlı şablon (kullanıcının son düzeltmeleri), yoksa başlıktan tahmin.
        var kayitli = Sd.KayitliSablon(hesap.MetinVeyaNull("ekstre_sablonu"));
        var baslikTahmini = Sd.SablonTahmin(baslik);
        // The saved template is used only if it has a "tarih" index inside the header. With a
        // saved tarih of 5 and a 4-column file, the header guess is used instead. A copy is made
        // so the parsed template is not changed.
        var tahmin = kayitli != null && kayitli.TryGetValue("tarih", out int kayitliTarih) && kayitliTarih < baslik.Count
            ? new Dictionary<string, int>(kayitli) : baslikTahmini;
        // Keys the saved template lacks are filled from the header guess. Keys it already has keep
        // their saved index.
        if (!ReferenceEquals(tahmin, baslikTahmini)) // kayıtlı şablonda eksik alanları başlık tahmini doldurur
            foreach (var (hedefKodu, indeksi) in baslikTahmini)
                tahmin.TryAdd(hedefKodu, indeksi);

        // Her hedef için kolon seçici (ilk seçenek "— yok —").
        var secenekler = new List<SecimOgesi> { new("-1", "— yok —") };
        // Option values are zero-based column indexes and labels are one-based. An empty header
        // cell is shown as "Kolon". "-1" stands for no column.
        for (int i = 0; i < baslik.Count; i++)
            secenekler.Add(new SecimOgesi(i.ToString(Inv), (i + 1) + ". " + Tr.Kisalt(baslik[i].Length > 0 ? baslik[i] : "Kolon", 30)));

        var secimler = new Dictionary<string, SecimAlani>(StringComparer.Ordinal);
        var alanlar = new List<(UIElement, AlanGenisligi)>();
        foreach (var (hedefKodu, etiket) in Hedefler)
        {
            // Each picker starts on the guessed index, or -1 when the target has no guess.
            var sec = Ui.Secim(etiket, secenekler, (tahmin.TryGetValue(hedefKodu, out int t) ? t : -1).ToString(Inv));
            secimler[hedefKodu] = sec;
            alanlar.Add((sec, AlanGenisligi.Uc));
        }
        // The header toggle starts on only when the mapping has a non-zero "baslik" entry.
        var basKutu = Ui.Anahtar("İlk satır başlık", tahmin.TryGetValue("baslik", out int v) && v != 0);
        alanlar.Add((basKutu, AlanGenisligi.Uc));

        // The preview always skips the first row and shows up to seven rows. Short rows are padded
        // with empty cells and extra cells are dropped, so each row matches the header width.
        var onizleme = satirlar.Skip(1).Take(7)
            .Select(r => Enumerable.Range(0, baslik.Count).Select(i => (object?)Tr.Kisalt(i < r.Count ? r[i] : string.Empty, 40)).ToArray())
            .ToList();
        var onizlemeSutunlari = baslik.Select(x => new TabloSutunu(x.Length > 0 ? x : "Kolon", false, "*")).ToList();

        return new SayfaIcerigi(Ui.Dikey(16,
                Ui.Uyari(satirlar.Count + " satır okundu. Kolonları eşleyin; şablon bu hesap için kaydedilir ve sonraki yüklemelerde hazır gelir. "
                         + "Tutar tek kolonsa \"Tutar\", alacak/borç ayrı kolonlardaysa \"Alacak\" ve \"Borç\" seçin.", "bilgi"),
                Ui.Kart(Ui.Form(alanlar.ToArray()), "Kolon eşleme — " + hesapAdi, Ui.Buton("Hareketleri aktar ve puanla", "ana", "yukle", () =>
                {
                    // A toggle value of null counts as on. Each picker value becomes its integer
                    // index, or -1 when it is not numeric.
                    var yeni = new Dictionary<string, int>(StringComparer.Ordinal) { ["baslik"] = basKutu.Deger != false ? 1 : 0 };
                    foreach (var (hedefKodu, sec) in secimler)
                        yeni[hedefKodu] = Cevir.SayisalMi(sec.SeciliDeger) ? (int)Cevir.Tam(sec.SeciliDeger) : -1;
                    // tarih 0, tutar -1 and alacak 3 passes. A tarih of -1, or all three amount
                    // columns at -1, is rejected and the screen stays open.
                    if (yeni["tarih"] < 0 || (yeni["tutar"] < 0 && yeni["alacak"] < 0 && yeni["borc"] < 0))
                    {
                        app.Bildir("hata", "Tarih ve tutar (ya da alacak/borç) kolonları seçilmeli.");
                        return;
                    }
                    Sd.AktarimSonucu sonuc;
                    try
                    {
                        // All rows, including the first, go to Sd.EkstreAktar together with the
                        // chosen mapping. The call runs inside app.Db.Islem wrapped by
                        // Sd.Bayrakla. A Hata shows its message and leaves the mapping screen in
                        // place.
                        sonuc = Sd.Bayrakla("ekstre_aktarim", () => app.Db.Islem(() =>
                            Sd.EkstreAktar(app, hesapId,
                                satirlar.Select(r => (IReadOnlyList<string>)r).ToList(), yeni)));
                    }
                    catch (Hata e)
                    {
                        app.Bildir("hata", "Aktarım yapılamadı: " + e.Message);
                        return;
                    }
                    // A warning instead of success when no row was added. The count of unreadable
                    // rows appears only when it is non-zero.
                    app.Bildir(sonuc.Eklenen > 0 ? "basari" : "uyari",
                        sonuc.Eklenen + " hareket aktarıldı, " + sonuc.Oneri + " hareket için bölüm önerildi. "
                        + sonuc.Mukerrer + " mükerrer satır atlandı" + (sonuc.Hatali > 0 ? ", " + sonuc.Hatali + " satır okunamadı (tarih/tutar)." : "."));
                    KayitIslemleri.Duyur("banka_hareketi");
                    // geri is hesabaDon, which drops the raw text and shows the account view.
                    geri();
                })),
                Ui.Kart(Ui.Tablo(onizlemeSutunlari, onizleme, bos: "Satır yok."), "İlk satırlar")
            ), "Ekstre kolon eşleme")
        { Aksiyonlar = { Ui.Buton("Vazgeç", "hayalet", "geri", geri) } };
    }

    /// <summary>Dosya metnini okur: .xlsx/.xlsm Excel'den noktalı virgüllü metne çevrilir; diğerleri metin olarak çözülür.</summary>
    static string DosyaMetni(string dosya)
    {
        // The extension is lowercased, so ".XLSX" is read as Excel too.
        string uzanti = Path.GetExtension(dosya).ToLowerInvariant();
        if (uzanti is ".xlsx" or ".xlsm")
        {
            // Excel rows are turned into semicolon-separated text, so both input paths go through
            // the same Sd.CsvOku parse.
            var (kolonlar, kolonSatirlari) = ExcelHizmeti.DosyaOku(dosya);
            var sb = new System.Text.StringBuilder();
            sb.Append(string.Join(';', kolonlar.Select(Alintila))).Append('\n');
            foreach (var r in kolonSatirlari) sb.Append(string.Join(';', r.Select(Alintila))).Append('\n');
            return sb.ToString();
        }
        return Sd.MetinCoz(File.ReadAllBytes(dosya));
    }

    /// <summary>
    /// A null cell becomes an empty string. A cell holding a semicolon, quote or line break is
    /// wrapped in quotes, with inner quotes doubled. For example "1.250,00" stays as is, while A;B
    /// becomes "A;B".
    /// </summary>
    static string Alintila(string h)
    {
        string t = h ?? string.Empty;
        return t.IndexOfAny([';', '"', '\n', '\r']) < 0 ? t : "\"" + t.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>Test/demo için örnek ekstre: sitedeki gerçek dairelerin aidat açıklamaları + bir gider satırı.</summary>
    static void OrnekEkstre(Uygulama app, long siteId)
    {
        // Every sample row carries today's date.
        var bugun = Saat.Simdi;
        var satirlar = new List<IReadOnlyList<object?>>();
        int sira = 0;
        // Takes up to six units, cycling the description pattern by sira % 3: the fourth unit
        // (sira 3) uses pattern 0 again.
        foreach (var bb in Sd.Bolumler(app, siteId, true).Take(6))
        {
            string kisi = Sd.KisiAdi(app, Sd.BorcluKisi(bb, "kullanici"));
            string aciklama = (sira % 3) switch
            {
                0 => "AIDAT " + bb.Metin("odeme_kodu"),                                                     // güç +60
                1 => Tr.TrBuyuk(kisi) + " " + (Sd.Dolu(bb.Metin("blok")) ? bb.Metin("blok") + " BLOK " : string.Empty) + "D:" + bb.Metin("kapi_no") + " AIDAT", // +25 + ad
                _ => "EFT " + Tr.TrBuyuk(kisi)                                                                // yalnız ad +20
            };
            long bolumId = bb.Id;
            // Uses the amount of the latest aidat debt by due date. When that is 0, 1000 is used.
            decimal aidatB = app.Db.DegerOndalik("SELECT `tutar` FROM `borc` WHERE `bagimsiz_bolum_id` = ? AND `tur` = 'aidat' ORDER BY `vade_tarihi` DESC LIMIT 1", bolumId);
            // sira is incremented before the reference is built, so unit references end in 0001
            // upward.
            sira++;
            satirlar.Add(new object[] { bugun.ToString("dd.MM.yyyy", Inv), aciklama, Sd.Tutar(aidatB != 0 ? aidatB : 1000), kisi, string.Empty, "DK" + bugun.ToString("yyMMdd", Inv) + sira.ToString("0000", Inv) });
        }
        // A negative amount whose text contains ELEKTRIK, so once imported it appears as an
        // outgoing row with "elektrik" guessed.
        satirlar.Add(new object[] { bugun.ToString("dd.MM.yyyy", Inv), "ELEKTRIK FATURASI OTOMATIK ODEME", "-2.450,00", "UEDAŞ", string.Empty, "DK" + bugun.ToString("yyMMdd", Inv) + "9999" });

        DisaAktar.Tablo(app, "ornek-ekstre-" + Tr.Bugun(), "Ekstre",
            ["Tarih", "Açıklama", "Tutar", "Gönderen", "Gönderen IBAN", "Referans"], satirlar);
    }

    /// <summary>Seçilen hareketleri "yok sayıldı" olarak işaretler; hareket listeden düşer.</summary>
    static void YoksayiSecilenleri(Uygulama app, IReadOnlyList<Kayit> liste, IReadOnlyList<CheckBox> kutular, Action yenile)
    {
        // liste and kutular are parallel by index. Each checked row is saved on its own, and rows
        // whose save fails are not counted. The message is shown even when the count is 0.
        int sayi = 0;
        for (int i = 0; i < liste.Count; i++)
        {
            if (kutular[i].IsChecked != true) continue;
            if (SdArayuz.Dene(app, () => app.Kaydet("banka_hareketi", new Kayit { ["eslesme_durumu"] = "yok_sayildi" }, liste[i].Id, null, KaydetSecenek.SessizSecenek))) sayi++;
        }
        app.Bildir("bilgi", sayi + " hareket yok sayıldı.");
        KayitIslemleri.Duyur("banka_hareketi");
        yenile();
    }
}
