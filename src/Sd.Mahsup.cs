/*
 * Turns approved accruals into per-unit debts and removes them again on cancellation, after
 * checking state changes and line edits before each save. It also rebuilds each unit's payment
 * allocation from scratch in date order, adding late-payment compensation as it goes. TahakkukOnce
 * checks and stamps the record before save. TahakkukSonra runs after save and calls
 * TahakkukBorclandir or TahakkukGeriAl. While the mahsup_ertele flag is set, for example inside
 * TopluMahsup, MahsupIste only queues unit ids on a thread-static list, and the outermost batch
 * rebuilds each queued unit once. MahsupYenile writes the paid, remaining, compensation and status
 * fields onto borc rows and allocation totals onto tahsilat; BolumOzet, BolumBakiye and Ekstre
 * then read those stored values.
 */
using CY.Veri;

namespace SiteDefter;

/// <summary>
/// Borçlandırma + tahsilat mahsuplaşması + gecikme tazminatı (KMK m.20).
///   - Onaylanan tahakkukun kalemleri bağımsız bölüm borçlarına dönüşür; iptalde borçlar geri alınır.
///   - Tahsilatlar bölüm bazında tarih sırasıyla baştan dağıtılır; sıra site kuralına göre
///     önce tazminat ya da önce anapara.
///   - Tazminat aylık en çok %5; günlük basit ya da tam ay esaslı hesaplanır.
///   - Borçlara dağıtılamayan tutar avansa aktarılır.
/// </summary>
public static partial class Sd
{
    // ---- Tahakkuk yaşam döngüsü ----
    public static void TahakkukBorclandir(Uygulama app, Kayit t)
    {
        long id = t.Id;
        // The lines are read once, before the batch starts; rows that already carry a borc_id are
        // skipped below, so running this again creates no second debt for them.
        var kalemler = app.Kalemler("tahakkuk", id);
        Bayrakla("tahakkuk_borc", () =>
        {
            TopluMahsup(app, () =>
            {
                foreach (var k in kalemler)
                {
                    // Lines with a zero or negative amount, and lines already linked to a debt,
                    // produce nothing.
                    if (k.Ondalik("tutar") <= 0m || !k.Bos("borc_id")) continue;
                    var b = app.Db.Satir("SELECT * FROM `bagimsiz_bolum` WHERE `id` = ?", k.Tam("bagimsiz_bolum_id"));
                    // A line whose unit row is not found is skipped and keeps an empty borc_id.
                    if (b == null) continue;
                    string bt = Ya(k.Metin("borclu_tipi"), "kullanici");
                    // Only an aidat accrual changes type per line: the owner's (malik) share
                    // becomes demirbas, while kullanici lines and every other accrual type keep
                    // the accrual's tur.
                    string tur = t.Metin("tur") == "aidat" && bt == "malik" ? "demirbas" : t.Metin("tur");
                    // The description comes from the line first, then the accrual, and last the
                    // period name plus the lowercased type label; a tur missing from TahakkukTuru
                    // leaves the label empty.
                    string aciklama = Ya(k.Metin("aciklama"), Ya(t.Metin("aciklama"), DonemAdi(t.Metin("donem")) + " " + Tr.TrKucuk(TahakkukTuru.TryGetValue(t.Metin("tur"), out var turAdi) ? turAdi : "")));
                    long bid = app.Kaydet("borc", new Kayit
                    {
                        ["site_id"] = t.Tam("site_id"), ["tahakkuk_id"] = id,
                        ["bagimsiz_bolum_id"] = b.Id,
                        // Borçlu kişi: satırda yoksa bölümün borçlu tipine göre belirlenir.
                        ["kisi_id"] = !k.Bos("kisi_id") ? k.Tam("kisi_id")
                            : BorcluKisi(b, bt),
                        ["borclu_tipi"] = bt,
                        ["donem"] = t["donem"], ["tur"] = tur, ["aciklama"] = aciklama,
                        ["tutar"] = k.Ondalik("tutar"), ["vade_tarihi"] = t["vade_tarihi"],
                    }, null, null, new KaydetSecenek { Sessiz = true, Denetim = false });
                    // Linking the line to its debt is what later makes the duplicate check above hold.
                    app.Db.Guncelle("tahakkuk_kalem", new Kayit { ["borc_id"] = bid }, k.Id);
                }
            });
        });
    }

    /// <summary>Tahakkukun borçlarını ve bunlara bağlı tahsilat kalemlerini siler,
    /// etkilenen bölümlerin mahsubunu yeniler.</summary>
    public static void TahakkukGeriAl(Uygulama app, Kayit t)
    {
        long id = t.Id; var db = app.Db;
        // The affected units are read before the deletes, because afterwards the query would find
        // no debts for this accrual.
        var bolumler = db.KolonTam("SELECT DISTINCT `bagimsiz_bolum_id` FROM `borc` WHERE `tahakkuk_id` = ?", id);
        // Allocation rows pointing at these debts go first, then the lines are unlinked, then the
        // debts are deleted; the tahsilat rows themselves stay and are reallocated below.
        db.Sorgu("DELETE FROM `tahsilat_kalem` WHERE `borc_id` IN (SELECT `id` FROM `borc` WHERE `tahakkuk_id` = ?)", id);
        db.Sorgu("UPDATE `tahakkuk_kalem` SET `borc_id` = NULL WHERE `tahakkuk_id` = ?", id);
        db.Sorgu("DELETE FROM `borc` WHERE `tahakkuk_id` = ?", id);
        // Each rebuild spreads the kept payments over the unit's remaining debts, and whatever is
        // left goes to advance.
        foreach (long bid in bolumler) MahsupYenile(app, bid);
    }

    /// <summary>
    /// Runs after save with the previous record, which is null for a new one. Debts are created
    /// only on the change into onaylandi and removed only on the change from onaylandi to iptal;
    /// cancelling a draft only drops the source links.
    /// </summary>
    public static void TahakkukSonra(Uygulama app, Kayit t, Kayit eski)
    {
        string eskiDurum = eski?.MetinVeyaNull("durum"); long id = t.Id;
        string d = t.Metin("durum");
        if (d == "onaylandi" && eskiDurum != "onaylandi") TahakkukBorclandir(app, t);
        else if (d == "iptal" && eskiDurum == "onaylandi") TahakkukGeriAl(app, t);
        // The early return keeps a cancelled accrual from linking its source records again below.
        if (d == "iptal")
        {
            // İptal: gider ve ısınma dönemi bağları çözülür, dönem yeniden hesaplanmış duruma döner.
            app.Db.Sorgu("UPDATE `gider` SET `tahakkuk_id` = NULL WHERE `tahakkuk_id` = ?", id);
            app.Db.Sorgu("UPDATE `isinma_donemi` SET `tahakkuk_id` = NULL, `durum` = 'hesaplandi' WHERE `tahakkuk_id` = ?", id);
            return;
        }
        // Bağlar: kaynak kayıt tahakkuku gösterir.
        if (!t.Bos("gider_id")) app.Db.Guncelle("gider", new Kayit { ["tahakkuk_id"] = id }, t.Tam("gider_id"));
        // The source heating period is marked tahakkuk_edildi and points back here; cancelling
        // resets it to hesaplandi.
        if (!t.Bos("isinma_donemi_id")) app.Db.Guncelle("isinma_donemi", new Kayit { ["tahakkuk_id"] = id, ["durum"] = "tahakkuk_edildi" }, t.Tam("isinma_donemi_id"));
    }

    /// <summary>
    /// Runs before save and returns the record to store, or throws Hata to reject it. The checks
    /// use the status the form sent against the stored one.
    /// </summary>
    public static Kayit TahakkukOnce(Uygulama app, Kayit t, Kayit eski, List<Kayit> kalemler)
    {
        // Kalemlerin imzası: {bağımsız bölüm: tutar} listesi.
        string Imza(IEnumerable<Kayit> liste)
            => string.Join("|", liste.Select(h => h.Tam("bagimsiz_bolum_id").ToString(Inv) + ":" + TutarNokta(h.Ondalik("tutar"))));
        // Kaynak kayıt bağları ve onay bilgisi, formdan gelmese de eski kayıttan korunur.
        t = Koru(t, eski, new[] { "isletme_projesi_id", "gider_id", "isinma_donemi_id" }, "tahakkuk_kaynak");
        t = Koru(t, eski, new[] { "onaylayan", "onay_tarihi" }, "tahakkuk_onaylayan");
        t["donem"] = DonemCoz(t.MetinVeyaNull("donem"), t.MetinVeyaNull("vade_tarihi"));
        // Durum geçişleri: iptalden ya da onaydan taslağa dönüş yoktur.
        string durum = t["durum"] == null ? "taslak" : t.Metin("durum"), eskiDurum = eski?.MetinVeyaNull("durum");
        // Allowed moves: iptal stays iptal, and onaylandi may go to iptal but never back to
        // taslak.
        if (eskiDurum == "iptal" && durum != "iptal")
            throw new Hata("İptal edilmiş tahakkuk yeniden açılamaz; yeni tahakkuk oluşturun.");
        if (eskiDurum == "onaylandi" && durum == "taslak")
            throw new Hata("Onaylanmış tahakkuk taslağa döndürülemez; gerekirse iptal edin.");
        // Runs only when lines were submitted; eski is non-null here because eskiDurum was read
        // from it.
        if (kalemler != null && (eskiDurum == "onaylandi" || eskiDurum == "iptal")
            && Imza(app.Kalemler("tahakkuk", eski.Id)) != Imza(kalemler))
            throw new Hata("Onaylanmış ya da iptal edilmiş tahakkukun satırları değiştirilemez.");
        // Mükerrer koruması: aynı site + dönem + tür için iptal dışı tahakkuk varsa engelle.
        // Düzenlemede kaydın kendisi kendini engellemez.
        long siteId = t.Tam("site_id");
        // Cancelled records and records without a site skip the duplicate check; passing eski?.Id
        // keeps an edited record from matching itself.
        if (durum != "iptal" && siteId != 0)
        {
            var mevcut = MukerrerTahakkuk(app, siteId, t.Metin("donem"), t.Metin("tur"), eski?.Id);
            if (mevcut != null)
                throw new Hata(DonemAdi(t.Metin("donem")) + " dönemi için bu sitede zaten aidat tahakkuku var ("
                    + mevcut.Metin("tahakkuk_no") + "). Mükerrer tahakkuk yapılamaz.");
        }
        // The approver and time are stamped only on the first approval; saves that stay approved
        // keep the values carried over by Koru.
        if (durum == "onaylandi" && eskiDurum != "onaylandi")
        {
            if (!OnayYetkili(app)) throw new Hata("Tahakkuk onayı site yöneticisi yetkisindedir. Tahakkuku taslak olarak kaydedin.");
            t["onaylayan"] = app.Kimlik.Kullanici?.Id;
            t["onay_tarihi"] = Tr.Simdi();
        }
        // Borçlarına tahsilat bağlanmış onaylı tahakkuk, zorla iptal bayrağı olmadan iptal edilemez.
        if (durum == "iptal" && eskiDurum == "onaylandi" && !Bayrak("tahakkuk_zorla_iptal"))
        {
            // Amounts up to 0.004 count as rounding leftovers, so only a real payment blocks the
            // cancellation.
            decimal odenmis = app.Db.DegerOndalik("SELECT COALESCE(SUM(`odenen`),0) FROM `borc` WHERE `tahakkuk_id` = ?", eski.Id);
            if (odenmis > 0.004m) throw new Hata("Bu tahakkukun borçlarına " + Tr.ParaBicim(odenmis, "₺") + " tahsilat bağlanmış; iptal edilemez. (İşlem ekranından \"ödemeler avansa geçsin\" onayıyla iptal edebilirsiniz.)");
        }
        return t;
    }

    // ---- Gecikme tazminatı (KMK m.20) + mahsuplaşma ----
    public static SiteKurali SiteKural(Uygulama app, long siteId)
    {
        var s = siteId != 0 ? app.Db.Satir("SELECT `gecikme_orani`, `gecikme_esasi`, `mahsup_sirasi` FROM `site` WHERE `id` = ?", siteId) : null;
        // The monthly rate is clamped to 0–5, and a missing value means 5; for example 7 gives 5
        // and -1 gives 0.
        decimal oran = Math.Min(5m, Math.Max(0m, s?["gecikme_orani"] == null ? 5m : s.Ondalik("gecikme_orani")));
        string esas = Ya(s?["gecikme_esasi"] == null ? "gunluk_basit" : s.Metin("gecikme_esasi"), "gunluk_basit");
        // Any stored order other than once_anapara, including a missing one, means compensation is
        // paid first.
        bool once = Ya(s?["mahsup_sirasi"] == null ? "once_tazminat" : s.Metin("mahsup_sirasi"), "once_tazminat") != "once_anapara";
        return new SiteKurali(oran, esas, once);
    }

    /// <summary>Kalan anaparaya vade (ya da başlangıç) ile bitiş arasında aylık oranla tazminat:
    /// günlük basit (gün/30) ya da tam ay blokları.</summary>
    public static decimal Tazminat(decimal kalan, string vade, string bas, string bit, decimal oran, string esas = "gunluk_basit")
    {
        // No principal or no rate means no compensation.
        if (kalan <= 0m || oran <= 0m) return 0m;
        oran = Math.Min(oran, 5m);                          // aylık %5 tavanı
        // The start is the later of the due date and bas; only the first ten characters are
        // compared, ordinally.
        string v = Gun10(vade), b = Gun10(bas); bas = string.CompareOrdinal(b, v) >= 0 ? b : v; bit = Gun10(bit);
        // If the end is not after the start, there is nothing to add.
        if (string.CompareOrdinal(bit, bas) <= 0) return 0m;
        if (esas == "tam_ay")
        {
            // In full-month mode, started 30-day blocks are counted from the due date. If GunFarki
            // gives 20 to the start and 65 to the end, that is ceil(65/30)=3 minus ceil(20/30)=1,
            // so 2 months; 1000 at 5% gives 100.
            int t0 = Math.Max(0, Tr.GunFarki(vade, bas)), t1 = Math.Max(0, Tr.GunFarki(vade, bit));
            return kalan * oran / 100m * Math.Max(0, (int)Math.Ceiling(t1 / 30m) - (int)Math.Ceiling(t0 / 30m));
        }
        // In daily mode the charge is pro rata over 30-day months: 1000 at 5% over a GunFarki of
        // 45 gives 1000·0.05·45/30 = 75.
        return kalan * oran / 100m * Tr.GunFarki(bas, bit) / 30m;
    }

    /// <summary>Tarih-saat değerini ilk 10 karaktere (tarih kısmına) indirir.</summary>
    public static string Gun10(string t) => string.IsNullOrEmpty(t) ? "" : (t.Length <= 10 ? t : t[..10]);

    /// <summary>Borcun verilen tarihe kadar biriken ödenmemiş tazminatı (veritabanına yazmaz).</summary>
    public static decimal BorcTazminat(Kayit b, SiteKurali kural, string tarih = null)
    {
        tarih ??= Tr.Bugun();
        // New accrual starts where the last stored accrual stopped, or at the due date if there is
        // none.
        string son = !b.Bos("tazminat_son") ? b.Metin("tazminat_son") : b.Metin("vade_tarihi");
        decimal yeni = Tazminat(b.Ondalik("kalan"), b.Metin("vade_tarihi"), son, tarih, kural.Oran, kural.Esas);
        // Stored accrued amount plus the new accrual up to tarih, minus what was paid, rounded and
        // never below zero.
        return Math.Max(0m, Yuvarla(b.Ondalik("tazminat_birikmis") + yeni - b.Ondalik("tazminat_odenen"), 2));
    }

    public static void MahsupIste(Uygulama app, long? bolumId)
    {
        // A null or zero unit id does nothing.
        if (bolumId == null || bolumId == 0) return;
        if (Bayrak("mahsup_ertele")) { MahsupKuyrugu(bolumId); return; }
        MahsupYenile(app, bolumId.Value);
    }

    /// <summary>Ertelenen mahsup yenilemeleri için bölüm kuyruğu (thread'e özgü, TopluMahsup boşaltır).</summary>
    [ThreadStatic] private static List<long>? _mahsupKuyrugu;

    /// <summary>
    /// Adds the id once, ignoring null, non-positive and repeated ids. It returns a copy, so the
    /// caller can loop over it after the list is cleared.
    /// </summary>
    public static List<long> MahsupKuyrugu(long? ekle = null, bool bosalt = false)
    {
        var k = _mahsupKuyrugu ??= new List<long>();
        if (ekle is > 0 && !k.Contains(ekle.Value)) k.Add(ekle.Value);
        var anlik = k.ToList();
        if (bosalt) k.Clear();
        return anlik;
    }

    /// <summary>
    /// Calls nest. Each call saves the outer flag and restores it, and only the outermost call (ic
    /// false) drains the queue. On an exception the queue is dropped without any rebuild and the
    /// exception is rethrown.
    /// </summary>
    public static T TopluMahsup<T>(Uygulama app, Func<T> fn)
    {
        bool ic = Bayrak("mahsup_ertele");
        Bayrak("mahsup_ertele", true);
        T sonuc;
        try { sonuc = fn(); }
        catch { Bayrak("mahsup_ertele", ic); if (!ic) MahsupKuyrugu(null, true); throw; }
        // The flag is restored before draining, so the rebuilds run right away and are not queued
        // again.
        Bayrak("mahsup_ertele", ic);
        if (!ic) foreach (long id in MahsupKuyrugu(null, true)) MahsupYenile(app, id);   // ertelenen bölümler en dışta yenilenir
        return sonuc;
    }

    public static void TopluMahsup(Uygulama app, Action fn)
        => TopluMahsup(app, () => { fn(); return 0; });

    /// <summary>Bir bağımsız bölümün tüm tahsilat dağılımını tarih sırasıyla baştan kurar.</summary>
    public static void MahsupYenile(Uygulama app, long bolumId)
    {
        var db = app.Db;
        var b = db.Satir("SELECT `id`, `site_id` FROM `bagimsiz_bolum` WHERE `id` = ?", bolumId);
        if (b == null) return;
        var kural = SiteKural(app, b.Tam("site_id"));
        // Debts are ordered by due date, then id, and this order sets payment priority. Each
        // starts at its full amount, so stored kalan values are ignored and rebuilt by replaying
        // every payment.
        var borclar = new OrderedDictionary<long, BorcDurumu>();
        foreach (var r in db.Satirlar("SELECT * FROM `borc` WHERE `bagimsiz_bolum_id` = ? ORDER BY `vade_tarihi`, `id`", bolumId))
            borclar[r.Id] = new BorcDurumu { Kayit = r, Kalan = Yuvarla(r.Ondalik("tutar"), 2), Son = r.Metin("vade_tarihi"), Kisi = r.Tam("kisi_id") };
        // Compensation is added only when a payment reaches the debt. It is worked out on the
        // principal left before that payment, from Son to the payment date, and then Son moves
        // forward.
        void Isle(BorcDurumu borc, string tarih)
        {
            // Tazminat, son işlem tarihinden bu tahsilata kadar kalan anapara üzerinden birikir.
            if (borc.Kalan <= 0m || string.CompareOrdinal(tarih, borc.Son) <= 0) return;
            borc.Birikmis += Yuvarla(Tazminat(borc.Kalan, borc.Kayit.Metin("vade_tarihi"), borc.Son, tarih, kural.Oran, kural.Esas), 2);
            borc.Son = tarih;
        }
        // All allocation rows for the unit are deleted and rebuilt below.
        db.Sorgu("DELETE FROM `tahsilat_kalem` WHERE `bagimsiz_bolum_id` = ?", bolumId);
        string olus = Tr.Simdi();
        foreach (var t in db.Satirlar("SELECT * FROM `tahsilat` WHERE `bagimsiz_bolum_id` = ? ORDER BY `tarih`, `id`", bolumId))
        {
            // A cancelled payment is still replayed with zero money, so its stored totals are
            // rewritten to zero.
            decimal para = t.Tam("iptal") == 1 ? 0m : Yuvarla(t.Ondalik("tutar"), 2);
            string tarih = Gun10(t.Metin("tarih"));
            // Person scope needs both kapsam kisi and a kisi_id; otherwise every debt of the unit
            // can take the payment.
            bool kisiKapsam = (t["kapsam"] == null ? "bolum" : t.Metin("kapsam")) == "kisi" && !t.Bos("kisi_id");
            // Candidates are taken before this payment is applied: debts with principal, or with
            // unpaid compensation, above 0.004.
            var adaylar = borclar.Where(kv => (kv.Value.Kalan > .004m || kv.Value.Birikmis - kv.Value.TazOdenen > .004m) && (!kisiKapsam || kv.Value.Kisi == t.Tam("kisi_id"))).ToList();
            var dagilim = new OrderedDictionary<long, (decimal ana, decimal taz)>();
            void AnaparaKapat(long bid, BorcDurumu borc)
            {
                decimal ap = Math.Min(borc.Kalan, para);
                if (ap <= .004m) return;
                borc.Kalan -= ap; para -= ap;
                var d = dagilim.GetValueOrDefault(bid);
                dagilim[bid] = (d.ana + ap, d.taz);
            }
            void TazminatKapat(long bid, BorcDurumu borc)
            {
                decimal tz = Math.Min(borc.Birikmis - borc.TazOdenen, para);
                if (tz <= .004m) return;
                borc.TazOdenen += tz; para -= tz;
                var d = dagilim.GetValueOrDefault(bid);
                dagilim[bid] = (d.ana, d.taz + tz);
            }
            // With 1000 paid, debt A (800 principal, 40 accrued) and debt B (500 principal) get: A
            // 40 compensation and 800 principal, then B 160 principal.
            if (kural.OnceTazminat)
            {
                // Önce tazminat: her borçta önce birikmiş tazminat, sonra anapara kapatılır.
                foreach (var (bid, borc) in adaylar)
                { if (para <= .004m) break; Isle(borc, tarih); TazminatKapat(bid, borc); if (para > .004m) AnaparaKapat(bid, borc); }
            }
            else
            {
                // Principal is cleared across all candidates before any compensation. In the
                // second loop Isle does nothing for debts already brought to this date.
                foreach (var (bid, borc) in adaylar)
                { if (para <= .004m) break; Isle(borc, tarih); AnaparaKapat(bid, borc); }
                foreach (var (bid, borc) in adaylar)
                { if (para <= .004m) break; Isle(borc, tarih); TazminatKapat(bid, borc); }
            }
            // Whatever remains in para after both passes is recorded as avansa_aktarilan.
            decimal toplamAna = 0m, toplamTaz = 0m;
            foreach (var (bid, v) in dagilim)
            {
                decimal ana = Yuvarla(v.ana, 2), taz = Yuvarla(v.taz, 2); toplamAna += ana; toplamTaz += taz;
                db.Ekle("tahsilat_kalem", new Kayit { ["tahsilat_id"] = t.Id, ["borc_id"] = bid,
                    ["bagimsiz_bolum_id"] = bolumId, ["tarih"] = tarih, ["kapatilan_anapara"] = ana,
                    ["kapatilan_tazminat"] = taz, ["olusturma"] = olus, ["guncelleme"] = olus });
            }
            var toplamlar = new Kayit { ["kapatilan_anapara"] = Yuvarla(toplamAna, 2), ["kapatilan_tazminat"] = Yuvarla(toplamTaz, 2),
                ["avansa_aktarilan"] = Yuvarla(Math.Max(0m, para), 2) };
            // The tahsilat row is rewritten only when a total moved by more than 0.001 or the
            // advance field was never set.
            if (Math.Abs(t.Ondalik("kapatilan_anapara") - toplamAna) > 1e-3m || Math.Abs(t.Ondalik("kapatilan_tazminat") - toplamTaz) > 1e-3m
                || Math.Abs(t.Ondalik("avansa_aktarilan") - toplamlar.Ondalik("avansa_aktarilan")) > 1e-3m || t["avansa_aktarilan"] == null)
                db.Guncelle("tahsilat", toplamlar, t.Id);                 // yalnız değiştiyse yazılır
        }
        foreach (var (bid, borc) in borclar)
        {
            var k = borc.Kayit;
            decimal tutar = Yuvarla(k.Ondalik("tutar"), 2);
            // The paid amount is derived from the full amount minus what is left; for example 1000
            // with 250 left gives 750, and the status becomes kismi.
            decimal kalan = Math.Max(0m, Yuvarla(borc.Kalan, 2)), odenen = Yuvarla(tutar - kalan, 2);
            string durum = kalan <= .004m ? "kapandi" : odenen > .004m ? "kismi" : "acik";
            // tazminat_son is stored only when accrual moved past the due date; otherwise it is
            // written as NULL.
            string son = borc.Son != k.Metin("vade_tarihi") ? borc.Son : null;
            // Yazmadan önce karşılaştır: değişmeyen borç yeniden yazılmaz.
            var tutarlar = new[]
            {
                ("odenen", odenen), ("kalan", kalan), ("tazminat_odenen", Yuvarla(borc.TazOdenen, 2)),
                ("tazminat_birikmis", Yuvarla(borc.Birikmis, 2))
            };
            // The debt is skipped only if every amount, the accrual date and the status match what
            // is stored.
            if (!tutarlar.Any(o => k[o.Item1] == null || Math.Abs(k.Ondalik(o.Item1) - o.Item2) > 1e-3m)
                && M(k["tazminat_son"]) == (son ?? "") && M(k["durum"]) == durum) continue;
            var sonuc = new Kayit();
            foreach (var (alan, deger) in tutarlar) sonuc[alan] = deger;
            sonuc["tazminat_son"] = son; sonuc["durum"] = durum;     // null → NULL
            db.Guncelle("borc", sonuc, bid);
        }
    }

    public static BolumOzeti BolumOzet(Uygulama app, long bolumId, long? kisiId = null, string tarih = null)
    {
        tarih ??= Tr.Bugun();
        var db = app.Db;
        var kural = SiteKural(app, db.DegerTam("SELECT `site_id` FROM `bagimsiz_bolum` WHERE `id` = ?", bolumId));
        // Only debts still carrying principal or unpaid compensation are read, in due-date order.
        string sql = "SELECT * FROM `borc` WHERE `bagimsiz_bolum_id` = ? AND (`kalan` > 0.004 OR `tazminat_birikmis` - `tazminat_odenen` > 0.004)";
        var p = new List<object> { bolumId };
        if (kisiId != null && kisiId > 0) { sql += " AND `kisi_id` = ?"; p.Add(kisiId.Value); }
        var o = new BolumOzeti();
        foreach (var k in db.Satirlar(sql + " ORDER BY `vade_tarihi`, `id`", p.ToArray()))
        {
            decimal kalan = k.Ondalik("kalan");
            if (kalan > .004m)
            {
                o.Anapara += kalan; o.AcikBorc++;
                // Past due means a due date strictly before tarih; because of the ordering, the
                // first such debt gives EnEskiVade.
                if (string.CompareOrdinal(k.Metin("vade_tarihi"), tarih) < 0)
                {
                    o.VadesiGecen += kalan; o.EnEskiVade ??= k.Metin("vade_tarihi");
                    string ad = DonemAdi(k.Metin("donem")); if (!o.Donemler.Contains(ad)) o.Donemler.Add(ad);
                }
            }
            // Compensation is summed for every open row, including rows whose principal is paid
            // but whose compensation is not, and it runs up to tarih.
            o.Tazminat += BorcTazminat(k, kural, tarih);
        }
        // Kişi seçiliyse avans yalnız o kişinin tahsilatlarından hesaplanır.
        o.Avans = kisiId != null && kisiId > 0
            ? db.DegerOndalik("SELECT COALESCE(SUM(`avansa_aktarilan`),0) FROM `tahsilat` WHERE `bagimsiz_bolum_id` = ? AND `iptal` = 0 AND `kisi_id` = ?", bolumId, kisiId.Value)
            : db.DegerOndalik("SELECT COALESCE(SUM(`avansa_aktarilan`),0) FROM `tahsilat` WHERE `bagimsiz_bolum_id` = ? AND `iptal` = 0", bolumId);
        o.Anapara = Yuvarla(o.Anapara, 2); o.VadesiGecen = Yuvarla(o.VadesiGecen, 2);
        o.Tazminat = Yuvarla(o.Tazminat, 2); o.Avans = Yuvarla(o.Avans, 2);
        // Net is principal plus compensation minus advance; for example 500 + 25 - 100 gives 425.
        o.Net = Yuvarla(o.Anapara + o.Tazminat - o.Avans, 2);
        // Delay is counted from the oldest overdue due date and is zero when nothing is overdue.
        o.GecikmeGun = o.EnEskiVade != null ? Math.Max(0, Tr.GunFarki(o.EnEskiVade, tarih)) : 0;
        return o;
    }

    // ---- Ekstre ----
    public static decimal BolumBakiye(Uygulama app, long bolumId)
    {
        // Unlike BolumOzet, this balance leaves out compensation: it is remaining principal minus
        // advance.
        decimal borc = app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan`),0) FROM `borc` WHERE `bagimsiz_bolum_id` = ?", bolumId);
        decimal avans = app.Db.DegerOndalik("SELECT COALESCE(SUM(`avansa_aktarilan`),0) FROM `tahsilat` WHERE `bagimsiz_bolum_id` = ? AND `iptal` = 0", bolumId);
        return Yuvarla(borc - avans, 2);
    }

    /// <summary>Bölümün (isteğe bağlı olarak kişinin) ekstresi ve özeti.</summary>
    public static EkstreVerisi Ekstre(Uygulama app, long bolumId, long? kisiId = null)
    {
        var db = app.Db;
        // On the same date, sira puts the debt (1) before collected compensation (2) and the
        // payment (3); id breaks any remaining tie.
        var olaylar = new List<(string tarih, int sira, long id, EkstreSatiri satir)>();
        string kisiSarti = kisiId != null && kisiId > 0 ? " AND `kisi_id` = ?" : "";
        var parametreler = kisiId != null && kisiId > 0 ? new object[] { bolumId, kisiId.Value } : new object[] { bolumId };
        foreach (var k in db.Satirlar("SELECT * FROM `borc` WHERE `bagimsiz_bolum_id` = ?" + kisiSarti, parametreler))
            olaylar.Add((k.Metin("vade_tarihi"), 1, k.Id,
                new EkstreSatiri(k.Metin("vade_tarihi"), DonemAdi(k.Metin("donem")), k.Metin("aciklama") + (k.Metin("borclu_tipi") == "malik" ? " (malik)" : ""), k.Ondalik("tutar"), 0m, 0m, "borc", k.Id)));
        // The payment is credited in full, compensation part included, so that part is also posted
        // as a debit. For a 1000 debt paid with 1050, 50 of it compensation, the balance runs
        // 1000, 1050, 0.
        foreach (var t in db.Satirlar("SELECT * FROM `tahsilat` WHERE `bagimsiz_bolum_id` = ? AND `iptal` = 0" + kisiSarti, parametreler))
        {
            // Tahsil edilen tazminat, tahsilat tarihinde ayrı borç satırı olarak gösterilir.
            if (t.Ondalik("kapatilan_tazminat") > 0)
                olaylar.Add((t.Metin("tarih"), 2, t.Id, new EkstreSatiri(t.Metin("tarih"), t.Metin("makbuz_no"), "Gecikme tazminatı (KMK m.20)", t.Ondalik("kapatilan_tazminat"), 0m, 0m, "tazminat", t.Id)));
            string acik = "Tahsilat — " + Ya(t.Metin("aciklama"), app.Goster("tahsilat", "odeme_yolu", t["odeme_yolu"]));
            olaylar.Add((t.Metin("tarih"), 3, t.Id, new EkstreSatiri(t.Metin("tarih"), t.Metin("makbuz_no"), acik, 0m, t.Ondalik("tutar"), 0m, "tahsilat", t.Id)));
        }
        decimal bakiye = 0m;
        var sonuc = new List<EkstreSatiri>();
        // The running balance is rounded at each step, and the summary below comes from BolumOzet
        // as of today.
        foreach (var o in olaylar.OrderBy(x => x.tarih, StringComparer.Ordinal).ThenBy(x => x.sira).ThenBy(x => x.id))
        { bakiye = Yuvarla(bakiye + o.satir.Borc - o.satir.Alacak, 2); sonuc.Add(o.satir with { Bakiye = bakiye }); }
        // Özet tek kaynaktan: BolumOzet.
        return new EkstreVerisi(sonuc, BolumOzet(app, bolumId, kisiId));
    }
}
