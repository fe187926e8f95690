/*
 * Static helpers that read rows from app.Db as Kayit records, compute results and write them back.
 * The helpers cover matching a bank credit to a collection record, splitting a heating bill,
 * general-assembly attendance and vote rules, SLA deadlines, resident-portal lookups, announcement
 * recipients, and accrual lines. IsinmaKaydet feeds stored readings into IsinmaDagit and persists
 * the shares. KurulHesapla counts the hazirun rows that HazirunTamamla creates and updates, then
 * passes the totals to YeterSayi. The two accrual line builders produce TahakkukSatiri lists of
 * the kind TahakkukOlustur saves, and TahakkukOlustur expects the caller to have checked for
 * duplicates with MukerrerTahakkuk.
 */
using CY.Veri;

namespace SiteDefter;

/// <summary>Banka tahsilat eşleştirmesi, ısınma dağıtımı, genel kurul, SLA, sakin portalı, duyuru ve tahakkuk yardımcıları.</summary>
public static partial class Sd
{
/// <summary>Banka hareketindeki bir Havale gelişini bir tahsilata çevirir, hareketi kapatır, IBAN'ı daha sonraki eşleştirmelerde kullanılmak üzere kişiye kaydeder.</summary>
public static long HareketiTahsilEt(Uygulama app, long hareketId, long bolumId, long? kisiId = null) {
    var h = app.Bul("banka_hareketi", hareketId);
    // Rejects a movement that is missing, is not an incoming ("giris") one, or is already marked
    // "eslesti", so one bank movement can back only one collection.
    if (h == null || h.Metin("yon") != "giris" || h.Metin("eslesme_durumu") == "eslesti")
        throw new Hata("Hareket bulunamadı ya da zaten eşleştirilmiş.");
    var bolum = app.Db.Satir("SELECT * FROM `bagimsiz_bolum` WHERE `id` = ?", bolumId) ?? throw new Hata("Bölüm bulunamadı.");
    // A caller-supplied person is used only when it is positive; otherwise BorcluKisi is asked for
    // the section's "kullanici" debtor, which may still come back null.
    long? kisi = (kisiId is > 0) ? kisiId : BorcluKisi(bolum, "kullanici");

    // The tahsilat id returned by the lambda becomes this method's result.
    return app.Db.Islem(() => {
        // The save runs through Bayrakla under "banka_bagla". The description is "Banka: " plus
        // the sender name and " — " when a name exists, then the bank text, cut to 250 characters.
        long tahsilatId = Bayrakla("banka_bagla", () => app.Kaydet("tahsilat", new Kayit {
            ["tarih"] = h["tarih"], ["bagimsiz_bolum_id"] = bolum.Id, ["kisi_id"] = kisi,
            ["tutar"] = h.Ondalik("tutar"), ["odeme_yolu"] = "havale_eft", ["hesap_id"] = h.Tam("hesap_id"),
            ["banka_hareketi_id"] = hareketId, ["kapsam"] = "bolum",
            ["aciklama"] = Tr.Kisalt("Banka: " + (Dolu(h.Metin("gonderen_ad")) ? h.Metin("gonderen_ad") + " — " : "") + h.Metin("aciklama"), 250),
        }, null, null, KaydetSecenek.SessizSecenek));
        // Marking the movement "eslesti" with the section and tahsilat ids is what makes the check
        // above refuse a second match.
        app.Db.Guncelle("banka_hareketi", new Kayit { ["eslesme_durumu"] = "eslesti", ["eslesen_bolum_id"] = bolum.Id, ["tahsilat_id"] = tahsilatId }, hareketId);

        // Gönderenin IBAN'ı kişinin kayıtlı IBAN'larına eklenir.
        string giden = Kompakt(M(h["gonderen_iban"]));
        // The IBAN is stored only when a person was resolved and the compacted IBAN has at least
        // 16 characters.
        if (kisi is > 0 && giden.Length >= 16) {
            // Saved IBANs are a newline-separated list; the Trim drops the leading newline when
            // the list was empty.
            string mevcut = app.Db.DegerMetin("SELECT `kayitli_ibanlar` FROM `kisi` WHERE `id` = ?", kisi.Value) ?? "";
            if (!IbanListesi(mevcut).Contains(giden))
                app.Kaydet("kisi", new Kayit { ["kayitli_ibanlar"] = (mevcut + "\n" + giden).Trim() }, kisi.Value, null, KaydetSecenek.SessizSecenek);
        }
        return tahsilatId;
    });
}

/// <summary>Isınma ortak payını metrekareye göre, tüketimi okunan değere göre böler.</summary>
public static IsinmaSonucu IsinmaDagit(OrderedDictionary<string, IsinmaGirdisi> satirlar, decimal yakit, decimal ortakOran, decimal katsayi = 1m) {
    // The common share is clamped to 0–100 and turned into a fraction, so 30 becomes 0.30 and 120
    // becomes 1.
    decimal oran = Math.Min(100, Math.Max(0, ortakOran)) / 100m;

    // Total area covers every row, but the read area and units come only from readable rows;
    // negative values count as zero.
    decimal toplamM2 = 0m, okunanM2 = 0m, okunanBirim = 0m;
    foreach (var s in satirlar.Values) {
        toplamM2 += Math.Max(0, s.M2);
        if (!s.Okunamadi) { okunanM2 += Math.Max(0, s.M2); okunanBirim += Math.Max(0, s.Birim); }
    }
    // Units per square metre of read rows, used to estimate the unread rows; it is zero when
    // nothing was read.
    decimal ortalamaBirim = okunanM2 > 0 ? okunanBirim / okunanM2 : 0m;

    var pay = new OrderedDictionary<string, IsinmaPayi>(StringComparer.Ordinal);
    decimal hesapBirim = 0m;
    foreach (var (anahtar, s) in satirlar) {
        decimal m2 = Math.Max(0, s.M2);
        // An unread row is estimated as average × m² × factor, e.g. 2 × 80 × 1.2 = 192 units.
        decimal h = s.Okunamadi ? ortalamaBirim * m2 * katsayi : Math.Max(0, s.Birim);
        // Only the stored BirimHesap is rounded to 3 decimals; hesapBirim accumulates the
        // unrounded value.
        pay[anahtar] = new IsinmaPayi { M2 = m2, BirimHesap = Yuvarla(h, 3), Tahmini = s.Okunamadi };
        hesapBirim += h;
    }

    // When no consumption units exist at all, the whole fuel cost is split by area, as if the
    // common share were 100%.
    bool sayacYok = hesapBirim <= 0;
    foreach (var p in pay.Values) {
        // Example: fuel 1000, common 0.30, two 100 m² rows with 30 and 10 units give common shares
        // of 150 each and consumption shares of 525 and 175, so the totals are 675 and 325.
        decimal ortak = toplamM2 > 0 ? yakit * (sayacYok ? 1m : oran) * p.M2 / toplamM2 : 0m;
        decimal tuket = !sayacYok ? yakit * (1m - oran) * p.BirimHesap / hesapBirim : 0m;
        p.Ortak = Yuvarla(ortak); p.Tuketim = Yuvarla(tuket); p.Toplam = Yuvarla(p.Ortak + p.Tuketim);
    }
    // Per-row rounding can leave the total slightly off from the fuel amount; a gap of at least
    // 0.005 is corrected.
    decimal fark = Yuvarla(yakit - pay.Values.Sum(r => r.Toplam));
    if (pay.Count > 0 && Math.Abs(fark) >= 0.005m) {
        // Kuruş farkı en büyük paya düşer.
        string? en = null;
        // Strict > means that on a tie the first largest row in insertion order takes the
        // difference.
        foreach (var (anahtar, p) in pay)
            if (en == null || p.Toplam > pay[en].Toplam) en = anahtar;
        var p2 = pay[en!];
        // The difference goes into the component that carried the split, common when there are no
        // meters and consumption otherwise.
        if (sayacYok) p2.Ortak = Yuvarla(p2.Ortak + fark); else p2.Tuketim = Yuvarla(p2.Tuketim + fark);
        p2.Toplam = Yuvarla(p2.Ortak + p2.Tuketim);
    }
    return new IsinmaSonucu(pay, Yuvarla(toplamM2), Yuvarla(hesapBirim, 3), sayacYok);
}

/// <summary>Dönemin okumalarını dağıtır; payları ve dönem özetini kaydeder.</summary>
public static void IsinmaKaydet(Uygulama app, long donemId) {
    var d = app.Db.Satir("SELECT * FROM `isinma_donemi` WHERE `id` = ?", donemId);
    // An unknown period is ignored silently.
    if (d == null) return;
    var okumalar = app.Db.Satirlar("SELECT * FROM `isinma_okuma` WHERE `isinma_donemi_id` = ? ORDER BY `id`", donemId);
    var satirlar = new OrderedDictionary<string, IsinmaGirdisi>(StringComparer.Ordinal);
    // Keys are reading ids as invariant strings, parsed back below to update each reading row.
    foreach (var o in okumalar)
        satirlar[o.Id.ToString(Inv)] = new IsinmaGirdisi(o.Ondalik("isinma_m2"), o.Ondalik("birim"), o.Tam("okunamadi") == 1);
    decimal katsayi = d.Bos("okunamayan_katsayi") ? 1m : d.Ondalik("okunamayan_katsayi");
    // Defaults are a factor of 1 when okunamayan_katsayi is empty and a common share of 30% when
    // ortak_oran is null.
    var sonuc = IsinmaDagit(satirlar, d.Ondalik("yakit_tutari"), d["ortak_oran"] == null ? 30m : d.Ondalik("ortak_oran"), katsayi);
    foreach (var (anahtar, p) in sonuc.Satirlar)
        app.Db.Guncelle("isinma_okuma", new Kayit { ["birim_hesap"] = p.BirimHesap, ["ortak_pay"] = p.Ortak, ["tuketim_pay"] = p.Tuketim, ["toplam_pay"] = p.Toplam }, long.Parse(anahtar, Inv));
    var ozet = new Kayit {
        ["toplam_m2"] = sonuc.ToplamM2, ["toplam_birim"] = sonuc.ToplamBirim,
        ["dagitilan"] = Yuvarla(sonuc.Satirlar.Values.Sum(r => r.Toplam)),
    };
    // Only a draft (or null) status with at least one reading moves to "hesaplandi"; other
    // statuses are left alone.
    if ((d["durum"] == null ? "taslak" : d.Metin("durum")) == "taslak" && okumalar.Count > 0) ozet["durum"] = "hesaplandi";
    app.Db.Guncelle("isinma_donemi", ozet, donemId);
}

// ═══════════════════ GENEL KURUL ═══════════════════

/// <summary>Yeter sayı. Birinci oturumda iki koşul birden: katılan&gt;toplam/2 VE katılan arsa payı&gt;%50.
/// İkinci oturumda en az bir katılım yeterlidir.</summary>
public static bool YeterSayi(long toplam, long katilan, decimal arsaYuzde, string oturum)
    => katilan > 0 && (oturum == "ikinci" || (katilan > toplam / 2.0 && arsaYuzde > 50m));

/// <summary>Karar sonucu: çoğunluk türüne göre "kabul" ya da "red".</summary>
public static string KararSonucu(string cogunluk, long kabul, long red, long katilan, long toplam, decimal kabulArsa) {
    // Example for "nitelikli_2_3" with 10 sections: at least 7 yes votes (≥6.67) and at least
    // 66.67% yes land share are needed. The default simple majority is measured against
    // participants, not against all sections.
    bool kabulEdildi = cogunluk switch {
        "sayi_ve_arsa" => kabul > toplam / 2.0 && (double)kabulArsa > 50.0,
        "nitelikli_2_3" => toplam > 0 && kabul >= toplam * 2 / 3.0 && (double)kabulArsa >= 100.0 * 2 / 3.0,
        "nitelikli_4_5" => toplam > 0 && kabul >= toplam * 4 / 5.0,
        "oybirligi" => toplam > 0 && red == 0 && kabul == toplam,
        _ => kabul > katilan / 2.0,                                             // Basit çoğunluk
    };
    return kabulEdildi ? "kabul" : "red";
}

/// <summary>Hazırun listesini aktif bölümlerle tamamlar; mevcut kayıtlarda arsa oranını ve maliki günceller.</summary>
public static void HazirunTamamla(Uygulama app, long kurulId) {
    var db = app.Db;
    var kurul = db.Satir("SELECT * FROM `genel_kurul` WHERE `id` = ?", kurulId);
    if (kurul == null) return;
    // Existing attendance rows are keyed by section id; if a section has several, the last one
    // read is kept.
    var mevcut = new OrderedDictionary<long, Kayit>();
    foreach (Kayit h in db.Satirlar("SELECT * FROM `hazirun` WHERE `genel_kurul_id` = ?", kurulId))
        mevcut[h.Tam("bagimsiz_bolum_id")] = h;
    string simdi = Tr.Simdi();
    var arsa = new Dictionary<long, decimal>();
    foreach (Kayit b in Bolumler(app, kurul.Tam("site_id"), true)) {
        // The Agirlik value × 100, rounded to 4 decimals, is the land-share figure that
        // KurulHesapla later sums and YeterSayi compares with 50.
        arsa[b.Id] = Yuvarla(Agirlik(b, "arsa_payi") * 100, 4);
        // New sections are added as "katilmadi", with the current owner when one is set.
        if (!mevcut.ContainsKey(b.Id))
            db.Ekle("hazirun", new Kayit {
                ["genel_kurul_id"] = kurulId, ["bagimsiz_bolum_id"] = b.Id,
                ["kisi_id"] = b.Bos("malik_id") ? null : b.Tam("malik_id"), ["katilim"] = "katilmadi", ["arsa_orani"] = arsa[b.Id],
                ["olusturma"] = simdi, ["guncelleme"] = simdi,
            });
    }
    // Girilmiş olanlarda arsa oranı ve maliki güncelle
    foreach (var (bid, h) in mevcut) {
        var g = new Kayit();
        // Rates are rewritten only when they differ by more than 0.00001; rows whose section is no
        // longer in the list keep their old rate.
        if (arsa.TryGetValue(bid, out decimal oran) && Math.Abs(h.Ondalik("arsa_orani") - oran) > 0.00001m)
            g["arsa_orani"] = oran;
        if (h.Bos("kisi_id")) {
            // A missing person is filled from the section's current owner; a result of 0 is
            // treated as no owner.
            long malik = db.DegerTam("SELECT `malik_id` FROM `bagimsiz_bolum` WHERE `id` = ?", bid);
            if (malik != 0) g["kisi_id"] = malik;
        }
        // Nothing is written when neither field changed.
        if (g.Count > 0) db.Guncelle("hazirun", g, h.Id);
    }
}

/// <summary>Genel kurulun katılım sayımı — katılan bölüm sayısı ve arsa payı hesaplanır, yeter sayı da kaydedilir.</summary>
public static Kayit? KurulHesapla(Uygulama app, long kurulId) {
    var db = app.Db;
    var kurul = db.Satir("SELECT * FROM `genel_kurul` WHERE `id` = ?", kurulId);
    if (kurul == null) return null;
    // The number of active sections in the site is the denominator for the quorum.
    long toplam = db.DegerTam("SELECT COUNT(*) FROM `bagimsiz_bolum` WHERE `site_id` = ? AND `aktif` = 1", kurul.Tam("site_id"));
    // Only "asaleten" (in person) and "vekaleten" (by proxy) rows count as attending; their land
    // rates are summed.
    var katilim = db.Satir("SELECT COUNT(*) AS n, COALESCE(SUM(`arsa_orani`),0) AS a FROM `hazirun` WHERE `genel_kurul_id` = ? AND `katilim` IN ('asaleten','vekaleten')", kurulId);
    long katilan = katilim?.Tam("n") ?? 0;
    decimal arsa = Yuvarla(katilim?.Ondalik("a") ?? 0, 4);
    // When oturum is empty, "birinci" is passed to Ya as the fallback value.
    string oturum = Ya(kurul.Metin("oturum"), "birinci");
    bool yeter = YeterSayi(toplam, katilan, arsa, oturum);
    var guncelleme = new Kayit { ["toplam_bolum"] = toplam, ["katilan_bolum"] = katilan, ["katilan_arsa_orani"] = arsa, ["yeter_sayi"] = yeter ? 1 : 0 };
    db.Guncelle("genel_kurul", guncelleme, kurulId);
    // oturum is added only to the returned record, not to the update written to the database.
    var donen = guncelleme.Kopya();
    donen["oturum"] = oturum;
    return donen;
}

/// <summary>Oy üst sınırı uyarısı (KMK m.31: bir kişi toplam oyların üçte birinden fazla oy kullanamaz).</summary>
public static string? OySiniriUyarisi(Uygulama app, long siteId) {
    long toplam = app.Db.DegerTam("SELECT COUNT(*) FROM `bagimsiz_bolum` WHERE `site_id` = ? AND `aktif` = 1", siteId);
    // Sites with fewer than 3 active sections get no warning.
    if (toplam < 3) return null;
    foreach (Kayit k in app.Db.Satirlar(
        "SELECT `malik_id`, COUNT(*) AS n FROM `bagimsiz_bolum` WHERE `site_id` = ? AND `aktif` = 1 AND `malik_id` IS NOT NULL GROUP BY `malik_id` HAVING COUNT(*) > 1",
        siteId))
        if (k.Tam("n") > toplam / 3.0)
            return KisiAdi(app, k.Tam("malik_id")) + " " + k.Tam("n").ToString(Inv) +
                   " bölümün maliki; oyu toplam oyların üçte birini aşıyor (KMK m.31: aşan kısım sayılmaz).";
    return null;
}

// ═══════════════════════ TESİS — SLA ═══════════════════════

/// <summary>SLA bitiş zamanı.</summary>
public static string HedefBitis(Uygulama app, string acilis, string oncelik) {
    // Any priority other than "acil" or "dusuk" uses the normal hours setting; 4, 168 and 48 are
    // the values passed along with each setting name.
    decimal saat = oncelik switch {
        "acil"  => app.SektorAyarOndalik("sla_acil_saat", 4),
        "dusuk" => app.SektorAyarOndalik("sla_dusuk_saat", 168),
        _       => app.SektorAyarOndalik("sla_normal_saat", 48),
    };
    // An opening time that cannot be parsed falls back to the current time.
    DateTime a = Cevir.Tarih(acilis) ?? Saat.Simdi;
    // Hours become whole seconds, so 1.5 hours adds 5400 seconds.
    return a.AddSeconds((double)Math.Round(saat * 3600, MidpointRounding.AwayFromZero)).ToString("yyyy-MM-dd HH:mm:ss", Inv);
}

// ═══════════════════════ SAKİN PORTALI ═══════════════════════

/// <summary>Giriş yapmış kullanıcının kişi kaydı. Kayıtlı kişi bulunmazsa null döner.</summary>
public static Kayit? KullaniciKisi(Uygulama app) {
    Kayit? k = app.Kimlik.Kullanici;
    if (k == null) return null;
    // The person linked to the portal user is tried first; the lowest id wins if several match.
    long kisiId = app.Db.DegerTam("SELECT `id` FROM `kisi` WHERE `portal_kullanici` = ? ORDER BY `id` LIMIT 1", k.Id);
    // The fallback applies only to "sakin" users with an e-mail, and only among persons with
    // portal access, matched on the lower-cased e-mail.
    if (kisiId == 0 && k.Metin("rol") == "sakin" && !k.Bos("eposta"))
        kisiId = app.Db.DegerTam("SELECT `id` FROM `kisi` WHERE `eposta` = ? AND `portal_erisimi` = 1 ORDER BY `id` LIMIT 1", k.Metin("eposta").ToLowerInvariant());
    if (kisiId == 0) return null;
    return app.Db.Satir("SELECT * FROM `kisi` WHERE `id` = ?", kisiId);
}

/// <summary>Kişiye bağlı bölümler.</summary>
public static List<Kayit> KisiBolumleri(Uygulama app, long kisiId) {
    var donen = new List<Kayit>();
    foreach (Kayit b in app.Db.Satirlar("SELECT * FROM `bagimsiz_bolum` WHERE `malik_id` = ? OR `oturan_id` = ? ORDER BY `site_id`, `blok`, `kapi_sira`", kisiId, kisiId)) {
        bool m = b.Tam("malik_id") == kisiId, o = b.Tam("oturan_id") == kisiId;
        // A person who is both owner and occupant gets "ikisi"; the role is set only on the
        // in-memory row.
        b["rol"] = m && o ? "ikisi" : (m ? "malik" : "kullanici");
        donen.Add(b);
    }
    return donen;
}

// ═══════════════════════ DUYURU ═══════════════════════

/// <summary>Rolün görünen adı.</summary>
public static string RolAdi(string rol) => rol switch { "malik" => "Malik", "kullanici" => "Kullanıcı", _ => "Malik ve kullanıcı" };

/// <summary>Duyurunun hedefine göre bölüm ve rolün alıcı olup olmadığı.</summary>
public static bool DuyuruUygun(Uygulama app, Kayit d, Kayit bolum, string rol) {
    // A null target means all residents, and any target not listed below also accepts everyone.
    string hedef = d["hedef"] == null ? "tum_sakinler" : d.Metin("hedef");
    return hedef switch {
        "blok"        => Kompakt(M(d["hedef_blok"])) == Kompakt(M(bolum["blok"])),
        "malikler"    => rol is "malik" or "ikisi",
        "kiracilar"   => rol == "kullanici",
        "borclular"   => BolumOzet(app, bolum.Id).VadesiGecen > 0,
        _             => true,
    };
}

/// <summary>Tüm bölümler dolaşılır; birden fazla bölümde geçen kişi bir kez alınır, uygunluk her bölüm için ayrı değerlendirilir.</summary>
public static OrderedDictionary<long, Kayit> DuyuruAlicilari(Uygulama app, Kayit d) {
    var donen = new OrderedDictionary<long, Kayit>();
    foreach (Kayit b in Bolumler(app, d.Tam("site_id"), true)) {
        var roller = new OrderedDictionary<long, string>();
        // An owner who also lives in the section gets "ikisi"; a different occupant gets a
        // separate "kullanici" entry.
        if (!b.Bos("malik_id")) roller[b.Tam("malik_id")] = b.Tam("malik_id") == b.Tam("oturan_id") ? "ikisi" : "malik";
        if (!b.Bos("oturan_id") && b.Tam("oturan_id") != b.Tam("malik_id")) roller[b.Tam("oturan_id")] = "kullanici";
        foreach (var (kid, rol) in roller) {
            // A person already added is skipped in later sections. A person ineligible in one
            // section can still qualify through another.
            if (donen.ContainsKey(kid) || !DuyuruUygun(app, d, b, rol)) continue;
            Kayit? kisi = app.Db.Satir("SELECT * FROM `kisi` WHERE `id` = ?", kid);
            // _bolum records the first qualifying section's name; ids with no kisi row are
            // dropped.
            if (kisi != null) { kisi["_bolum"] = b.Metin("ad"); donen[kid] = kisi; }
        }
    }
    return donen;
}

// ═══════════════════════ TAHAKKUK ═══════════════════════

/// <summary>Site ve döneme göre mükerrer aidat tahakkuku arama.</summary>
public static Kayit? MukerrerTahakkuk(Uygulama app, long siteId, string donem, string tur, long? haric = null) {
    // Only "aidat" accruals are checked; other types always return null.
    if (tur != "aidat") return null;
    // Cancelled accruals do not count as duplicates, but ones with a null status do.
    string sorgu = "SELECT * FROM `tahakkuk` WHERE `site_id` = ? AND `donem` = ? AND `tur` = 'aidat' AND (`durum` <> 'iptal' OR `durum` IS NULL)";
    var baglac = new List<object?> { siteId, donem };
    // A positive haric excludes the record being edited from the search.
    if (haric is > 0) { sorgu += " AND `id` <> ?"; baglac.Add(haric.Value); }
    return app.Db.Satir(sorgu + " LIMIT 1", baglac.ToArray());
}

/// <summary>Projeden satır üretimi — her bölüm için kullanıcı (aidat) ve malik (demirbaş / onarım avansı) payları ayrı satır olur.</summary>
public static List<TahakkukSatiri> SatirlarProjeden(Uygulama app, Kayit proje, IReadOnlyList<Kayit> bolumler, string donem) {
    var paylar = ProjePaylari(app, proje, bolumler);
    // The grand total over both shares of every section is the base for each line's PayOrani.
    decimal toplam = paylar.Values.Sum(p => p.Kullanici + p.Malik);
    string donemAdi = DonemAdi(donem);
    var donen = new List<TahakkukSatiri>();
    foreach (Kayit b in bolumler) {
        long bid = b.Id;
        // Each section can yield up to two lines, a user (aidat) line and an owner line, keyed
        // "id_kullanici" and "id_malik".
        foreach (var (anahtar, etiket) in new (string, string)[] { ("kullanici", "aidat"), ("malik", "demirbaş / onarım avansı") }) {
            ProjePayi? p = paylar.TryGetValue(bid, out var pp) ? pp : null;
            decimal tutar = p?.Tip(anahtar) ?? 0;
            // A section with no entry in paylar has a zero amount and is skipped here, so p is
            // non-null past this point.
            if (tutar <= 0) continue;
            // The breakdown and Muaf are kept only on the user line; the breakdown text is cut to
            // 250 characters.
            var dokum = p!.Dokum.Select(kv => kv.Key + " " + Tutar(kv.Value)).ToList();
            donen.Add(new TahakkukSatiri {
                Anahtar = bid.ToString(Inv) + "_" + anahtar, Bolum = b, BorcluTipi = anahtar,
                KisiId = BorcluKisi(b, anahtar), PayOrani = toplam > 0 ? Yuvarla(tutar / toplam * 100, 4) : 0m,
                Muaf = anahtar == "kullanici" ? p.Muaf : 0m, Tutar = tutar, Fark = 0m,
                Aciklama = donemAdi + " " + etiket,
                Dokum = anahtar == "kullanici" ? Tr.Kisalt(string.Join("; ", dokum), 250) : "",
            });
        }
    }
    return donen;
}

/// <summary>Dağıtılmış satırlar (aidat/sabit kalem tutarlarıyla).</summary>
public static List<TahakkukSatiri> SatirlarDagitarak(IReadOnlyList<Kayit> bolumler, decimal toplam, string yontem, string tip, string aciklama) {
    // ToDictionary throws if two sections share an id.
    var haritasi = bolumler.ToDictionary(b => b.Id);
    var donen = new List<TahakkukSatiri>();
    foreach (var (bid, p) in Dagit(bolumler, toplam, yontem, true)) {
        // Lines are kept when either the amount or the exemption is positive. Exempt-only lines
        // with zero amounts are still dropped later by TahakkukOlustur.
        if (p.Tutar <= 0 && p.Muaf <= 0) continue;
        var b = haritasi[bid];
        donen.Add(new TahakkukSatiri {
            Anahtar = bid.ToString(Inv) + "_" + tip, Bolum = b, BorcluTipi = tip, KisiId = BorcluKisi(b, tip),
            PayOrani = Yuvarla(p.Oran * 100, 4), Muaf = p.Muaf, Tutar = p.Tutar, Fark = p.Fark, Aciklama = aciklama, Dokum = "",
        });
    }
    return donen;
}

/// <summary>Başlık ve satırlardan tahakkuk kaydı oluşturur; mükerrer kontrolü çağıranda yapılır.</summary>
public static long TahakkukOlustur(Uygulama app, Kayit baslik, IEnumerable<TahakkukSatiri> satirlar, bool onayla) {
    var kalemler = new List<Kayit>();
    foreach (var s in satirlar) {
        // Lines with no positive amount never become items.
        if (s.Tutar <= 0) continue;
        // A non-positive person id is stored as null.
        kalemler.Add(new Kayit { ["bagimsiz_bolum_id"] = s.Bolum.Id, ["kisi_id"] = s.KisiId is > 0 ? s.KisiId : null,
            ["borclu_tipi"] = s.BorcluTipi, ["pay_orani"] = s.PayOrani, ["tutar"] = Yuvarla(s.Tutar), ["aciklama"] = s.Aciklama });
    }
    // Throws when every line was dropped.
    if (kalemler.Count == 0) throw new Hata("Tahakkuk edilecek tutar bulunamadı.");
    var veri = baslik.Kopya();
    // A status already present in the header takes precedence over the onayla choice.
    if (!veri.ContainsKey("durum")) veri["durum"] = onayla ? "onaylandi" : "taslak";
    // The header is saved through Bayrakla under "tahakkuk_kaynak" with the items passed as
    // kalemler; the new record's id is returned.
    return Bayrakla("tahakkuk_kaynak", () => app.Kaydet("tahakkuk", veri, null, kalemler, KaydetSecenek.SessizSecenek));
}
}
