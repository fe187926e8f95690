using CY.Arayuz;
using CY.Veri;

namespace SiteDefter;

/// <summary>SD04 Isinma Gideri + Hesap Merkezi: proje uygulamalari (ana kabuk).</summary>
public static partial class Sd
{
    public sealed partial record IsinmaSonucu(OrderedDictionary<string, Sd.IsinmaPayi> Satirlar, decimal ToplamM2, decimal ToplamBirim, bool SadeceM2);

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
