using System.Globalization;
using System.Text.Json;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using Microsoft.Win32;

namespace SiteDefter;

/// <summary>Seçenek listeleri, kayıt tipleri ve banka ekstresi aktarımı.</summary>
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
		Dictionary<long, (string Ad, List<string> Ibanlar)> Kisiler,
		Dictionary<long, decimal> Acik, Dictionary<long, decimal> Aidat, bool TekBlok);

	/// <summary>
	/// Both ids are null when no unit or person was matched; Neden carries the reason behind the
	/// score.
	/// </summary>
	public sealed record EslesmeSonucu(long? BolumId, long? KisiId, int Puan, string Neden);

	/// <summary>
	/// Reads ';'-separated text (tab-separated when the first line has tabs but no ';', as pasted from
	/// Excel); "..." quotes a cell and "" inside it is one quote, as Alintila writes. Cells are trimmed,
	/// blank lines dropped.
	/// </summary>
	public static List<List<string>> CsvOku(string metin)
	{
		metin ??= "";
		string ilk = metin.Split('\n')[0];
		char ayrac = ilk.Contains('\t') && !ilk.Contains(';') ? '\t' : ';';
		var satirlar = new List<List<string>>();
		var satir = new List<string>();
		var hucre = new System.Text.StringBuilder();
		bool tirnak = false;
		void HucreBitir() { satir.Add(hucre.ToString().Trim(PhpBosluk)); hucre.Clear(); }
		void SatirBitir() { HucreBitir(); if (satir.Exists(h => h.Length > 0)) satirlar.Add(satir); satir = []; }
		for (int i = 0; i < metin.Length; i++)
		{
			char c = metin[i];
			if (tirnak)
			{
				if (c != '"') hucre.Append(c);
				else if (i + 1 < metin.Length && metin[i + 1] == '"') { hucre.Append('"'); i++; }
				else tirnak = false;
			}
			else if (c == '"' && hucre.ToString().Trim(PhpBosluk).Length == 0) { hucre.Clear(); tirnak = true; }
			else if (c == ayrac) HucreBitir();
			else if (c == '\n') SatirBitir();
			else if (c != '\r') hucre.Append(c);
		}
		SatirBitir();
		return satirlar;
	}

	/// <summary>
	/// File bytes to text: a byte-order mark picks its encoding; otherwise strict UTF-8, falling back
	/// to Windows-1254 (Turkish) for bank exports that are not UTF-8.
	/// </summary>
	public static string MetinCoz(byte[] veri)
	{
		System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
		foreach (var e in new System.Text.Encoding[] { System.Text.Encoding.UTF8, System.Text.Encoding.UTF32, System.Text.Encoding.Unicode, System.Text.Encoding.BigEndianUnicode })
			if (veri.AsSpan().StartsWith(e.Preamble)) return e.GetString(veri, e.Preamble.Length, veri.Length - e.Preamble.Length);
		try { return new System.Text.UTF8Encoding(false, true).GetString(veri); }
		catch (System.Text.DecoderFallbackException) { return System.Text.Encoding.GetEncoding(1254).GetString(veri); }
	}

	/// <summary>
	/// Guesses the column map from header names (SablonAlanlari → column index). "baslik" is 1, or 0
	/// when the first row already holds a date and so is data.
	/// </summary>
	public static Dictionary<string, int> SablonTahmin(IReadOnlyList<string> baslik)
	{
		// Checked in this order, so "Karşı IBAN" / "Gönderen IBAN" are IBANs and "Alacak Tutarı" a credit column.
		(string Alan, string[] Kelimeler)[] kurallar =
		[
			("iban", ["IBAN"]), ("tarih", ["TARIH"]), ("aciklama", ["ACIKLAMA", "DETAY"]), ("alacak", ["ALACAK"]),
			("borc", ["BORC"]), ("tutar", ["TUTAR", "MIKTAR"]), ("gonderen", ["GONDEREN", "KARSITARAF", "ALICI", "UNVAN", "ADSOYAD"]),
			("referans", ["REFERANS", "DEKONT", "FISNO", "ISLEMNO", "REF"])
		];
		var sablon = new Dictionary<string, int>(StringComparer.Ordinal);
		for (int i = 0; i < baslik.Count; i++)
		{
			string h = Kompakt(baslik[i]);
			var kural = kurallar.FirstOrDefault(k => !sablon.ContainsKey(k.Alan) && k.Kelimeler.Any(h.Contains));
			if (kural.Alan != null) sablon[kural.Alan] = i;
		}
		sablon["baslik"] = baslik.Any(h => Alan.TarihCoz((h ?? "").Trim()) != null) ? 0 : 1;
		return sablon;
	}

	/// <summary>The column map saved on the account (kasa_banka.ekstre_sablonu, JSON); null when none or unreadable.</summary>
	public static Dictionary<string, int>? KayitliSablon(string? saklanan)
	{
		if (string.IsNullOrWhiteSpace(saklanan)) return null;
		try { return JsonSerializer.Deserialize<Dictionary<string, int>>(saklanan) is { } d ? new(d, StringComparer.Ordinal) : null; }
		catch (JsonException) { return null; }
	}

	/// <summary>
	/// Imports statement rows (dd.MM.yyyy dates, Turkish amounts; the first row skipped unless
	/// sablon["baslik"] is 0) through app.Kaydet, so HareketOnce keys and scores each one. Outflows are
	/// stored positive with yon=cikis. Already imported rows count as duplicates, rows without a date
	/// or amount as faulty. The map and the latest statement date are saved on the account.
	/// </summary>
	public static AktarimSonucu EkstreAktar(Uygulama app, long hesapId, IReadOnlyList<IReadOnlyList<string>> satirlar,
		IReadOnlyDictionary<string, int> sablon)
	{
		string? sonTarih = app.Db.Satir("SELECT `son_ekstre_tarihi` FROM `kasa_banka` WHERE `id` = ?", hesapId) is { } hesap
			? hesap.MetinVeyaNull("son_ekstre_tarihi") : throw new Hata("Ekstre aktarılacak hesap bulunamadı.");
		string Hucre(IReadOnlyList<string> r, string alan) =>
			sablon.TryGetValue(alan, out int i) && i >= 0 && i < r.Count ? (r[i] ?? "").Trim(PhpBosluk) : "";
		static string? BosIseNull(string s) => s.Length > 0 ? s : null;
		int eklenen = 0, mukerrer = 0, hatali = 0, oneri = 0;
		foreach (var r in satirlar.Skip(sablon.TryGetValue("baslik", out int b) && b == 0 ? 0 : 1))
		{
			if (r.All(string.IsNullOrWhiteSpace)) continue;
			string? tarih = Alan.TarihCoz(Hucre(r, "tarih"));
			// One signed amount column, or a credit and/or a debit column.
			decimal? tutar = TutarCoz(Hucre(r, "tutar")), alacak = TutarCoz(Hucre(r, "alacak")), borc = TutarCoz(Hucre(r, "borc"));
			if (tutar is null && (alacak ?? borc) is not null) tutar = Math.Abs(alacak ?? 0m) - Math.Abs(borc ?? 0m);
			if (tarih is null || tutar is null or 0m) { hatali++; continue; }
			string yon = tutar < 0 ? "cikis" : "giris", aciklama = Hucre(r, "aciklama"), referans = Hucre(r, "referans");
			decimal miktar = Math.Abs(tutar.Value);
			if (string.CompareOrdinal(tarih, sonTarih ?? "") > 0) sonTarih = tarih;
			// Checked before saving rather than by catching HareketOnce's Hata, so the enclosing transaction stays clean.
			if (app.Db.DegerTam("SELECT COUNT(*) FROM `banka_hareketi` WHERE `tekil_anahtar` = ?", TekilAnahtar(hesapId, tarih, miktar, yon, referans, aciklama)) > 0)
			{ mukerrer++; continue; }
			try
			{
				long id = app.Kaydet("banka_hareketi", new Kayit
				{
					["hesap_id"] = hesapId, ["tarih"] = tarih, ["tutar"] = miktar, ["yon"] = yon, ["aciklama"] = BosIseNull(aciklama),
					["gonderen_ad"] = BosIseNull(Hucre(r, "gonderen")), ["gonderen_iban"] = BosIseNull(Hucre(r, "iban")), ["referans"] = BosIseNull(referans),
					["eslesme_durumu"] = "bekliyor",
				}, null, null, KaydetSecenek.SessizSecenek);
				eklenen++;
				if (app.Db.DegerMetin("SELECT `eslesme_durumu` FROM `banka_hareketi` WHERE `id` = ?", id) == "oneri") oneri++;
			}
			catch (Hata) { hatali++; }
		}
		var guncel = new Kayit { ["ekstre_sablonu"] = JsonSerializer.Serialize(sablon), ["son_ekstre_tarihi"] = sonTarih };
		Bayrakla("ekstre_aktarim", () => app.Kaydet("kasa_banka", guncel, hesapId, null, KaydetSecenek.SessizSecenek));
		return new AktarimSonucu(eklenen, mukerrer, hatali, oneri);
	}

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
}
