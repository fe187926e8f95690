/*
 * Renders a condominium owners' meeting as a four-step page: call, attendance with quorum,
 * decisions, and minutes. Ciz resolves the meeting record from page parameters and shows a list of
 * recent meetings when none is found. Otherwise it picks a step from the "adim" parameter or from
 * the meeting's status, then draws a summary grid and a step strip above that step's body. Each
 * step gets the local git callback, which rewrites the parameters and refreshes the page. So after
 * a save the whole page is rebuilt from freshly read records rather than patched in place.
 */
namespace SiteDefter;

using System.Globalization;
using CY.Arayuz;
using CY.Veri;

/// <summary>
/// Kat malikleri kurulu toplantı akışı: çağrı → hazirun (yeter sayı) → gündem ve kararlar →
/// tutanak. Her adım aynı sayfa içinde sekmeyle değiştirilir (<see cref="Adimlar"/>).
/// </summary>
public static class GenelKurulSayfasi
{
	/// <summary>
	/// Invariant culture keeps ids passed back as page parameters and the displayed counts free of
	/// locale-specific digit grouping.
	/// </summary>
	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	/// <summary>
	/// Keys are the only step values accepted from the "adim" parameter, compared ordinally.
	/// Insertion order fixes the left-to-right order of the step buttons.
	/// </summary>
	private static readonly OrderedDictionary<string, string> Adimlar = new(StringComparer.Ordinal)
	{
		["cagri"] = "1. Çağrı",
		["hazirun"] = "2. Hazirun ve yeter sayı",
		["kararlar"] = "3. Gündem ve kararlar",
		["tutanak"] = "4. Tutanak",
	};

	/// <summary>
	/// Returns a SayfaIcerigi for a found meeting, or the bare list element from Liste when no
	/// meeting can be resolved.
	/// </summary>
	public static object Ciz(Uygulama app, SayfaBaglami b)
	{
		var id = b.AlTam("id");
		// A zero "id" falls back to the "genel_kurul" parameter. If both are zero, no lookup is
		// made and the list is shown.
		if (id == 0) id = b.AlTam("genel_kurul");
		var kurul = id == 0 ? null : app.Bul("genel_kurul", id);
		if (kurul == null) return Liste(app, b);

		// Clearing first drops every other parameter, so only the meeting id and the target step
		// survive into the refreshed page.
		void git(string hedef)
		{
			b.Parametreler.Clear();
			b.Parametreler["id"] = id.ToString(Inv);
			b.Parametreler["adim"] = hedef;
			b.Yenile();
		}

		var adim = b.Al("adim") ?? string.Empty;
		// A missing or unknown step is derived from status: "planlandi" opens the call step and
		// "cagri_yapildi" opens attendance. Any other status opens decisions, so the minutes step
		// is reached only by choosing it explicitly.
		if (!Adimlar.ContainsKey(adim))
			adim = kurul.Metin("durum") switch { "planlandi" => "cagri", "cagri_yapildi" => "hazirun", _ => "kararlar" };
		// A missing site row becomes an empty record, so the page title simply ends with an empty
		// site name instead of failing.
		var site = app.Db.Satir("SELECT * FROM `site` WHERE `id` = ?", kurul.Tam("site_id")) ?? new();
		var oturum = Sd.Ya(kurul.Metin("oturum"), "birinci");
		// The quorum flag comes from the counts stored on the meeting record, not from unsaved
		// attendance edits. It drives the summary tile and is passed to the decisions step.
		var yeter = Sd.YeterSayi(kurul.Tam("toplam_bolum"), kurul.Tam("katilan_bolum"), kurul.Ondalik("katilan_arsa_orani"), oturum);

		var ozet = Ui.Izgara(
		[
			Ui.Istatistik("Toplantı", Tr.TarihSaatBicim(kurul["toplanti_tarihi"]), "takvim", "mavi", kurul.Metin("yer")),
			Ui.Istatistik("Katılım", kurul.Tam("katilan_bolum").ToString(Inv) + " / " + kurul.Tam("toplam_bolum").ToString(Inv),
				"kullanicilar", "mor", "Arsa payı %" + Tr.SayiKisa(kurul["katilan_arsa_orani"], 2)),
			Ui.Istatistik("Yeter sayı", yeter ? "Sağlandı" : "Sağlanmadı", yeter ? "onay" : "uyari", yeter ? "yesil" : "kirmizi",
				kurul.Metin("oturum") == "ikinci" ? "İkinci toplantı" : "Birinci toplantı"),
			Ui.Istatistik("Durum", app.Goster("genel_kurul", "durum", kurul["durum"]), "terazi", "turuncu", app.GorunumAdi("site", kurul.Tam("site_id"))),
		], 4);

		var adimSeridi = new System.Windows.Controls.WrapPanel();
		foreach (var (anahtar, ad) in Adimlar)
		{
			// Each button captures its own loop key, because foreach variables are per-iteration
			// in C#. The current step gets the "ana" style and the others "hayalet".
			var dugme = Ui.Buton(ad, anahtar == adim ? "ana" : "hayalet", null, () => git(anahtar));
			dugme.Margin = new System.Windows.Thickness(0, 0, 8, 0);
			adimSeridi.Children.Add(dugme);
		}

		// The default arm covers "tutanak", which is the only remaining valid key at this point.
		System.Windows.UIElement govde = adim switch
		{
			"cagri" => Cagri(app, kurul, git),
			"hazirun" => Hazirun(app, kurul, git),
			"kararlar" => Kararlar(app, kurul, yeter, git),
			_ => Tutanak(app, kurul, git),
		};

		return new SayfaIcerigi(Ui.Dikey(16,
				ozet,
				Ui.Kart(adimSeridi, null, null, null, new System.Windows.Thickness(14, 12, 14, 12)),
				govde),
			"Genel kurul — " + kurul.Metin("toplanti_no") + " · " + site.Metin("ad"))
		{
			// "Tüm toplantılar" clears all parameters, so the next Ciz call finds id 0 and falls
			// through to Liste.
			Aksiyonlar = { Ui.Buton("Kurul kaydı", "hayalet", "terazi", () => Gezgin.Ac("genel_kurul", id)),
				Ui.Buton("Tüm toplantılar", "hayalet", "liste", () => { b.Parametreler.Clear(); b.Yenile(); }) },
		};
	}

	private static System.Windows.UIElement Liste(Uygulama app, SayfaBaglami b)
	{
		// Only the 30 most recent meetings, by meeting date descending, are listed.
		var kurullar = app.Listele("genel_kurul", new Kosul(), "toplanti_tarihi DESC", 30);
		// Cell order must match the six column headers below.
		var satirlar = kurullar.Select(k => (object[])
			[k.Metin("toplanti_no"), app.GorunumAdi("site", k.Tam("site_id")), SdArayuz.SecimRozeti(app, "genel_kurul", "tur", k["tur"]),
				Tr.TarihSaatBicim(k["toplanti_tarihi"]), SdArayuz.SecimRozeti(app, "genel_kurul", "durum", k["durum"]),
				k.Tam("katilan_bolum").ToString(Inv) + " / " + k.Tam("toplam_bolum").ToString(Inv)]).ToList();
		// The row-click handler indexes kurullar with the row index. This depends on satirlar
		// keeping the same order and count as kurullar.
		return Ui.Dikey(16,
			Ui.Kart(Ui.Tablo(
					["Toplantı", new TabloSutunu("Site", false, "1.6*", 0, false), "Tür", "Tarih", "Durum", (TabloSutunu)"Katılım:sag"],
					satirlar,
					null,
					i => { b.Parametreler.Clear(); b.Parametreler["id"] = kurullar[i].Id.ToString(Inv); b.Yenile(); },
					"Henüz kurul toplantısı yok."),
				"Kat malikleri kurulları",
				Ui.Buton("Yeni toplantı", "ana", "ekle", () => b.YeniKayit("genel_kurul"))),
			SdArayuz.Not("Yeni toplantı kaydedildiğinde hazirun cetveli sitenin bağımsız bölümlerinden otomatik oluşur."));
	}

	/// <summary>1. Çağrı: gündem, toplantı tarihi, son çağrı günü ve çağrı · KMK m.29.</summary>
	private static System.Windows.UIElement Cagri(Uygulama app, Kayit kurul, Action<string> git)
	{
		var id = kurul.Id;
		var bugun = Tr.Bugun();
		// Dates here are handled as text. The call date is saved in year-month-day form, so an
		// ordinal string comparison orders it correctly against the last call day when both share
		// that layout.
		var sonGun = kurul.Metin("son_cagri_tarihi");
		var icerik = Ui.Dikey(16);

		// When a call date exists, a date on or before the last allowed day shows a success
		// notice. A later date shows an error.
		if (!kurul.Bos("cagri_tarihi"))
			icerik.Children.Add(string.CompareOrdinal(kurul.Metin("cagri_tarihi"), sonGun) <= 0
				? Ui.Uyari("Çağrı " + Tr.TarihBicim(kurul["cagri_tarihi"]) + " tarihinde yapıldı; toplantıdan en az 15 gün önce (KMK m.29) — uygun.", "basari")
				: Ui.Uyari("Çağrı " + Tr.TarihBicim(kurul["cagri_tarihi"]) + " tarihinde yapılmış; 15 günlük süreye uymuyor (son gün "
					+ Tr.TarihBicim(sonGun) + "). Toplantı ertelenmeli ya da tüm malikler hazır bulunmalı.", "hata"));
		else
		{
			// With no last call day stored, kalan is 0, which shows a "0 days left" warning.
			// Otherwise, a kalan of 2 shows "uyari", 10 shows "bilgi", and a negative value
			// reports the deadline as passed.
			var kalan = sonGun.Length > 0 ? Tr.GunFarki(bugun, sonGun) : 0;
			icerik.Children.Add(kalan >= 0
				? Ui.Uyari("Çağrı en geç " + Tr.TarihBicim(sonGun) + " tarihinde yapılmalı (" + kalan.ToString(Inv) + " gün kaldı).", kalan <= 3 ? "uyari" : "bilgi")
				: Ui.Uyari("Son çağrı günü (" + Tr.TarihBicim(sonGun) + ") geçti; 15 gün kuralı sağlanamaz. Toplantı tarihini ileri alın.", "hata"));
		}
		// The check runs only when a second meeting date is set. It warns when the gap computed
		// between the two meeting dates is below 7.
		if (!kurul.Bos("ikinci_toplanti_tarihi") && Tr.GunFarki(Sd.Gun10(kurul.Metin("toplanti_tarihi")), Sd.Gun10(kurul.Metin("ikinci_toplanti_tarihi"))) < 7)
			icerik.Children.Add(Ui.Uyari("İkinci toplantı ilk toplantıdan en az 7 gün sonra olmalı.", "uyari"));

		// Agenda items are shown numbered from 1 in stored order.
		var gundem = SdBelgeler.Gundem(kurul.Metin("gundem"));
		var gundemYigini = Ui.Dikey(4);
		for (var i = 0; i < gundem.Count; i++)
			gundemYigini.Children.Add(Ui.Yazi((i + 1).ToString(Inv) + ". " + gundem[i], false, 13, false, true));
		icerik.Children.Add(Ui.Kart(
			Ui.Dikey(12,
				Ui.TanimListesi(
					("Toplantı", Tr.TarihSaatBicim(kurul["toplanti_tarihi"]) + " · " + kurul.Metin("yer")),
					("İkinci toplantı", !kurul.Bos("ikinci_toplanti_tarihi") ? Tr.TarihSaatBicim(kurul["ikinci_toplanti_tarihi"]) : "—"),
					("Son çağrı günü", Tr.TarihBicim(sonGun)),
					("Çağrı", !kurul.Bos("cagri_tarihi")
						? Tr.TarihBicim(kurul["cagri_tarihi"]) + " · " + app.Goster("genel_kurul", "cagri_yontemi", kurul["cagri_yontemi"]) : "Yapılmadı")),
				Ui.UstBaslik("Gündem"),
				gundemYigini),
			"Çağrı bilgisi",
			Ui.Buton("Çağrı mektubu ve tebliğ listesi", "hayalet", "yazdir", () => Gezgin.Yazdir("genel_kurul", id, "cagri-mektubu"))));

		// The call form appears only while the meeting is still "planlandi" and the user may write
		// meetings. Once the call is saved, the status changes and the form disappears.
		if (kurul.Metin("durum") == "planlandi" && app.Kimlik.Izin("genel_kurul", "yaz"))
		{
			var tarihKutu = Ui.Tarih("Çağrı tarihi", Saat.Bugun);
			// Method options come from the field's declared choices. A missing field or missing
			// choices gives an empty list rather than an exception.
			var yontemSec = Ui.Secim("Yöntem", (app.Varlik("genel_kurul").Alan("cagri_yontemi")?.Secenekler
				?? Array.Empty<KeyValuePair<string, string>>()).Select(kv => new SecimOgesi(kv.Key, kv.Value)),
				Sd.Ya(kurul.Metin("cagri_yontemi"), "imza_karsiligi"));
			icerik.Children.Add(Ui.Kart(Ui.Dikey(12,
				Ui.Form((tarihKutu, AlanGenisligi.Dort), (yontemSec, AlanGenisligi.Dort)),
				SdArayuz.Dugmeler(Ui.Buton("Çağrı yapıldı", "ana", "onay", () =>
				{
					// An empty date picker saves today's date, and an empty method saves
					// "imza_karsiligi". When the save fails, Dene returns false and the page stays
					// unchanged. On success it notifies, announces the change and moves to
					// attendance.
					if (!SdArayuz.Dene(app, () => app.Kaydet("genel_kurul",
						new Kayit { ["durum"] = "cagri_yapildi", ["cagri_tarihi"] = tarihKutu.Deger?.ToString("yyyy-MM-dd", Inv) ?? Tr.Bugun(), ["cagri_yontemi"] = Sd.Ya(yontemSec.SeciliDeger, "imza_karsiligi") },
						id))) return;
					app.Bildir("basari", "Çağrı yapıldı olarak kaydedildi.");
					KayitIslemleri.Duyur("genel_kurul", id);
					git("hazirun");
				}))),
				"Çağrıyı kaydet"));
		}
		return icerik;
	}

	/// <summary>2. Hazirun: katılım türü, vekilnamenin teslimi · KMK m.30 yeter sayı.</summary>
	private static System.Windows.UIElement Hazirun(Uygulama app, Kayit kurul, Action<string> git)
	{
		var id = kurul.Id;
		// Attendance rows are the meeting's item records. katilimlar and vekiller are filled in
		// the same order, so index i in all three lists refers to the same unit.
		var hazirun = app.Kalemler("genel_kurul", id);
		var toplamBolum = kurul.Tam("toplam_bolum");
		var katilimSecenek = new[]
		{
			new SecimOgesi("katilmadi", "Katılmadı"),
			new SecimOgesi("asaleten", "Asaleten"),
			new SecimOgesi("vekaleten", "Vekâleten"),
		};

		var katilimlar = new List<System.Windows.Controls.ComboBox>();
		var vekiller = new List<System.Windows.Controls.TextBox>();
		var katilanYazi = SdArayuz.Kalin(kurul.Tam("katilan_bolum").ToString(Inv));
		var arsaYazi = SdArayuz.Kalin("%" + Tr.SayiKisa(kurul["katilan_arsa_orani"], 2));
		var yeterKap = new System.Windows.Controls.ContentControl { Focusable = false, VerticalAlignment = System.Windows.VerticalAlignment.Center };
		var oturumSec = Ui.Secim(null,
			[new SecimOgesi("birinci", "Birinci toplantı"), new SecimOgesi("ikinci", "İkinci toplantı (yeter sayı aranmaz)")],
			Sd.Ya(kurul.Metin("oturum"), "birinci"));
		oturumSec.Width = 270;

		// Recomputes a live preview from the combo boxes without saving. Example: 10 units with 6
		// attending at shares totalling 55 gives 6 > 5.0 and 55 > 50, so quorum holds. With 5
		// attending, 5 > 5.0 fails. In a second session any attendance above zero suffices, and
		// zero attendance never counts as quorum.
		void hesapla()
		{
			var katilan = 0;
			decimal orani = 0;
			for (var i = 0; i < hazirun.Count; i++)
			{
				var deger = SdArayuz.TabloSecimDegeri(katilimlar[i]);
				if (deger is "asaleten" or "vekaleten") { katilan++; orani += hazirun[i].Ondalik("arsa_orani"); }
			}
			// Dividing by 2.0 avoids integer truncation: with 9 units the threshold is 4.5, so 5
			// attendees are needed.
			var yeter = katilan > 0 && (oturumSec.SeciliDeger == "ikinci" || (katilan > toplamBolum / 2.0 && orani > 50));
			katilanYazi.Text = katilan.ToString(Inv);
			arsaYazi.Text = "%" + Tr.SayiKisa(orani, 2);
			yeterKap.Content = Ui.Rozet(yeter ? "Yeter sayı sağlandı" : "Yeter sayı yok", yeter ? "yesil" : "kirmizi", true);
		}

		// ToList forces the lazy Select immediately. This fills katilimlar and vekiller before
		// hesapla first runs below; without it, hesapla would index empty lists.
		var satirlar = hazirun.Select(h =>
		{
			var katilim = SdArayuz.TabloSecimi(katilimSecenek, Sd.Ya(h.Metin("katilim"), "katilmadi"), null, 130);
			katilim.SelectionChanged += (_, _) => hesapla();
			katilimlar.Add(katilim);
			var vekil = new System.Windows.Controls.TextBox { Text = h.Metin("vekil_adi"), Width = 190, VerticalAlignment = System.Windows.VerticalAlignment.Center, Padding = new System.Windows.Thickness(6, 3, 6, 3) };
			vekiller.Add(vekil);
			return (object[])
			[
				app.GorunumAdi("bagimsiz_bolum", h.Tam("bagimsiz_bolum_id")),
				Sd.KisiAdi(app, h["kisi_id"]),
				"%" + Tr.SayiKisa(h["arsa_orani"], 3),
				katilim,
				vekil,
			];
		}).ToList();

		oturumSec.Degisti += (_, _) => hesapla();
		// The initial call replaces the stored counts shown in the labels with values computed
		// from the current selections, and sets the quorum badge.
		hesapla();

		var ozet = SdArayuz.FiltreCubugu(Ui.Yazi("Katılan bölüm:", false, 13, false, false), katilanYazi, Ui.Yazi("/ " + toplamBolum.ToString(Inv), true, 13, false, false), Ui.Yazi("Arsa payı:", false, 13, false, false), arsaYazi, yeterKap);
		var icerik = Ui.Dikey(16);
		var oySiniri = Sd.OySiniriUyarisi(app, kurul.Tam("site_id"));
		if (oySiniri != null) icerik.Children.Add(Ui.Uyari(oySiniri, "uyari"));
		icerik.Children.Add(Ui.Kart(
			Ui.Dikey(12,
				ozet,
				Ui.Tablo([new TabloSutunu("Bölüm", false, "1.6*", 0, false), new TabloSutunu("Kat maliki", false, "1.6*", 0, false), (TabloSutunu)"Arsa payı:sag", "Katılım", "Vekil"], satirlar, null, null, "Hazirun cetvelinde satır yok.")),
			"Hazirun cetveli",
			Ui.Yatay(8, oturumSec, Ui.Buton("Kaydet", "ana", "kaydet", () =>
			{
				// Any selection outside the three known values is saved as "katilmadi". A blank or
				// whitespace proxy name is saved as null, and each unit's share is copied
				// unchanged.
				var yeni = hazirun.Select((h, i) =>
				{
					var secilen = SdArayuz.TabloSecimDegeri(katilimlar[i]) ?? "katilmadi";
					return new Kayit
					{
						["id"] = h.Id,
						["bagimsiz_bolum_id"] = h.Tam("bagimsiz_bolum_id"),
						["kisi_id"] = h["kisi_id"],
						["katilim"] = secilen is "katilmadi" or "asaleten" or "vekaleten" ? secilen : "katilmadi",
						["vekil_adi"] = Sd.Dolu(vekiller[i].Text.Trim()) ? vekiller[i].Text.Trim() : null,
						["arsa_orani"] = h["arsa_orani"],
					};
				}).ToList();
				var oturum = oturumSec.SeciliDeger == "ikinci" ? "ikinci" : "birinci";
				// The session and the full item list are saved in one call. If that fails, nothing
				// further happens.
				if (!SdArayuz.Dene(app, () => app.Kaydet("genel_kurul", new Kayit { ["oturum"] = oturum }, id, yeni))) return;
				// The record is re-read, and its stored quorum flag, counts and share drive the
				// message and navigation instead of the local preview. With quorum the user goes
				// to decisions; without it they stay on attendance.
				var guncel = app.Bul("genel_kurul", id)!;
				app.Bildir(guncel.Bool("yeter_sayi") ? "basari" : "uyari",
					"Hazirun kaydedildi: " + guncel.Tam("katilan_bolum").ToString(Inv) + " / " + guncel.Tam("toplam_bolum").ToString(Inv)
					+ " bölüm, arsa payı %" + Tr.SayiKisa(guncel["katilan_arsa_orani"], 2) + ". "
					+ (guncel.Bool("yeter_sayi") ? "Yeter sayı sağlandı." : "Yeter sayı sağlanmadı; ikinci toplantıda yeter sayı aranmaz (KMK m.30)."));
				KayitIslemleri.Duyur("genel_kurul", id);
				git(guncel.Bool("yeter_sayi") ? "kararlar" : "hazirun");
			}))));
		icerik.Children.Add(SdArayuz.Not("Birinci toplantıda yeter sayı: bölüm sayısının ve arsa paylarının yarısından fazlası (KMK m.30). Vekâletnamenin aslı tutanağa eklenmeli; bir kişi birden çok malike vekâlet edebilir ancak oyu toplam oyların üçte birini aşamaz."));
		return icerik;
	}

	/// <summary>3. Gündem ve kararlar · KMK m.32 çoğunluk kuralı. Bütçe kararı işletme projesine bağlanır.</summary>
	private static System.Windows.UIElement Kararlar(Uygulama app, Kayit kurul, bool yeter, Action<string> git)
	{
		// Minimum accepted value for the agenda number and the ledger page fields.
		const int enAz = 1;

		var id = kurul.Id;
		// Write permission is read once when the page is drawn. The delete handler checks it again
		// at click time, since the page can stay open.
		var yazabilir = app.Kimlik.Izin("kurul_karar", "yaz");
		var kararlar = app.Listele("kurul_karar", new Kosul { ["genel_kurul_id"] = id }, "gundem_no ASC");
		var satirlar = kararlar.Select(k =>
		{
			var kid = k.Id;
			System.Windows.UIElement? islemler = yazabilir
				? Ui.SimgeButon("kapat", "Sil", () =>
					{
						if (!Ileti.Sor("Karar silinsin mi?", "Karar sil", "Sil", "Vazgeç")) return;
						if (!app.Kimlik.Izin("kurul_karar", "yaz")) { SdArayuz.YetkiYok(app); return; }
						// Deletion proceeds only if the decision still belongs to this meeting.
						// Otherwise nothing is deleted and no message is shown, but the
						// announcement and refresh still run.
						if (app.Db.DegerTam("SELECT `genel_kurul_id` FROM `kurul_karar` WHERE `id` = ?", kid) == id
							&& SdArayuz.Dene(app, () => app.Sil("kurul_karar", kid)))
							app.Bildir("bilgi", "Karar silindi.");
						KayitIslemleri.Duyur("kurul_karar", kid);
						git("kararlar");
					})
				: null;
			return (object[])
			[
				k.Metin("gundem_no"),
				SdArayuz.Baglanti(k.Metin("konu"), () => Gezgin.Ac("kurul_karar", kid), k.Bos("isletme_projesi_id") ? null : "Bütçe: " + app.GorunumAdi("isletme_projesi", k.Tam("isletme_projesi_id"))),
				Sd.Cogunluk.TryGetValue(k.Metin("gereken_cogunluk"), out var cogunluk) ? cogunluk : string.Empty,
				k.Tam("kabul_sayi").ToString(Inv) + " / " + k.Tam("red_sayi").ToString(Inv) + " / " + k.Tam("cekimser_sayi").ToString(Inv),
				k["kabul_arsa_orani"] != null ? "%" + Tr.SayiKisa(k["kabul_arsa_orani"], 2) : "—",
				SdArayuz.SecimRozeti(app, "kurul_karar", "sonuc", k["sonuc"]),
				islemler,
			];
		}).ToList();

		var gundem = SdBelgeler.Gundem(kurul.Metin("gundem"));
		// siradaki is the next agenda number. Example: with 2 saved decisions and 4 agenda items
		// it is 3, and the topic is prefilled from gundem[2]. When decisions already cover every
		// agenda item, the topic starts empty.
		var siradaki = kararlar.Count + 1;

		var icerik = Ui.Dikey(16);
		// This is only a warning. Decisions can still be entered without quorum.
		if (!yeter) icerik.Children.Add(Ui.Uyari("Yeter sayı sağlanmadan alınan kararlar geçersiz olabilir; birinci toplantıda çoğunluk yoksa ikinci toplantıyı bekleyin.", "uyari"));
		icerik.Children.Add(Ui.Kart(
			Ui.Tablo(["No", new TabloSutunu("Konu", false, "2.2*", 0, false), new TabloSutunu("Çoğunluk", false, "1.6*", 0, false), "Kabul / ret / çekimser", "Kabul arsa payı", "Sonuç", string.Empty], satirlar, null, null, "Henüz karar girilmedi."),
			"Kararlar (" + kararlar.Count.ToString(Inv) + ")"));

		if (yazabilir)
		{
			var bcSecenek = new List<SecimOgesi>();
			// Options list the site's operating projects, newest start first. Each option value is
			// the project id as text.
			foreach (var proje in app.Db.Satirlar("SELECT `id`, `proje_no`, `durum` FROM `isletme_projesi` WHERE `site_id` = ? ORDER BY `baslangic` DESC", kurul.Tam("site_id")))
				bcSecenek.Add(new SecimOgesi(proje.Id.ToString(Inv), proje.Metin("proje_no") + " (" + app.Goster("isletme_projesi", "durum", proje["durum"]) + ")"));

			var noKutu = Ui.Sayi("Gündem no", siradaki, 0, null, false, null, null, enAz, null);
			var konuKutu = Ui.Metin("Konu", siradaki - 1 < gundem.Count ? gundem[siradaki - 1] : string.Empty, null, true, null, null, 0);
			var cogunlukSec = Ui.Secim("Gereken çoğunluk", SdArayuz.Secenekler(Sd.Cogunluk), "oy_coklugu");
			var kabulKutu = Ui.Sayi("Kabul", null, 0, null, false, null, null, 0, null);
			var redKutu = Ui.Sayi("Ret", 0, 0, null, false, null, null, 0, null);
			var cekimserKutu = Ui.Sayi("Çekimser", 0, 0, null, false, null, null, 0, null);
			var arsaKutu = Ui.Sayi("Kabul edenlerin arsa payı", null, 2, "%", false, "Oybirliğinde boş", null, null, null);
			var projeSec = Ui.Secim("Bütçe kararıysa işletme projesi", bcSecenek, null, "—");
			var sayfaKutu = Ui.Sayi("Karar defteri sayfa", null, 0, null, false, null, null, enAz, null);
			var metinKutu = Ui.UzunMetin("Karar metni");
			// The agenda picker exists only when agenda items exist. Choosing one overwrites the
			// topic field, and an empty choice leaves the topic as it was.
			var gundemSec = gundem.Count > 0
				? Ui.Secim("Gündemden seç", gundem.Select(g => new SecimOgesi(g, g)), null, "—")
				: null;
			if (gundemSec != null)
				gundemSec.Degisti += (_, _) =>
				{
					var secili = gundemSec.SeciliDeger;
					if (secili is { Length: > 0 }) konuKutu.Deger = secili;
				};

			var alanlar = new List<(System.Windows.UIElement, AlanGenisligi)> { (noKutu, AlanGenisligi.Uc), (konuKutu, AlanGenisligi.Sekiz) };
			if (gundemSec != null) alanlar.Add((gundemSec, AlanGenisligi.Alti));
			alanlar.AddRange(
			[
				(cogunlukSec, AlanGenisligi.Alti), (kabulKutu, AlanGenisligi.Uc), (redKutu, AlanGenisligi.Uc), (cekimserKutu, AlanGenisligi.Uc),
				(arsaKutu, AlanGenisligi.Uc), (projeSec, AlanGenisligi.Alti), (sayfaKutu, AlanGenisligi.Uc), (metinKutu, AlanGenisligi.Tum),
			]);
			icerik.Children.Add(Ui.Kart(
				Ui.Dikey(12,
					Ui.Form(alanlar.ToArray()),
					SdArayuz.Dugmeler(Ui.Buton("Kararı kaydet", "ana", "kaydet", () =>
					{
						// The non-short-circuit | makes every field's Denetle run, instead of
						// stopping at the first field that fails.
						if (!noKutu.Denetle() | !kabulKutu.Denetle() | !redKutu.Denetle() | !cekimserKutu.Denetle() | !arsaKutu.Denetle() | !sayfaKutu.Denetle()) return;
						// An unparsable or empty project choice gives 0 and is saved as null, so
						// the decision stays unlinked from any budget.
						if (!SdArayuz.Dene(app, () => app.Kaydet("kurul_karar", new Kayit
						{
							["genel_kurul_id"] = id,
							["gundem_no"] = SayiMetni(noKutu, null),
							["konu"] = konuKutu.Deger,
							["gereken_cogunluk"] = cogunlukSec.SeciliDeger,
							["kabul_sayi"] = SayiMetni(kabulKutu, 0),
							["red_sayi"] = SayiMetni(redKutu, 0),
							["cekimser_sayi"] = SayiMetni(cekimserKutu, 0),
							["kabul_arsa_orani"] = SayiMetni(arsaKutu, null),
							["karar_metni"] = metinKutu.Deger,
							["isletme_projesi_id"] = Cevir.Tam(projeSec.SeciliDeger) is var bc && bc != 0 ? bc : null,
							["karar_defteri_sayfa"] = SayiMetni(sayfaKutu, null),
						}))) return;
						app.Bildir("basari", "Karar kaydedildi.");
						// The announcement uses id 0 here because the new record's id is not read
						// back after saving.
						KayitIslemleri.Duyur("kurul_karar", 0);
						git("kararlar");
					}))),
					"Yeni karar — " + siradaki.ToString(Inv) + ". gündem maddesi"));
		}
		icerik.Children.Add(SdArayuz.Not("Katılan: " + kurul.Tam("katilan_bolum").ToString(Inv) + " bölüm, toplam: "
			+ kurul.Tam("toplam_bolum").ToString(Inv) + " bölüm. Oy çokluğu katılanların yarısından fazlası; sayı ve arsa payı çoğunluğu tüm bölümlerin ve arsa paylarının yarısından fazlası ile hesaplanır."));
		return icerik;
	}

	/// <summary>
	/// Returns the trimmed text of the number box, or bos when it is blank. The value stays a
	/// string: "  12 " gives "12", and an empty box gives bos.
	/// </summary>
	internal static object? SayiMetni(SayiAlani s, object? bos) { var t = s.Kutu.Text.Trim(); return t.Length > 0 ? t : bos; }

	/// <summary>4. Tutanak: belgelerin yazdırılması ve toplantının kapatılması.</summary>
	private static System.Windows.UIElement Tutanak(Uygulama app, Kayit kurul, Action<string> git)
	{
		var id = kurul.Id;
		var icerik = Ui.Dikey(16);

		var belgeYazi = Ui.Dikey(12,
			SdArayuz.Dugmeler(Ui.Buton("Hazirun cetveli", "ikincil", "yazdir", () => Gezgin.Yazdir("genel_kurul", id, "hazirun-cetveli")),
				Ui.Buton("Toplantı tutanağı ve karar defteri", "ana", "yazdir", () => Gezgin.Yazdir("genel_kurul", id, "kurul-tutanagi"))));
		// With no signed minutes stored, instructions are shown. Otherwise the file name links to
		// the file, and nothing opens when DosyaYolu returns null.
		belgeYazi.Children.Add(kurul.Bos("tutanak")
			? Ui.Yazi("İmzalı tutanağı taradıktan sonra kurul kaydını düzenleyerek \"İmzalı tutanak\" alanına ekleyin.", true, 13, false, true)
			: SdArayuz.FiltreCubugu(Ui.Yazi("İmzalı tutanak:", false, 13, false, false),
				Ui.Baglanti(System.IO.Path.GetFileName(kurul.Metin("tutanak")), () => { var yol = app.DosyaYolu(kurul.Metin("tutanak")); if (yol != null) Ileti.KabuklaAc(yol); })));
		icerik.Children.Add(Ui.Kart(belgeYazi, "Belgeler"));

		// The closing form shows only for users who may write meetings and only until the status
		// is "yapildi". After closing, the refresh returns to this step without the form.
		if (app.Kimlik.Izin("genel_kurul", "yaz") && kurul.Metin("durum") != "yapildi")
		{
			var baskanKutu = Ui.Metin("Divan başkanı", kurul.Metin("divan_baskani"));
			var yazmanKutu = Ui.Metin("Yazman", kurul.Metin("yazman"));
			icerik.Children.Add(Ui.Kart(Ui.Dikey(12,
				Ui.Form((baskanKutu, AlanGenisligi.Dort), (yazmanKutu, AlanGenisligi.Dort)),
				SdArayuz.Dugmeler(Ui.Buton("Toplantı yapıldı", "basari", "onay", () =>
				{
					// On a failed save the handler stops. Otherwise the status, chair and
					// secretary are stored together.
					if (!SdArayuz.Dene(app, () => app.Kaydet("genel_kurul", new Kayit { ["durum"] = "yapildi", ["divan_baskani"] = baskanKutu.Deger, ["yazman"] = yazmanKutu.Deger }, id))) return;
					app.Bildir("basari", "Toplantı yapıldı olarak kaydedildi. Tutanağı yazdırıp imzalatın ve taranmış hâlini kurul kaydına ekleyin.");
					KayitIslemleri.Duyur("genel_kurul", id);
					git("tutanak");
				}))),
				"Toplantıyı kapat"));
		}
		return icerik;
	}
}
