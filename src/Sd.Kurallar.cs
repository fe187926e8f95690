/*
 * Holds the save-time rules for the site ledger's record types. Each *Once method takes the
 * incoming record k and the stored version eski (null when there is none), fills derived fields,
 * and rejects the save by throwing Hata. Each *Sonra method runs after a save to cascade updates,
 * write log entries or raise notifications. All reads and writes go through app.Db. For bank
 * movements, HareketOnce builds a site context with EslesmeBaglam and scores it with
 * EslesmePuanla, which relies on BlokKapiGecer and AdGecer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CY.Veri;

namespace SiteDefter;

/// <summary>
/// Siteye özel doğrulama, otomasyon ve yan etki kuralları.
/// - *Once  : kayıttan önce çalışır ve alanları doğrular / dönüştürür
/// - *Sonra : kayıt yapıldıktan sonra çalışır
/// Hata fırlatmak için CY.Veri.Hata kullanılır.
/// </summary>
public static partial class Sd {
    // ===================== SİTE =====================

    /// <summary>Site kodu ya da payda değişirse bölümlerin ödeme kodu, adı ve arsa oranı yeniden hesaplanır.</summary>
    public static void SiteSonra(Uygulama app, Kayit k, Kayit? eski) {
        // Returns on insert, or when neither the site code nor the share denominator changed,
        // because only those two inputs feed the unit fields rewritten below.
        if (eski is null || (eski.Metin("kod") == k.Metin("kod") && eski.Tam("arsa_payi_payda") == k.Tam("arsa_payi_payda")))
            return;
        // Clamped to at least 1 so the ratio division below cannot divide by zero; a stored 0 or
        // negative denominator is treated as 1.
        var payda = Math.Max(1, k.Tam("arsa_payi_payda"));
        // Each unit returned for this site gets its payment code, name, denominator and ratio
        // rewritten, one update per unit.
        foreach (var b in Bolumler(app, k.Id, false))
            app.Db.Guncelle("bagimsiz_bolum", new Kayit {
                ["odeme_kodu"] = OdemeKodu(k.Metin("kod"), b.MetinVeyaNull("blok"), b.MetinVeyaNull("kapi_no")),
                ["ad"] = BolumAdi(b, k.Metin("kod")),
                ["arsa_payi_payda"] = payda,
                ["arsa_orani"] = Yuvarla(b.Ondalik("arsa_payi") / payda * 100, 4)
            }, b.Id);
        // Called once after the loop rather than once per unit update.
        app.Motor.OnbellekTemizle();
    }

    // ===================== BÖLÜM =====================

    public static Kayit BolumOnce(Uygulama app, Kayit k, Kayit? eski) {
        // Ödeme kodu elle yazılmaz; site kodu, blok ve kapı numarasından türetilir.
        k = Koru(k, eski, new[] { "odeme_kodu" }, "bolum_kod");
        // With no site the unit is still normalised below, but the duplicate check, denominator,
        // ratio, payment code and name are skipped.
        var site = k.Bos("site_id") ? null : app.Db.Satir("SELECT * FROM `site` WHERE `id` = ?", k.Tam("site_id"));
        // The block is uppercased with Turkish casing and trimmed; an empty result is stored as
        // null on the next line, so blockless units consistently hold null.
        var blok = Tr.TrBuyuk(M(k["blok"])).Trim();
        k["blok"] = Dolu(blok) ? blok : null;
        k["kapi_no"] = M(k["kapi_no"]).Trim();
        // kapi_sira is a numeric sort key built from the first run of digits in the door number,
        // used by the ORDER BY in KisiBolumMetni. For example "B-12A" gives 12, and a door with no
        // digits gives 0.
        var m = Regex.Match(k.Metin("kapi_no"), @"[0-9]+");
        // Only the first 18 digits are parsed, so long.Parse always fits in Int64, whose largest
        // value has 19 digits.
        k["kapi_sira"] = m.Success ? long.Parse(m.Value.Length > 18 ? m.Value[..18] : m.Value, Inv) : 0L;
        // Exemption rate is forced into 0..100; for example 150 becomes 100 and -5 becomes 0.
        k["muaf_oran"] = Math.Min(100, Math.Max(0, k.Ondalik("muaf_oran")));
        // An empty occupant gives "bos" and is checked first. An occupant equal to the owner gives
        // "malik_oturuyor", and any other occupant gives "kiracida".
        k["kullanim"] = k.Bos("oturan_id") ? "bos" : k.Tam("oturan_id") == k.Tam("malik_id") ? "malik_oturuyor" : "kiracida";
        // Without a site, none of the site-dependent steps below run.
        if (site is null) return k;
        // The denominator is always copied from the site on save, so a value typed on the unit is
        // overwritten.
        k["arsa_payi_payda"] = Math.Max(1, site.Tam("arsa_payi_payda"));
        // Same formula as SiteSonra: share 25 with denominator 1000 gives 25 / 1000 * 100 = 2.5000
        // percent.
        k["arsa_orani"] = Yuvarla(k.Ondalik("arsa_payi") / k.Tam("arsa_payi_payda") * 100, 4);
        // Units with an empty door number skip the duplicate check, so several of them can exist
        // in one block.
        if (k.Metin("kapi_no").Length > 0) {
            // COALESCE treats a stored null block as an empty string in the comparison.
            var sql = "SELECT `ad` FROM `bagimsiz_bolum` WHERE `site_id` = ? AND COALESCE(`blok`, '') = ? AND `kapi_no` = ?";
            var prm = new List<object?> { site.Id, M(k["blok"]), k.Metin("kapi_no") };
            // On update the row itself is excluded, otherwise re-saving an unchanged unit would
            // collide with its own row.
            if (eski is not null) { sql += " AND `id` <> ?"; prm.Add(eski.Id); }
            var mevcut = app.Db.DegerMetin(sql, prm.ToArray());
            // The message names the existing unit so the user can find the clash.
            if (mevcut is not null && mevcut.Length > 0)
                throw new Hata("Bu sitede aynı blok ve kapı numarasıyla bir bölüm zaten kayıtlı: " + mevcut);
        }
        // Payment code and name are derived last, from the block and door number already
        // normalised above.
        k["odeme_kodu"] = OdemeKodu(site.Metin("kod"), k.MetinVeyaNull("blok"), k.Metin("kapi_no"));
        k["ad"] = BolumAdi(k, site.Metin("kod"));
        return k;
    }

    /// <summary>Bölüm kullanıcısı değişirse işlem kaydı düşülür ve eski kullanıcının açık borcu bildirilir.</summary>
    public static void BolumSonra(Uygulama app, Kayit k, Kayit? eski) {
        // Returns on insert, when there was no previous occupant, when the occupant did not
        // change, or when the previous occupant is the current owner. The last case compares the
        // old occupant with the new owner id.
        if (eski is null || eski.Bos("oturan_id") || eski.Tam("oturan_id") == k.Tam("oturan_id") || eski.Tam("oturan_id") == k.Tam("malik_id")) return;
        var eskiKisi = eski.Tam("oturan_id");
        // Sums only this person's open debts on this unit; remainders of 0.004 or less are ignored
        // as rounding leftovers.
        var acikBorc = app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan`),0) FROM `borc` WHERE `bagimsiz_bolum_id` = ? AND `kisi_id` = ? AND `kalan` > 0.004", k.Id, eskiKisi);
        // The open-debt suffix is appended to the log text only when the sum is positive.
        app.KayitEkle("guncelle", "bagimsiz_bolum", k.Id, "Kullanıcı değişti: " + KisiAdi(app, eskiKisi) + " → " + Ya(KisiAdi(app, k["oturan_id"]), "boş") + (acikBorc > 0 ? " · eski kullanıcının açık borcu " + Tr.ParaBicim(acikBorc, "₺") : ""));
        if (acikBorc > 0) {
            // Bölümün kullanıcılığı değişince eski kullanıcının açık borcu otomatik devredilmez: eski kişi ödemeden çıkmış olabilir
            // ve yeni kullanıcı borcu üstlenmek zorunda değildir. Yöneticiye bilgi verilir; isterse devir yapar.
            app.Bildir("uyari", KisiAdi(app, eskiKisi) + " adına bu bölümde " + Tr.ParaBicim(acikBorc, "₺") + " açık borç kaldı. \"Kiracı çıkışı / borç devri\" ekranından eski kullanıcıda bırakabilir ya da malike devredebilirsiniz.");
        }
    }

    // ===================== KİŞİ =====================

    /// <summary>KVKK aydınlatma onayının alındığı tarih damgalanır; kayıtlı IBAN'lar tekilleştirilir.</summary>
    public static Kayit KisiOnce(Kayit k, Kayit? eski) {
        // When consent is set, the earlier timestamp is kept only if the stored record already had
        // both consent and a date; otherwise it is stamped now. Clearing consent clears the date,
        // so re-ticking it later gives a new timestamp.
        if (!k.Bos("kvkk_aydinlatma"))
            k["kvkk_tarih"] = eski is not null && !eski.Bos("kvkk_aydinlatma") && !eski.Bos("kvkk_tarih") ? eski["kvkk_tarih"] : Tr.Simdi();
        else k["kvkk_tarih"] = null;
        // Duplicates are removed with exact ordinal comparison, keeping first-occurrence order. An
        // empty list after parsing is stored as null rather than an empty string.
        if (!k.Bos("kayitli_ibanlar")) {
            var tekil = IbanListesi(k.Metin("kayitli_ibanlar")).Distinct(StringComparer.Ordinal).ToList();
            k["kayitli_ibanlar"] = tekil.Count > 0 ? string.Join("\n", tekil) : null;
        }
        return k;
    }

    /// <summary>Kişinin malik/kullanıcı olduğu bölümler, listelerde görünen (bilgi amaçlı) sütun.</summary>
    public static string KisiBolumMetni(Uygulama app, long kisiId) {
        // Lists units where the person is owner or occupant, ordered by site, block and numeric
        // door order. The " (kullanıcı)" suffix is added only when the person is not the owner, so
        // an owner who also lives there shows no suffix.
        return string.Join(", ", app.Db.Satirlar("SELECT `ad`, `malik_id`, `oturan_id` FROM `bagimsiz_bolum` WHERE `malik_id` = ? OR `oturan_id` = ? ORDER BY `site_id`, `blok`, `kapi_sira`", kisiId, kisiId)
            .Select(b => b.Metin("ad") + (b.Tam("malik_id") == kisiId ? "" : " (kullanıcı)")));
    }

    // ===================== İŞLETME PROJESİ =====================

    /// <summary>Dönem tutarlılığı ve itiraz süresi göstergesi (m. 37 IV, m. 38).</summary>
    public static Kayit ProjeOnce(Uygulama app, Kayit k, Kayit? eski) {
        // Dates are compared as ordinal strings, which orders correctly only for fixed-width,
        // year-first date text.
        if (!k.Bos("baslangic") && !k.Bos("bitis") && string.CompareOrdinal(k.Metin("bitis"), k.Metin("baslangic")) < 0)
            throw new Hata("Dönem sonu, dönem başından önce olamaz.");
        // The finalisation date is the notification date plus 7 days and is recomputed on every
        // save; removing the notification date clears it.
        k["kesinlesme_tarihi"] = k.Bos("teblig_tarihi") ? null : Tr.TarihEkle(k.Metin("teblig_tarihi"), 7, "day");
        // A null status is treated as "taslak" for the checks below but is not written back.
        var durum = k["durum"] is null ? "taslak" : k.Metin("durum");
        var kesinlesme = k.MetinVeyaNull("kesinlesme_tarihi");
        var bugun = Tr.Bugun();
        // Durum / tebliğ tutarlılığı (m. 37).
        var eskiDurum = eski?.Metin("durum") ?? "";
        // Both notified and finalised states require a notification date.
        if ((durum == "teblig_edildi" || durum == "kesinlesti") && k.Bos("teblig_tarihi"))
            throw new Hata("Tebliğ edildi / kesinleşti durumu için tebliğ tarihini girin (KMK m.37).");
        // (1) "kesinlesti" + henüz dolmamış itiraz süresi → m. 38 itiraz süresi erken kapanamaz.
        if (durum == "kesinlesti" && Dolu(kesinlesme) && string.CompareOrdinal(kesinlesme, bugun) > 0 && eskiDurum != "kesinlesti")
            throw new Hata("Tebliğden itibaren 7 günlük itiraz süresi " + Tr.TarihBicim(kesinlesme) + " tarihinde doluyor; bu tarihten önce proje kesinleşmiş sayılamaz.");
        // (2) "teblig_edildi" + dolmuş süre + itiraz notu yok → "kesinlesti"ye yükselt (m. 38; kullanıcı manuel yapmak zorunda bırakılmaz).
        if (durum == "teblig_edildi" && Dolu(kesinlesme) && string.CompareOrdinal(kesinlesme, bugun) < 0 && M(k["itiraz_notu"]).Trim().Length == 0) {
            // Only the field changes; the local durum stays "teblig_edildi", so check (3) below
            // cannot fire on this same save. With notification on day D the deadline is D+7, and
            // because the comparison is strict the promotion happens from D+8 on.
            k["durum"] = "kesinlesti";
            app.Bildir("bilgi", "İtiraz süresi dolduğu ve itiraz kaydı olmadığı için işletme projesi \"kesinleşti\" durumuna alındı.");
        }
        // (3) İtiraz kaydı olan proje kesinleştirilirse kullanıcı uyarılır.
        if (durum == "kesinlesti" && M(k["itiraz_notu"]).Trim().Length > 0 && eskiDurum == "itiraz_var")
            app.Bildir("uyari", "İtiraz kaydı olan proje kesinleşti yapıldı; mahkeme / kurul kararını belge olarak ekleyin.");
        // Later saves re-run these checks against the promoted status.
        return k;
    }

    // ===================== BORÇ & TAHSİLAT =====================

    /// <summary>Borç kartı tutarlılığı. Tahakkuktan gelen borcun tutarı değiştirilemez.</summary>
    public static Kayit BorcOnce(Uygulama app, Kayit k, Kayit? eski) {
        // Runs twice with different keys because each key covers its own set of protected fields.
        k = Koru(k, eski, new[] { "tahakkuk_id" }, "tahakkuk_borc");
        k = Koru(k, eski, new[] { "odenen", "tazminat_odenen", "tazminat_birikmis", "tazminat_son", "son_bildirim" }, "mahsup");
        // Payment and compensation figures are rounded to 2 decimals before the status is derived
        // from them.
        foreach (var a in new[] { "odenen", "tazminat_odenen", "tazminat_birikmis" }) k[a] = Yuvarla(k.Ondalik(a), 2);
        // When the debt names a unit, the site always follows the unit. The debtor is filled from
        // the unit only if none was given, using the debtor type, which defaults to "kullanici".
        var bolum = k.Bos("bagimsiz_bolum_id") ? null : app.Db.Satir("SELECT * FROM `bagimsiz_bolum` WHERE `id` = ?", k.Tam("bagimsiz_bolum_id"));
        if (bolum is not null) {
            k["site_id"] = bolum.Tam("site_id");
            if (k.Bos("kisi_id")) k["kisi_id"] = BorcluKisi(bolum, k["borclu_tipi"] is null ? "kullanici" : k.Metin("borclu_tipi"));
        }
        // The period is resolved from the given period and the due date.
        k["donem"] = DonemCoz(k.MetinVeyaNull("donem"), k.MetinVeyaNull("vade_tarihi"));
        // Differences of 0.004 or less are tolerated: 100.00 to 100.003 passes, 100.00 to 100.01
        // is rejected. The check applies only when the stored debt came from an accrual.
        if (eski is not null && !eski.Bos("tahakkuk_id") && Math.Abs(k.Ondalik("tutar") - eski.Ondalik("tutar")) > 0.004m)
            throw new Hata("Tahakkuktan gelen borcun tutarı değiştirilemez; tahakkuku iptal edip yeniden oluşturun.");
        var odenen = k.Ondalik("odenen");
        var kalan = Yuvarla(k.Ondalik("tutar") - odenen, 2);
        // With amount 100, payment 100 gives "kapandi", payment 60 gives "kismi", and payment 0
        // gives "acik". Overpayment also closes. A zero-amount debt never closes; it stays "acik"
        // unless something was paid.
        k["durum"] = kalan <= 0.004m && k.Ondalik("tutar") > 0 ? "kapandi" : odenen > 0.004m ? "kismi" : "acik";
        // İhtar gönderildiyse ve tarih girilmediyse ihtar tarihi bugün olarak doldurulur.
        if ((k["icra_durumu"] is null ? "yok" : k.Metin("icra_durumu")) == "ihtar_gonderildi" && k.Bos("ihtar_tarihi")) k["ihtar_tarihi"] = Tr.Bugun();
        // The remaining amount computed above is used only for the status.
        return k;
    }

    /// <summary>
    /// Runs before a debt is deleted. It either refuses the deletion or removes the rows that refer
    /// to the debt.
    /// </summary>
    public static void BorcSilOnce(Uygulama app, Kayit k) {
        // Only debts tied to an approved accrual are protected; the refusal comes before any
        // deletion, so nothing is removed when the delete is refused.
        if (!k.Bos("tahakkuk_id") && app.Db.DegerMetin("SELECT `durum` FROM `tahakkuk` WHERE `id` = ?", k.Tam("tahakkuk_id")) == "onaylandi")
            throw new Hata("Tahakkuktan gelen borç tek başına silinemez; tahakkuku iptal edin.");
        // Collection line items for this debt are deleted outright.
        app.Db.Sorgu("DELETE FROM `tahsilat_kalem` WHERE `borc_id` = ?", k.Id);
        // Accrual lines are kept but detached, so no row still points at the deleted debt id.
        app.Db.Sorgu("UPDATE `tahakkuk_kalem` SET `borc_id` = NULL WHERE `borc_id` = ?", k.Id);
    }

    /// <summary>
    /// Tahsilatın site, kişi ve hesabı bölümden tamamlanır; hesabın bölümün sitesine ait olduğu denetlenir, iptal kayda geçer.
    /// </summary>
    public static Kayit TahsilatOnce(Uygulama app, Kayit k, Kayit? eski) {
        // The bank-movement link and the allocation totals pass through Koru with separate keys.
        k = Koru(k, eski, new[] { "banka_hareketi_id" }, "banka_bagla");
        k = Koru(k, eski, new[] { "kapatilan_anapara", "kapatilan_tazminat", "avansa_aktarilan" }, "mahsup");
        // All unit-based filling happens only when a unit is given; without one, site, person and
        // account stay as entered.
        var bolum = k.Bos("bagimsiz_bolum_id") ? null : app.Db.Satir("SELECT * FROM `bagimsiz_bolum` WHERE `id` = ?", k.Tam("bagimsiz_bolum_id"));
        if (bolum is not null) {
            k["site_id"] = bolum.Tam("site_id");
            if (k.Bos("kisi_id")) k["kisi_id"] = BorcluKisi(bolum, "kullanici");
            // With no account chosen, the site's default account for the payment method is used;
            // the method defaults to "nakit".
            if (k.Bos("hesap_id")) k["hesap_id"] = VarsayilanHesap(app, bolum.Tam("site_id"), k["odeme_yolu"] is null ? "nakit" : k.Metin("odeme_yolu"));
            // The site check runs after defaulting, so a defaulted account is checked the same way
            // as a chosen one.
            if (!k.Bos("hesap_id") && app.Db.DegerTam("SELECT `site_id` FROM `kasa_banka` WHERE `id` = ?", k.Tam("hesap_id")) != bolum.Tam("site_id"))
                throw new Hata("Seçilen kasa / banka hesabı bu bölümün sitesine ait değil.");
        }
        // An empty cancel flag clears the reason. The cancellation is logged only on the save that
        // flips the flag from empty to set, so re-saving a cancelled receipt does not log again.
        if (k.Bos("iptal")) k["iptal_nedeni"] = null;
        else if (eski is not null && eski.Bos("iptal"))
            app.KayitEkle("guncelle", "tahsilat", eski.Id, "Makbuz iptal edildi: " + eski.Metin("makbuz_no") + " — " + k.Metin("iptal_nedeni"));
        return k;
    }

    /// <summary>Banka hareketi için tekil anahtar üretilir, mükerrer hareket reddedilir ve gelen para için bölüm eşleşmesi önerilir.</summary>
    public static Kayit HareketOnce(Uygulama app, Kayit k, Kayit? eski) {
        // Links to a collection or expense are protected under the "banka_bagla" key.
        k = Koru(k, eski, new[] { "tahsilat_id", "gider_id" }, "banka_bagla");
        var hesap = k.Bos("hesap_id") ? null : app.Db.Satir("SELECT * FROM `kasa_banka` WHERE `id` = ?", k.Tam("hesap_id"));
        // The site always follows the account and becomes null when no account is set.
        k["site_id"] = hesap?.Tam("site_id");
        // The sender IBAN is compacted before storage, so it can be compared directly with the
        // compacted IBAN used in scoring.
        var gIban = Kompakt(M(k["gonderen_iban"]));
        k["gonderen_iban"] = Dolu(gIban) ? gIban : null;
        // Without an account, a date or an amount, no dedup key is built and no matching is
        // attempted.
        if (hesap is null || k.Bos("tarih") || !k.Var("tutar")) return k;
        // tekil_anahtar: hesap, tarih, tutar, yön, referans ve açıklamadan üretilir.
        var yon = k["yon"] is null ? "giris" : k.Metin("yon");
        // Direction defaults to "giris" when null.
        k["tekil_anahtar"] = TekilAnahtar(hesap.Id, k.Metin("tarih"), k.Ondalik("tutar"), yon, k.MetinVeyaNull("referans"), k.MetinVeyaNull("aciklama"));
        var sqlTekil = "SELECT COUNT(*) FROM `banka_hareketi` WHERE `tekil_anahtar` = ?";
        var prmTekil = new List<object?> { k["tekil_anahtar"] };
        // On update the row's own id is excluded, so re-saving a movement does not count as a
        // duplicate of itself.
        if (eski is not null) { sqlTekil += " AND `id` <> ?"; prmTekil.Add(eski.Id); }
        // Rejects when any other row has the same key.
        if (app.Db.DegerTam(sqlTekil, prmTekil.ToArray()) > 0)
            throw new Hata("Bu hareket daha önce aktarılmış (aynı tarih, tutar, yön, referans ve açıklama).");
        // A null match status is treated as "bekliyor".
        var durum = k["eslesme_durumu"] is null ? "bekliyor" : k.Metin("eslesme_durumu");
        // Matching runs only for incoming money that is pending or only suggested and not yet
        // linked to a collection.
        if (yon == "giris" && (durum == "bekliyor" || durum == "oneri") && k.Bos("tahsilat_id")) {
            if (k.Bos("eslesen_bolum_id")) {
                // When no unit has been chosen, the score and reason are always stored. The unit
                // is kept only at or above the threshold (setting default 50): a score of 45
                // leaves status "bekliyor" with no unit, while 60 gives "oneri".
                var sonuc = EslesmePuanla(EslesmeBaglam(app, hesap.Tam("site_id")), k);
                var esik = app.SektorAyarTam("eslesme_oneri_esik", 50);
                k["eslesme_puani"] = sonuc.Puan;
                k["eslesme_nedeni"] = sonuc.Neden;
                k["eslesen_bolum_id"] = sonuc.Puan >= esik ? sonuc.BolumId : null;
                k["eslesme_durumu"] = sonuc.Puan >= esik ? "oneri" : "bekliyor";
            } else if (eski is null || eski.Tam("eslesen_bolum_id") != k.Tam("eslesen_bolum_id")) {
                k["eslesme_durumu"] = "oneri";
                k["eslesme_nedeni"] = "Elle seçildi";
            }
        }
        return k;
    }

    /// <summary>Mükerrer aktarım anahtarı: hesap, gün, tutar, yön, referans ve açıklamanın (boşluk/harf büyüklüğü
    /// farkı gözetmeden) özeti.</summary>
    public static string TekilAnahtar(long hesapId, string tarih, decimal tutar, string yon, string? referans, string? aciklama) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join("|",
            hesapId.ToString(Inv), Gun10(tarih), TutarNokta(tutar), yon, Kompakt(referans), Kompakt(aciklama)))))[..32];

    /// <summary>Sitenin eşleştirme bağlamı: aktif bölümler, malik/kullanıcıların adı ve kayıtlı IBAN'ları,
    /// bölüm başına açık borç ve son aidat tutarı.</summary>
    public static EslesmeBaglami EslesmeBaglam(Uygulama app, long siteId) {
        // Only the units returned for the site with the flag set take part in scoring.
        var bolumler = Bolumler(app, siteId, true);
        // Holds everyone who is owner or occupant of a unit in the site. Names are
        // ASCII-uppercased, so they compare with the transfer text, which EslesmePuanla converts
        // the same way.
        var kisiler = new Dictionary<long, (string Ad, List<string> Ibanlar)>();
        foreach (var k in app.Db.Satirlar("SELECT `id`, `ad_soyad`, `kayitli_ibanlar` FROM `kisi` WHERE `id` IN (SELECT `malik_id` FROM `bagimsiz_bolum` WHERE `site_id` = ? UNION SELECT `oturan_id` FROM `bagimsiz_bolum` WHERE `site_id` = ?)", siteId, siteId))
            kisiler[k.Id] = (AsciiBuyuk(k.Metin("ad_soyad")), IbanListesi(k.Metin("kayitli_ibanlar")).ToList());
        // Holds open debt per unit, counting only remainders above 0.004.
        var acik = new Dictionary<long, decimal>();
        foreach (var r in app.Db.Satirlar("SELECT `bagimsiz_bolum_id` AS b, SUM(`kalan`) AS t FROM `borc` WHERE `site_id` = ? AND `kalan` > 0.004 GROUP BY `bagimsiz_bolum_id`", siteId))
            acik[r.Tam("b")] = Yuvarla(r.Ondalik("t"));
        // Rows come in due-date order, so each unit keeps its latest dues amount.
        var aidat = new Dictionary<long, decimal>();
        // Equal due dates are ordered by id, so the higher id wins.
        foreach (var r in app.Db.Satirlar("SELECT `bagimsiz_bolum_id` AS b, `tutar` FROM `borc` WHERE `site_id` = ? AND `tur` = 'aidat' ORDER BY `vade_tarihi`, `id`", siteId))
            aidat[r.Tam("b")] = Yuvarla(r.Ondalik("tutar"));
        // TekBlok is true when the site has at most one distinct non-empty block, which includes
        // sites where no unit has a block.
        return new EslesmeBaglami(bolumler, kisiler, acik, aidat, bolumler.Select(b => Kompakt(b.Metin("blok"))).Where(x => x.Length > 0).Distinct().Count() <= 1);
    }

    /// <summary>Gelen hareketi bölümlere puanlar: ödeme kodu +60, kayıtlı gönderen IBAN +40, blok/kapı kalıbı +25,
    /// malik/kullanıcı adı +20, tutar = açık borç ya da aidat +15 (en çok 100). En yüksek puanlı bölüm döner.</summary>
    public static EslesmeSonucu EslesmePuanla(EslesmeBaglami b, Kayit hareket) {
        // Description and sender name are joined and ASCII-uppercased. The compacted form is used
        // for the payment-code search, the word set for name checks.
        string metin = AsciiBuyuk(hareket.Metin("aciklama") + " " + hareket.Metin("gonderen_ad")), kompakt = Kompakt(metin), iban = Kompakt(hareket.Metin("gonderen_iban"));
        var kelimeler = Regex.Split(metin, "[^A-Z0-9]+").Where(x => x.Length > 0).ToHashSet(StringComparer.Ordinal);
        decimal tutar = hareket.Ondalik("tutar");
        // enIyi starts at 0, so a unit must score above zero to be chosen. If none does, the
        // result has no unit, score 0 and "Eşleşme bulunamadı".
        int enIyi = 0;
        var sonuc = new EslesmeSonucu(null, null, 0, "Eşleşme bulunamadı");
        foreach (var bolum in b.Bolumler) {
            // Each unit starts fresh. Ekle adds the points and records a reason such as "ödeme
            // kodu +60".
            int puan = 0; long? kisi = null; var neden = new List<string>();
            void Ekle(int p, string ad) { puan += p; neden.Add(ad + " +" + p.ToString(Inv)); }
            // Occupant comes before owner, and only people present in the context are kept.
            var kisiler = new[] { bolum.Tam("oturan_id"), bolum.Tam("malik_id") }.Where(x => x > 0 && b.Kisiler.ContainsKey(x)).Distinct().ToList();
            string kod = Kompakt(bolum.Metin("odeme_kodu"));
            // The payment code only needs to appear somewhere in the compacted text.
            if (kod.Length > 0 && kompakt.Contains(kod, StringComparison.Ordinal)) Ekle(60, "ödeme kodu");
            // IBANs shorter than 16 characters are ignored. FirstOrDefault yields 0 when nobody
            // has the IBAN registered, which the "> 0" pattern rejects.
            if (iban.Length >= 16 && kisiler.FirstOrDefault(x => b.Kisiler[x].Ibanlar.Contains(iban)) is var ibanKisi and > 0) { kisi = ibanKisi; Ekle(40, "kayıtlı IBAN"); }
            if (BlokKapiGecer(metin, bolum, b.TekBlok)) Ekle(25, "blok/kapı");
            // The ??= keeps a person already found by IBAN, so an IBAN match outranks a name match
            // when choosing the debtor.
            if (kisiler.FirstOrDefault(x => AdGecer(b.Kisiler[x].Ad, kelimeler)) is var adKisi and > 0) { kisi ??= adKisi; Ekle(20, "ad"); }
            // The amount must be within 0.01 of the unit's open debt or of its latest dues.
            if (tutar > 0 && ((b.Acik.TryGetValue(bolum.Id, out var a) && Math.Abs(a - tutar) < 0.01m) || (b.Aidat.TryGetValue(bolum.Id, out var d) && Math.Abs(d - tutar) < 0.01m)))
                Ekle(15, "tutar");
            // The first unit in list order keeps a tie.
            if (puan > enIyi) { enIyi = puan; sonuc = new EslesmeSonucu(bolum.Id, kisi ?? BorcluKisi(bolum, "kullanici"), Math.Min(100, puan), string.Join(", ", neden)); }
        }
        // Units are compared on raw sums, but the reported score is capped. A unit with every
        // signal scores 60+40+25+20+15 = 160 and reports 100, yet it still beats a unit with 110
        // that also reports 100. With no person found, the unit's user is returned.
        return sonuc;
    }

    /// <summary>"A5", "A-012", "A BLOK 5", "A BLOK D:5", "A BLOK DAIRE 5"; tek bloklu sitede ya da bloksuz bölümde "D:5", "DAIRE 5", "NO 5" de yeter.</summary>
    static bool BlokKapiGecer(string metin, Kayit bolum, bool tekBlok) {
        // Leading zeros are stripped from the door, so "007" becomes "7" and the pattern re-allows
        // any zeros in the text.
        string kapi = Kompakt(bolum.Metin("kapi_no")).TrimStart('0'), blok = Kompakt(bolum.Metin("blok"));
        // A door that is empty or all zeros never matches.
        if (kapi.Length == 0) return false;
        // The lookahead stops door 5 from matching "55" or "5A". The marker accepts DAIRE, D, NO
        // or KAPI with an optional dot or colon.
        string k = "0*" + Regex.Escape(kapi) + "(?![0-9A-Z])", isaret = @"(?:DAIRE|D|NO|KAPI)\s*[.:]?\s*";
        // The block must not follow a digit or letter. With block "A" and door 12, "A-012", "A
        // BLOK D:12" and "A12" all match, while "A112" does not.
        if (blok.Length > 0 && Regex.IsMatch(metin, "(?<![0-9A-Z])" + Regex.Escape(blok) + @"\s*(?:BLOK|BL)?\.?\s*[-/:]?\s*(?:" + isaret + ")?" + k)) return true;
        // Without a block in the text, a door marker right after "BLOK" belongs to some block's unit.
        return (tekBlok || blok.Length == 0) && Regex.IsMatch(metin, @"(?<![0-9A-Z])(?<!BLOK\s*)" + isaret + k);
    }

    /// <summary>Adın (en az 2 harfli) parçalarından en az ikisi (tek parçalıysa o) metinde geçiyorsa.</summary>
    static bool AdGecer(string ad, HashSet<string> kelimeler) {
        // Parts shorter than 2 characters are dropped, so a name made only of one-letter parts
        // never matches.
        var parca = Regex.Split(ad, "[^A-Z0-9]+").Where(x => x.Length >= 2).ToList();
        // A three-part name needs any two of its parts in the text; a one-part name needs that one
        // part.
        return parca.Count > 0 && parca.Count(kelimeler.Contains) >= Math.Min(2, parca.Count);
    }

    /// <summary>Puan rozeti rengi: otomatik eşiğe (80) ulaşan yeşil, öneri eşiğinin (50) altı kırmızı, arası sarı.</summary>
    public static string PuanRengi(Uygulama app, int puan) =>
        puan >= app.SektorAyarTam("eslesme_oto_esik", 80) ? "yesil" : puan < app.SektorAyarTam("eslesme_oneri_esik", 50) ? "kirmizi" : "sari";

    // ===================== GİDER =====================

    public static Kayit GiderOnce(Uygulama app, Kayit k, Kayit? eski) {
        // Accrual and bank links are protected under separate keys.
        k = Koru(k, eski, new[] { "tahakkuk_id" }, "gider_tahakkuk");
        k = Koru(k, eski, new[] { "banka_hareketi_id" }, "banka_bagla");
        // For a paid expense, the payment date falls back to the record date and then to today.
        if (k.Metin("odeme_durumu") == "odendi") {
            if (!Dolu(k.Metin("odeme_tarihi"))) k["odeme_tarihi"] = k["tarih"] ?? Tr.Bugun();
            // Hesap seçilmediyse sitenin havale/EFT hesabı kullanılır.
            if (k.Bos("hesap_id") && !k.Bos("site_id")) k["hesap_id"] = VarsayilanHesap(app, k.Tam("site_id"), "havale_eft");
        }
        // The site check also covers a defaulted account; it is skipped when the expense has no
        // site.
        if (!k.Bos("hesap_id") && !k.Bos("site_id") && app.Db.DegerTam("SELECT `site_id` FROM `kasa_banka` WHERE `id` = ?", k.Tam("hesap_id")) != k.Tam("site_id"))
            throw new Hata("Seçilen ödeme hesabı bu siteye ait değil.");
        // Amount changes within 0.004 pass. A larger change is blocked only while the linked
        // accrual is approved.
        if (eski is not null && !eski.Bos("tahakkuk_id") && Math.Abs(k.Ondalik("toplam") - eski.Ondalik("toplam")) > 0.004m
            && app.Db.DegerMetin("SELECT `durum` FROM `tahakkuk` WHERE `id` = ?", eski.Tam("tahakkuk_id")) == "onaylandi")
            throw new Hata("Bu gider dairelere paylaştırılmış; tutarı değiştirmek için önce tahakkuku iptal edin.");
        // Unpaid expenses keep whatever account was entered, subject to the site check above.
        return k;
    }

    // ===================== VİRMAN =====================

    public static Kayit VirmanOnce(Uygulama app, Kayit k) {
        // A null type is treated as an ordinary transfer.
        var tur = k["tur"] is null ? "virman" : k.Metin("tur");
        // For other income only the receiving account is kept, and for other outflow only the
        // paying account; the unused side is cleared before the site is derived.
        if (tur == "diger_gelir") { k["kaynak_hesap_id"] = null; if (k.Bos("hedef_hesap_id")) throw new Hata("Diğer gelirde parayı alan hesabı (\"Giren hesap\") seçin."); }
        else if (tur == "diger_cikis") { k["hedef_hesap_id"] = null; if (k.Bos("kaynak_hesap_id")) throw new Hata("Diğer çıkışta parayı ödeyen hesabı (\"Çıkan hesap\") seçin."); }
        else {
            // A transfer needs two distinct accounts in the same site.
            if (k.Bos("kaynak_hesap_id") || k.Bos("hedef_hesap_id")) throw new Hata("Virmanda çıkan ve giren hesabın ikisi de seçilmeli.");
            if (k.Tam("kaynak_hesap_id") == k.Tam("hedef_hesap_id")) throw new Hata("Virmanda çıkan ve giren hesap aynı olamaz.");
            // Two accounts from one site yield a single distinct site id, so only a real mismatch
            // fails.
            if (app.Db.KolonTam("SELECT `site_id` FROM `kasa_banka` WHERE `id` IN (?, ?)", k.Tam("kaynak_hesap_id"), k.Tam("hedef_hesap_id")).Distinct().Count() > 1)
                throw new Hata("Farklı sitelerin hesapları arasında virman yapılamaz.");
        }
        // The receiving account decides the site when present, otherwise the paying one.
        var hesapId = k.Bos("hedef_hesap_id") ? k.Tam("kaynak_hesap_id") : k.Tam("hedef_hesap_id");
        // An id of 0 means neither account is set, so the site becomes null.
        k["site_id"] = hesapId == 0 ? null : app.Db.DegerTam("SELECT `site_id` FROM `kasa_banka` WHERE `id` = ?", hesapId);
        return k;
    }

    // ===================== ISINMA (YAKIT) =====================

    public static Kayit IsinmaOnce(Uygulama app, Kayit k, Kayit? eski, List<Kayit>? kalemler) {
        // Each line becomes "unit:reading:flag" with the reading at 3 decimals, for example
        // "12:3.500:0". Lines are joined in their given order, so the same readings in a different
        // order give a different signature.
        static string Imza(IEnumerable<Kayit> l) => string.Join("|", l.Select(r => r.Tam("bagimsiz_bolum_id").ToString(Inv) + ":" + Yuvarla(r.Ondalik("birim"), 3).ToString("0.000", Inv) + ":" + r.Tam("okunamadi").ToString(Inv)));
        // Tahakkuk link and the computed totals are protected under the "isinma_bagla" key.
        k = Koru(k, eski, new[] { "tahakkuk_id", "toplam_m2", "toplam_birim", "dagitilan" }, "isinma_bagla");
        // Status always comes from the stored record, or "taslak" on insert; any status sent with
        // the save is ignored.
        k["durum"] = eski?["durum"] ?? "taslak";
        // Same ordinal date comparison as ProjeOnce.
        if (!k.Bos("baslangic") && !k.Bos("bitis") && string.CompareOrdinal(k.Metin("bitis"), k.Metin("baslangic")) < 0)
            throw new Hata("Bitiş tarihi başlangıçtan önce olamaz.");
        // Tahakkuk edilmiş dönemin yakıt tutarı ve ortak oranı değiştirilemez.
        if (eski is not null && eski.Metin("durum") == "tahakkuk_edildi" && (
            Math.Abs(k.Ondalik("yakit_tutari") - eski.Ondalik("yakit_tutari")) > 0.004m
            || Math.Abs(k.Ondalik("ortak_oran") - eski.Ondalik("ortak_oran")) > 0.0001m))
            throw new Hata("Yakıt tahakkuku yapılmış dönemin tutarı ve oranı değiştirilemez; önce tahakkuku iptal edin.");
        // Tahakkuk edilmiş dönemin sayaç okumaları değiştirilemez.
        if (eski is not null && eski.Metin("durum") == "tahakkuk_edildi" && kalemler is not null && Imza(app.Kalemler("isinma_donemi", eski.Id)) != Imza(kalemler))
            throw new Hata("Yakıt tahakkuku yapılmış dönemin okumaları değiştirilemez.");
        // The reading check runs only when line items are supplied with the save.
        return k;
    }

    // ===================== TALEP & BAKIM =====================

    public static Kayit TalepOnce(Uygulama app, Kayit k, Kayit? eski) {
        // The site follows the unit only when the lookup returns a non-zero id; otherwise the
        // entered site stays.
        if (!k.Bos("bagimsiz_bolum_id")) {
            var siteId = app.Db.DegerTam("SELECT `site_id` FROM `bagimsiz_bolum` WHERE `id` = ?", k.Tam("bagimsiz_bolum_id"));
            if (siteId != 0) k["site_id"] = siteId;
        }
        // An empty opening time is stamped with the current time before the deadline is derived
        // from it.
        if (!Dolu(k.Metin("acilis"))) k["acilis"] = Tr.Simdi();
        // A null priority is treated as "normal".
        var oncelik = k["oncelik"] is null ? "normal" : k.Metin("oncelik");
        // Hedef bitiş öncelik ve açılıştan türetilir.
        // Eski kayıt düzenlendiğinde öncelik/açılış değişmediyse bitiş mevcut değer üzerinde kalır.
        if (eski is null || eski.Metin("oncelik") != oncelik || eski.Metin("acilis") != k.Metin("acilis") || eski.Bos("hedef_bitis"))
            k["hedef_bitis"] = HedefBitis(app, k.Metin("acilis"), oncelik);
        else k["hedef_bitis"] = eski["hedef_bitis"];
        // Assigning someone to a new request, or one with no status, moves it to "atandi".
        if (!k.Bos("atanan") && (k["durum"] is null ? "yeni" : k.Metin("durum")) == "yeni") k["durum"] = "atandi";
        // Completing stamps the closing time only if none was entered.
        if (k.Metin("durum") == "tamamlandi" && k.Bos("kapanis")) k["kapanis"] = Tr.Simdi();
        // Reopening a completed request clears the closing time, while cancelling it keeps the
        // time.
        if (eski is not null && eski.Metin("durum") == "tamamlandi" && k.Metin("durum") is not ("tamamlandi" or "iptal")) k["kapanis"] = null;
        // Other status moves leave the closing time as it was.
        return k;
    }

    /// <summary>
    /// When the last-done date is D and the period is 30, the next date becomes D+30.
    /// </summary>
    public static Kayit BakimOnce(Kayit k) {
        // If either input is empty, the stored next date is left unchanged.
        if (!k.Bos("son_yapilma") && !k.Bos("periyot_gun"))
            k["sonraki_tarih"] = Tr.TarihEkle(k.Metin("son_yapilma"), (int)k.Tam("periyot_gun"), "day");
        // Only the next date is derived here.
        return k;
    }

    // ===================== GENEL KURUL =====================

    /// <summary>Son çağrı günü hesaplanır ve çağrı / ikinci toplantı süreleri denetlenir (KMK m.29).</summary>
    public static Kayit KurulOnce(Uygulama app, Kayit k, Kayit? eski) {
        // Attendance totals and quorum are protected under the "kurul_hesap" key.
        k = Koru(k, eski, new[] { "toplam_bolum", "katilan_bolum", "katilan_arsa_orani", "yeter_sayi" }, "kurul_hesap");
        // All checks depend on a meeting date; without one none of them run.
        if (!k.Bos("toplanti_tarihi")) {
            // The last valid call day is 15 days before the meeting and is recomputed on every
            // save.
            k["son_cagri_tarihi"] = Tr.TarihEkle(Gun10(k.Metin("toplanti_tarihi")), -15, "day");
            // A late call date only raises a warning and is saved anyway.
            if (!k.Bos("cagri_tarihi") && string.CompareOrdinal(k.Metin("cagri_tarihi"), k.Metin("son_cagri_tarihi")) > 0)
                app.Bildir("uyari", "Çağrı toplantıdan en az 15 gün önce yapılmalı (KMK m.29). Son çağrı günü: " + Tr.TarihBicim(k["son_cagri_tarihi"]) + ".");
            // Too short a gap to the second meeting also only warns.
            if (!k.Bos("ikinci_toplanti_tarihi") && Tr.GunFarki(Gun10(k.Metin("toplanti_tarihi")), Gun10(k.Metin("ikinci_toplanti_tarihi"))) < 7)
                app.Bildir("uyari", "İkinci toplantı ilk toplantıdan en az 7 gün sonraya konulmalı (KMK m.29).");
        }
        // Marking the call as made fills an empty call date with today.
        if (k.Metin("durum") == "cagri_yapildi" && k.Bos("cagri_tarihi")) k["cagri_tarihi"] = Tr.Bugun();
        return k;
    }

    /// <summary>
    /// Counts come from the linked assembly and are 0 when no assembly is linked.
    /// </summary>
    public static Kayit KararOnce(Uygulama app, Kayit k) {
        // Without an assembly id no row is read, so the totals and attendance below are 0.
        var kurul = k.Bos("genel_kurul_id") ? null : app.Db.Satir("SELECT * FROM `genel_kurul` WHERE `id` = ?", k.Tam("genel_kurul_id"));
        // With a total of 0, the decision is evaluated against no units.
        var toplam = kurul?.Tam("toplam_bolum") ?? 0;
        // When attendance is 0, the over-vote warning below is skipped.
        var katilan = kurul?.Tam("katilan_bolum") ?? 0;
        // Acceptance, rejection and abstention counts are read from the decision itself.
        var kabul = k.Tam("kabul_sayi");
        var red = k.Tam("red_sayi");
        var cekimser = k.Tam("cekimser_sayi");
        // Oy toplamı katılan bölüm sayısını aşarsa hata değil, uyarı gösterilir.
        if (katilan > 0 && kabul + red + cekimser > katilan)
            app.Bildir("uyari", "Oy toplamı (" + (kabul + red + cekimser).ToString(Inv) + ") katılan bölüm sayısını (" + katilan.ToString(Inv) + ") aşıyor; hazirun cetvelini kontrol edin.");
        // Kabul oylarının arsa oranı girilmediyse ve katılanların tümü kabul ettiyse katılan arsa oranı kullanılır.
        if (k["kabul_arsa_orani"] is null && kabul > 0 && kabul == katilan) k["kabul_arsa_orani"] = kurul?.Ondalik("katilan_arsa_orani") ?? 0;
        // The attendance passed on is at least the vote total: with 10 attending and 7+3+2 = 12
        // votes, 12 is used. The required majority defaults to "oy_coklugu".
        k["sonuc"] = KararSonucu(k["gereken_cogunluk"] is null ? "oy_coklugu" : k.Metin("gereken_cogunluk"), kabul, red, Math.Max(katilan, kabul + red + cekimser), toplam, k.Ondalik("kabul_arsa_orani"));
        // The result is recomputed on every save from the current counts.
        return k;
    }

    /// <summary>Kabul edilen karara bağlı taslak işletme projesi kurulda onaylandı durumuna alınır.</summary>
    public static void KararSonra(Uygulama app, Kayit k) {
        // Only accepted decisions that are linked to a project have any effect.
        if (k.Metin("sonuc") != "kabul" || k.Bos("isletme_projesi_id")) return;
        // The project is re-read from the database rather than taken from the decision.
        var proje = app.Db.Satir("SELECT * FROM `isletme_projesi` WHERE `id` = ?", k.Tam("isletme_projesi_id"));
        // Only a draft project is promoted and stamped with this assembly; projects in any other
        // state are left as they are.
        if (proje is not null && proje.Metin("durum") == "taslak")
            app.Kaydet("isletme_projesi", new Kayit { ["durum"] = "kurulda_onaylandi", ["genel_kurul_id"] = k.Tam("genel_kurul_id") }, proje.Id, null, KaydetSecenek.SessizSecenek);
    }
}
