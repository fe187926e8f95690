using CY.Arayuz;
using CY.Veri;

namespace SiteDefter;

/// <summary>Kasa / banka hesap hareketleri ve bakiyesi; tahakkuk, mahsup, ekstre ve dağıtımın veri tipleri.</summary>
public static partial class Sd
{
    public sealed record IsinmaSonucu(OrderedDictionary<string, IsinmaPayi> Satirlar, decimal ToplamM2, decimal ToplamBirim, bool SadeceM2);

    /// <summary>Tip bazli gider/alacak tahakkuku: hesaplanmis satir + dokum ozeti.</summary>
    public sealed class TahakkukSatiri
    {
        public string Anahtar { get; set; } = string.Empty;
        public Kayit Bolum { get; set; } = new();
        public long? KisiId { get; set; }
        /// <summary>
        /// Defaults to the user type; "malik" is the other value recognised by ProjePayi.Tip.
        /// </summary>
        public string BorcluTipi { get; set; } = "kullanici";
        public decimal? PayOrani { get; set; }
        public decimal Muaf { get; set; }
        public decimal Tutar { get; set; }
        public decimal Fark { get; set; }
        public string Dokum { get; set; } = string.Empty;
        public string? Aciklama { get; set; }
    }

    public sealed record SiteKurali(decimal Oran, string Esas, bool OnceTazminat);

    /// <summary>Hesabın tarih gün sonundaki bakiyesi (null = bugün): açılış bakiyesi + girişler − çıkışlar.</summary>
    public static decimal HesapBakiye(Uygulama app, long hesapId, string? tarih = null)
    {
        // From the start (""), so the opening balance is among the movements, dated or not.
        return Yuvarla(HesapHareketleri(app, hesapId, "", Gun10(tarih ?? Tr.Bugun())).Sum(x => x.Giris - x.Cikis));
    }

    /// <summary>Hesabın bas–bit (dahil) hareketleri tarih sırasıyla: iptal edilmemiş tahsilatlar, ödenmiş giderler
    /// (KDV dahil, ödeme tarihiyle), virmanlar, diğer gelir/çıkışlar ve dönemdeki açılış bakiyesi. V/Id açılacak kaydı gösterir.</summary>
    public static List<HesapHareketi> HesapHareketleri(Uygulama app, long hesapId, string bas, string bit)
    {
        var liste = new List<(int Sira, HesapHareketi H)>();
        static string Birlestir(params string[] p) => string.Join(" · ", p.Where(Dolu));
        var h = app.Db.Satir("SELECT `acilis_bakiye`, `acilis_tarihi` FROM `kasa_banka` WHERE `id` = ?", hesapId);
        // The opening balance is a movement on its date; an account without one opened at the start ("").
        if (h is not null && h.Ondalik("acilis_bakiye") != 0
            && Gun10(h.Metin("acilis_tarihi")) is var a && string.CompareOrdinal(a, bas) >= 0 && string.CompareOrdinal(a, bit) <= 0)
            liste.Add((-1, new HesapHareketi(a, "Açılış bakiyesi", "", Math.Max(h.Ondalik("acilis_bakiye"), 0m), Math.Max(-h.Ondalik("acilis_bakiye"), 0m), "kasa_banka", hesapId)));
        foreach (var t in app.Db.Satirlar("SELECT t.`id`, t.`tarih`, t.`tutar`, t.`aciklama`, b.`ad` AS bolum FROM `tahsilat` t LEFT JOIN `bagimsiz_bolum` b ON b.`id` = t.`bagimsiz_bolum_id` "
                     + "WHERE t.`hesap_id` = ? AND COALESCE(t.`iptal`, 0) = 0 AND substr(t.`tarih`, 1, 10) BETWEEN ? AND ?", hesapId, bas, bit))
            liste.Add((0, new HesapHareketi(Gun10(t.Metin("tarih")), "Tahsilat", Birlestir(t.Metin("bolum"), t.Metin("aciklama")), t.Ondalik("tutar"), 0m, "tahsilat", t.Id)));
        foreach (var g in app.Db.Satirlar("SELECT `id`, COALESCE(`odeme_tarihi`, `tarih`) AS t, COALESCE(`toplam`, `tutar`) AS tutar, `gider_kalemi`, `tedarikci`, `aciklama` FROM `gider` "
                     + "WHERE `hesap_id` = ? AND `odeme_durumu` = 'odendi' AND substr(COALESCE(`odeme_tarihi`, `tarih`), 1, 10) BETWEEN ? AND ?", hesapId, bas, bit))
            liste.Add((2, new HesapHareketi(Gun10(g.Metin("t")), "Gider", Birlestir(GiderKalemleri.TryGetValue(g.Metin("gider_kalemi"), out var ad) ? ad : g.Metin("gider_kalemi"), g.Metin("tedarikci"), g.Metin("aciklama")),
                0m, g.Ondalik("tutar"), "gider", g.Id)));
        foreach (var v in app.Db.Satirlar("SELECT * FROM `hesap_hareketi` WHERE (`hedef_hesap_id` = ? OR `kaynak_hesap_id` = ?) AND substr(`tarih`, 1, 10) BETWEEN ? AND ?", hesapId, hesapId, bas, bit))
        {
            // The receiving side of a transfer sees money in, the paying side money out.
            bool giris = v.Tam("hedef_hesap_id") == hesapId;
            string tur = (v["tur"] is null ? "virman" : v.Metin("tur")) switch
            { "diger_gelir" => "Diğer gelir", "diger_cikis" => "Diğer çıkış", _ => giris ? "Gelen virman" : "Giden virman" };
            liste.Add((giris ? 1 : 3, new HesapHareketi(Gun10(v.Metin("tarih")), tur, Birlestir(v.Metin("aciklama"), v.Metin("belge_no")),
                giris ? v.Ondalik("tutar") : 0m, giris ? 0m : v.Ondalik("tutar"), "hesap_hareketi", v.Id)));
        }
        // Same-day order: money in before money out, then by id, so running balances are reproducible.
        return liste.OrderBy(x => x.H.Tarih, StringComparer.Ordinal).ThenBy(x => x.Sira).ThenBy(x => x.H.Id).Select(x => x.H).ToList();
    }

    /// <summary>Sitenin ödeme yoluna göre aktif varsayılan hesabı: nakit → kasa, kredi kartı → POS (yoksa banka),
    /// havale/EFT ve diğerleri → banka; hesap yoksa null.</summary>
    public static long? VarsayilanHesap(Uygulama app, long siteId, string odemeYolu)
    {
        foreach (var tur in odemeYolu switch { "nakit" => new[] { "kasa" }, "kredi_karti" => new[] { "pos", "banka" }, _ => new[] { "banka" } })
        {
            long id = app.Db.DegerTam("SELECT `id` FROM `kasa_banka` WHERE `site_id` = ? AND `tur` = ? AND COALESCE(`aktif`, 1) = 1 ORDER BY `id` LIMIT 1", siteId, tur);
            if (id != 0) return id;
        }
        return null;
    }

    private sealed class BorcDurumu
    {
        public required Kayit Kayit { get; init; }
        public decimal Kalan { get; set; }
        public decimal Birikmis { get; set; }
        public decimal TazOdenen { get; set; }
        public required string Son { get; set; }
        public long Kisi { get; init; }
    }

    /// <summary>Ekstre paneli: bolum bazli hesap dokumu.</summary>
    public sealed class BolumOzeti
    {
        public decimal Anapara { get; set; }
        public decimal VadesiGecen { get; set; }
        public decimal Tazminat { get; set; }
        public decimal Avans { get; set; }
        public decimal Net { get; set; }
        public List<string> Donemler { get; } = new();
        public string? EnEskiVade { get; set; }
        public int GecikmeGun { get; set; }
        public int AcikBorc { get; set; }
    }
    public sealed record EkstreSatiri(string Tarih, string Belge, string Aciklama,
        decimal Borc, decimal Alacak, decimal Bakiye, string Tur, long Id);
    public sealed record EkstreVerisi(List<EkstreSatiri> Satirlar, BolumOzeti Ozet);

    /// <summary>Islem Merkezi borclu grubu: bolum x en eski vade x kisi set'i (eklenme sirasi = ilk gorulme).</summary>
    public sealed class BorcluGrubu
    {
        public long BolumId { get; init; }
        public long SiteId { get; init; }
        public required string EnEski { get; init; }
        /// <summary>
        /// Debt ids and persons are mutable lists with no duplicate check, so callers must avoid
        /// adding the same id twice.
        /// </summary>
        public List<long> BorcIdler { get; } = new();
        public List<long> Kisiler { get; } = new();
        public decimal Anapara { get; set; }
        public decimal Tazminat { get; set; }
        /// <summary>
        /// Always exactly four ageing buckets by day count: index 0 is 0-30, 1 is 31-60, 2 is
        /// 61-90, 3 is over 90; the array is fixed and cannot be replaced.
        /// </summary>
        public decimal[] Yas { get; } = new decimal[4]; // 0-30 / 31-60 / 61-90 / 90+
        public int Gun { get; set; }
        public List<string> Donemler { get; } = new();
        /// <summary>
        /// Starts as "yok" until a group is marked otherwise.
        /// </summary>
        public string Icra { get; set; } = "yok";
        public string? SonBildirim { get; set; }
    }

    public sealed class ProjePayi
    {
        public decimal Kullanici { get; set; }
        public decimal Malik { get; set; }
        public decimal Muaf { get; set; }
        /// <summary>
        /// Ordinal comparer makes keys case-sensitive, and the breakdown keeps entries in insertion
        /// order.
        /// </summary>
        public OrderedDictionary<string, decimal> Dokum { get; } = new(System.StringComparer.Ordinal);
        /// <summary>
        /// Muaf is not part of the total; only the user and owner shares add up to it.
        /// </summary>
        public decimal Toplam => Kullanici + Malik;
        /// <summary>
        /// Any value other than "malik", including an unknown or misspelled type, returns the user
        /// share, so only the exact ordinal string "malik" selects the owner share.
        /// </summary>
        public decimal Tip(string tip) => tip == "malik" ? Malik : Kullanici;
    }

    public sealed class DagitimPayi
    {
        public decimal Agirlik { get; set; }
        public decimal Oran { get; set; }
        public decimal Brut { get; set; }
        public decimal Muaf { get; set; }
        public decimal Tutar { get; set; }
        public decimal Fark { get; set; }
    }
}
