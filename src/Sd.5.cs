using System.Globalization;
using System.Text.Json;
using ALMERO.Arayuz;
using ALMERO.Belge;
using ALMERO.Veri;
using Microsoft.Win32;

namespace SiteDefter;

/// <summary>Site Defter — yardımcıları ve kuralları.</summary>
public static partial class Sd
{
	/// <summary>
	/// Whitespace set mirrors PHP trim's defaults, including the NUL and vertical tab characters
	/// that .NET Trim() without arguments would not treat the same way.
	/// </summary>
	private static readonly char[] PhpBosluk = [' ', '\t', '\n', '\r', '\0', '\v'];

	/// <summary>
	/// Field names a bank statement template may map columns to; both a single amount and separate
	/// credit and debit columns are allowed.
	/// </summary>
	public static readonly string[] SablonAlanlari =
		["tarih", "aciklama", "tutar", "alacak", "borc", "gonderen", "iban", "referans"];

	/// <summary>
	/// "tahsil_edildi" shares rank 0 with "yok", so a collected file orders with ones never
	/// pursued, not after "icrada".
	/// </summary>
	private static readonly Dictionary<string, int> IcraSirasi = new(StringComparer.Ordinal)
	{
		["yok"] = 0,
		["ihtar_gonderildi"] = 1,
		["icrada"] = 2,
		["tahsil_edildi"] = 0
	};

	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	/// <summary>
	/// Ordered so that lists built from it keep this display order; keys are compared ordinally, so
	/// casing must match exactly.
	/// </summary>
	public static readonly OrderedDictionary<string, string> GiderKalemleri =
		new(StringComparer.Ordinal)
		{
			["kapici"] = "Kap\u0131c\u0131 / g\u00f6revli \u00fccreti",
			["kaloriferci"] = "Kaloriferci \u00fccreti",
			["bahcivan"] = "Bah\u00e7\u0131van \u00fccreti",
			["bekci"] = "Bek\u00e7i \u00fccreti",
			["yonetici_ucreti"] = "Y\u00f6netici \u00fccreti",
			["sgk_vergi"] = "SGK primi ve vergi",
			["elektrik"] = "Ortak alan elektri\u011fi",
			["su"] = "Ortak su",
			["dogalgaz"] = "Do\u011falgaz / yak\u0131t",
			["asansor"] = "Asans\u00f6r bak\u0131m ve kontrol",
			["temizlik"] = "Temizlik malzemesi / hizmeti",
			["guvenlik"] = "G\u00fcvenlik hizmeti",
			["peyzaj"] = "Bah\u00e7e ve peyzaj",
			["sigorta"] = "Bina sigortas\u0131",
			["yonetim_hizmeti"] = "Profesyonel y\u00f6netim hizmeti",
			["banka_kirtasiye"] = "Banka, k\u0131rtasiye, posta",
			["onarim"] = "Bak\u0131m ve onar\u0131m",
			["demirbas"] = "Demirba\u015f ve yat\u0131r\u0131m",
			["diger"] = "Di\u011fer"
		};

	/// <summary>
	/// Keys here must also exist in GiderKalemleri; these expense items fall to the owner rather
	/// than the occupant.
	/// </summary>
	public static readonly string[] MalikKalemleri = ["demirbas", "onarim"];

	public static readonly OrderedDictionary<string, string> Dagitim =
		new(StringComparer.Ordinal)
		{
			["esit"] = "E\u015fit pay",
			["arsa_payi"] = "Arsa pay\u0131",
			["m2"] = "Br\u00fct m\u00b2",
			["katsayi"] = "Aidat katsay\u0131s\u0131"
		};

	public static readonly OrderedDictionary<string, string> BorcluTipi =
		new(StringComparer.Ordinal)
		{
			["kullanici"] = "Kullanıcı (oturan)",
			["malik"] = "Kat maliki"
		};

	public static readonly OrderedDictionary<string, string> TahakkukTuru =
		new(StringComparer.Ordinal)
		{
			["aidat"] = "Aylık aidat / avans",
			["ek_gider"] = "Ek gider",
			["yakit"] = "Yakıt / ısınma",
			["demirbas"] = "Demirbaş / onarım",
			["diger"] = "Diğer"
		};

	/// <summary>
	/// Keys are zero-padded two-digit months, so "1" will not be found; look up with "01" through
	/// "12".
	/// </summary>
	public static readonly IReadOnlyDictionary<string, string> Aylar =
		new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["01"] = "Ocak", ["02"] = "\u015eubat", ["03"] = "Mart", ["04"] = "Nisan",
			["05"] = "May\u0131s", ["06"] = "Haziran", ["07"] = "Temmuz",
			["08"] = "A\u011fustos", ["09"] = "Eyl\u00fcl", ["10"] = "Ekim",
			["11"] = "Kas\u0131m", ["12"] = "Aral\u0131k"
		};

	public static readonly OrderedDictionary<string, string> Cogunluk =
		new(StringComparer.Ordinal)
		{
			["oy_coklugu"] = "Oy çokluğu (katılanların yarıdan fazlası)",
			["sayi_ve_arsa"] = "Sayı ve arsa payı çoğunluğu",
			["nitelikli_2_3"] = "Beşte üç / üçte iki nitelikli çoğunluk (2/3)",
			["nitelikli_4_5"] = "Beşte dört nitelikli çoğunluk (4/5)",
			["oybirligi"] = "Oybirliği (tüm kat malikleri)"
		};

	public static readonly IReadOnlyDictionary<string, string> TipKisa =
		new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["daire"] = "Daire", ["dukkan"] = "Dükkân", ["ofis"] = "Ofis",
			["depo"] = "Depo", ["otopark"] = "Otopark"
		};

	public sealed record HesapHareketi(string Tarih, string Tur, string Aciklama,
		decimal Giris, decimal Cikis, string V, long Id);

	/// <summary>
	/// Counts from one statement import: rows added, rows skipped as duplicates, rows rejected, and
	/// rows given a suggested match.
	/// </summary>
	public sealed record AktarimSonucu(int Eklenen, int Mukerrer, int Hatali, int Oneri);

	public sealed record EslesmeBaglami(List<Kayit> Bolumler,
		Dictionary<long, (string, List<string>)> Kisiler,
		Dictionary<long, decimal> Acik, Dictionary<long, decimal> Aidat, bool TekBlok);

	/// <summary>
	/// Both ids are null when no unit or person was matched; Neden carries the reason behind the
	/// score.
	/// </summary>
	public sealed record EslesmeSonucu(long? BolumId, long? KisiId, int Puan, string Neden);

	public sealed record IsinmaGirdisi(decimal M2, decimal Birim, bool Okunamadi);

	public sealed class IsinmaPayi
	{
		public decimal M2 { get; set; }
		public decimal BirimHesap { get; set; }
		/// <summary>
		/// Set when the share rests on an estimate rather than a meter reading.
		/// </summary>
		public bool Tahmini { get; set; }
		public decimal Ortak { get; set; }
		public decimal Tuketim { get; set; }
		public decimal Toplam { get; set; }
	}

	public sealed partial record IsinmaSonucu
	{
	}
}
