/*
 * Static helpers for a site-management ledger: they group overdue debts by unit, build reminder
 * texts and messaging links, keep per-thread flags, normalize text, create and check payment codes
 * with a Luhn digit, split amounts across units by weight, and turn operating-project items into
 * monthly per-unit shares. Rows come from app.Db as Kayit records, pass through helpers such as
 * Agirlik, Dagit and Yuvarla, and leave as result objects or strings. The only shared mutable
 * state is the thread-static flag dictionary behind Bayrak, Bayrakla and Koru. OdemeKodu and
 * OdemeKoduGecerli agree only while Kompakt, KodRakamlari and LuhnHane stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CY.Veri;

namespace SiteDefter
{
    /// <summary>Site Defter - yardımcılar, hesaplamalar, dağıtım ve kurallar.</summary>
    public static partial class Sd
    {
        // --- genel yardımcılar ---------------------------------------------------

        /// <summary>Vadesi geçmiş borçları bölüm bazında gruplar; anapara, tazminat ve yaş dağılımı çıkarır.</summary>
        public static List<BorcluGrubu> BorcluListesi(Uygulama app, long? siteId = null, int enAzGun = 1,
            string tip = "", string tarih = null)
        {
            // With no date given, today's date is used both as the due-date cutoff and as the
            // reference day for ages and compensation.
            tarih = tarih ?? Tr.Bugun();
            // Remaining amounts of 0.004 or less are skipped, because they round to zero kuruş.
            var sql = "SELECT * FROM `borc` WHERE `kalan` > 0.004 AND `vade_tarihi` < ?";
            var p = new List<object> {tarih};
            // The site filter is added only for a positive id, so null or 0 means all sites; the
            // parameter is added with it so the placeholder count matches.
            if (siteId is long s && s > 0) { sql += " AND `site_id` = ?"; p.Add(s); }
            // Any other tip value, including the empty default, adds no filter and returns both
            // debtor types.
            if (tip == "kullanici" || tip == "malik") { sql += " AND `borclu_tipi` = ?"; p.Add(tip); }

            // Insertion order follows the SQL ordering by unit and due date, so the first row seen
            // for a unit sets EnEski to its oldest due date.
            var gruplar = new OrderedDictionary<long, BorcluGrubu>();
            var kurallar = new Dictionary<long, SiteKurali>();
            foreach (var k in app.Db.Satirlar(sql + " ORDER BY `bagimsiz_bolum_id`, `vade_tarihi`", p.ToArray()))
            {
                var bolumId = k.Tam("bagimsiz_bolum_id");
                var sid = k.Tam("site_id");
                // Site rules are cached by site id, so SiteKural runs once per site and not once
                // per row.
                if (!kurallar.TryGetValue(sid, out var kural)) kurallar[sid] = kural = SiteKural(app, sid);
                if (!gruplar.TryGetValue(bolumId, out var g))
                    gruplar[bolumId] = g = new BorcluGrubu { BolumId = bolumId, SiteId = sid, EnEski = k.Metin("vade_tarihi") };

                var gun = Tr.GunFarki(k.Metin("vade_tarihi"), tarih);
                var kalan = k.Ondalik("kalan");
                g.Anapara += kalan;
                g.Tazminat += BorcTazminat(k, kural, tarih);
                // Aging buckets are 0–30, 31–60, 61–90 and over 90 days. For example, 45 days adds
                // the row's remainder to index 1.
                g.Yas[gun <= 30 ? 0 : (gun <= 60 ? 1 : (gun <= 90 ? 2 : 3))] += kalan;
                // Person ids are kept without duplicates. Rows with an empty kisi_id add nothing.
                if (!k.Bos("kisi_id") && !g.Kisiler.Contains(k.Tam("kisi_id"))) g.Kisiler.Add(k.Tam("kisi_id"));
                var donem = DonemAdi(k.Metin("donem"));
                if (!g.Donemler.Contains(donem)) g.Donemler.Add(donem);
                // A null enforcement status counts as "yok", so it can still be ranked below real
                // statuses.
                var icra = k["icra_durumu"] == null ? "yok" : k.Metin("icra_durumu");
                // Names missing from IcraSirasi rank 0. Only a strictly higher rank replaces the
                // group's status, so the group ends with its highest-ranked one.
                IcraSirasi.TryGetValue(icra, out var si); IcraSirasi.TryGetValue(g.Icra, out var sg);
                if (si > sg) g.Icra = icra;
                // The ordinally greatest notification text is kept. For ISO-style date text, that
                // is the latest one.
                if (!k.Bos("son_bildirim") && (g.SonBildirim == null || string.CompareOrdinal(k.Metin("son_bildirim"), g.SonBildirim) > 0))
                    g.SonBildirim = k.Metin("son_bildirim");
                g.BorcIdler.Add(k.Id);
            }

            var sonuc = new List<BorcluGrubu>();
            foreach (var g in gruplar.Values)
            {
                // Sums stay unrounded while rows are added and are rounded only here. Groups whose
                // oldest debt is younger than enAzGun are dropped.
                g.Gun = Tr.GunFarki(g.EnEski, tarih);
                if (g.Gun >= enAzGun) { g.Anapara = Yuvarla(g.Anapara, 2); g.Tazminat = Yuvarla(g.Tazminat, 2); sonuc.Add(g); }
            }
            // The oldest debts come first. Among equal ages, the larger principal comes first.
            return sonuc.OrderByDescending(g => g.Gun).ThenByDescending(g => g.Anapara).ToList();
        }

        public static string WaUrl(string telefon, string mesaj)
        {
            var t = Tr.TelefonUluslararasi(telefon);
            // A normalized number shorter than 11 characters gives null instead of a link, so
            // callers must handle a missing URL.
            if (t.Length < 11) return null;
            // EscapeDataString percent-encodes the message, so line breaks and symbols survive as
            // the text query value.
            return "https://wa.me/" + t + "?text=" + Uri.EscapeDataString(mesaj);
        }

        /// <summary>Bölüm için tahakkuk mesajı: anapara + tazminat + iban + ödeme kodu.</summary>
        public static string BorcMesaji(Uygulama app, Kayit bolum, Kayit kisi, BolumOzeti ozet)
        {
            // A missing site becomes an empty record, so the later field reads run against it
            // instead of null.
            var site = app.Db.Satir("SELECT * FROM `site` WHERE `id` = ?", bolum.Tam("site_id")) ?? new Kayit();
            var ad = kisi?["ad_soyad"] == null ? "Sakinimiz" : kisi.Metin("ad_soyad");
            // At most eight period names are listed, and an ellipsis marks that more exist.
            var donemler = ozet.Donemler.Count > 0
                ? string.Join(", ", ozet.Donemler.Take(8)) + (ozet.Donemler.Count > 8 ? "…" : "") : "";
            // The overdue amount is preferred. The full principal is used only when the overdue
            // amount is exactly zero.
            var anapara = ozet.VadesiGecen != 0 ? ozet.VadesiGecen : ozet.Anapara;
            var s = "Sayın " + ad + ",\n" + site.Metin("ad") + " " + BolumAdi(bolum, null) + " için"
                + (donemler.Length > 0 ? " " + donemler + " dönemlerine ait" : "")
                + " ödenmemiş " + Tr.ParaBicim(anapara, "₺") + " borcunuz bulunmaktadır.";
            if (ozet.Tazminat > 0)
            {
                // KMK madde 20: işlemiş tazminat tutarı. Tavan aylık %5.
                var aylik = Math.Min(5, site["gecikme_orani"] == null ? 5 : site.Ondalik("gecikme_orani"));
                s += $"\nİşlemiş gecikme tazminatı (KMK m.20, aylık %{Tr.SayiKisa(aylik, 4)}): "
                    + Tr.ParaBicim(ozet.Tazminat, "₺") + ". Toplam: "
                    + Tr.ParaBicim(Math.Max(0, anapara + ozet.Tazminat), "₺") + ".";
            }
            // The account holder is appended only when an IBAN is printed and a holder name is
            // present.
            if (!site.Bos("tahsilat_iban")) s += "\nIBAN: " + IbanGrupla(site.Metin("tahsilat_iban"))
                + (!site.Bos("hesap_sahibi") ? " (" + site.Metin("hesap_sahibi") + ")" : "");
            if (!bolum.Bos("odeme_kodu")) s += "\nAçıklamaya ödeme kodunuzu yazınız: " + bolum.Metin("odeme_kodu");
            // The signature falls back to the site name plus " Yönetimi" when the setting is empty
            // or "0", because Ya uses Dolu.
            return s + "\nÖdeme yaptıysanız bu mesajı dikkate almayınız. "
                + Ya(app.SektorAyarMetin("mesaj_imza", ""), site.Metin("ad") + " Yönetimi");
        }

        /// <summary>
        /// Each thread gets its own dictionary, so a flag set on one thread is not seen on another.
        /// </summary>
        [ThreadStatic] private static Dictionary<string, bool>? _bayraklar;

        /// <summary>Thread'e özgü adlandırılmış bayrak; değer verilirse atar, güncel değeri döner.</summary>
        public static bool Bayrak(string ad, bool? deger = null)
        {
            // The dictionary is created lazily per thread, with ordinal keys, so flag
            // names are case-sensitive.
            var b = _bayraklar ??= new Dictionary<string, bool>(StringComparer.Ordinal);
            // A null value only reads. Names never set read as false.
            if (deger != null) b[ad] = deger.Value;
            return b.TryGetValue(ad, out var v) && v;
        }

        public static T Bayrakla<T>(string ad, Func<T> fn)
        {
            // The previous value is restored in finally, so nested use of the same flag gets back
            // the outer value, even when fn throws.
            var eski = Bayrak(ad);
            Bayrak(ad, true);
            try { return fn(); } finally { Bayrak(ad, eski); }
        }

        /// <summary>
        /// The Action overload wraps fn so it can reuse the generic version, with a dummy return
        /// value.
        /// </summary>
        public static void Bayrakla(string ad, Action fn) => Bayrakla(ad, () => { fn(); return 0; });

        /// <summary>Bayrak açık değilse verilen alanları eski kayıttaki değerleriyle korur.</summary>
        public static Kayit Koru(Kayit k, Kayit eski, IEnumerable<string> alanlar, string bayrak)
        {
            // When the flag is on, the listed fields pass through as given. Otherwise each one is
            // overwritten from eski, or set to null when eski is null.
            if (Bayrak(bayrak)) return k;
            foreach (var a in alanlar) k[a] = eski?[a];
            return k;
        }

        /// <summary>
        /// "0" counts as empty here, so Ya also falls back when its first value is "0".
        /// </summary>
        public static bool Dolu(string s) => !string.IsNullOrEmpty(s) && s != "0";
        public static string Ya(string a, string b) => Dolu(a) ? a : b;
        public static string M(object d) => d == null ? "" : Cevir.Metin(d);

        /// <summary>Para yuvarlama (banker’s değil, ticari).</summary>
        public static decimal Yuvarla(decimal x, int basamak = 2) =>
            decimal.Round(x, basamak, MidpointRounding.AwayFromZero);

        /// <summary>Türkçe karakterleri ASCII büyük harfe indirger (kod/eşleşme için).</summary>
        public static string AsciiBuyuk(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (var c0 in s)
            {
                // Turkish and circumflex letters map to their ASCII base letters: dotless ı
                // becomes i and dotted İ becomes I. Other characters pass unchanged.
                var c = c0 switch
                {
                    'ç' => 'c', 'Ç' => 'C', 'ğ' => 'g', 'Ğ' => 'G', 'ı' => 'i', 'İ' => 'I',
                    'ö' => 'o', 'Ö' => 'O', 'ş' => 's', 'Ş' => 'S', 'ü' => 'u', 'Ü' => 'U',
                    'â' => 'a', 'Â' => 'A', 'î' => 'i', 'û' => 'u', _ => c0
                };
                // Only ASCII a–z are shifted by 32 to upper case, so "çay" becomes "CAY". Other
                // non-ASCII letters stay as they are.
                sb.Append(c >= 'a' && c <= 'z' ? (char)(c - 32) : c);
            }
            return sb.ToString();
        }

        /// <summary>Yalnız ASCII büyük harf ve rakam tutar: kod parçası.</summary>
        public static string Kompakt(string s)
        {
            var ham = AsciiBuyuk(s);
            var sb = new StringBuilder(ham.Length);
            // After upper-casing, only A–Z and 0–9 survive. For example, "a-5 b" becomes "A5B".
            foreach (var c in ham) if (c >= 'A' && c <= 'Z' || c >= '0' && c <= '9') sb.Append(c);
            return sb.ToString();
        }

        public static string DonemAdi(string donem)
        {
            // Null gives "", and an empty string is returned as it is.
            if (string.IsNullOrEmpty(donem)) return donem ?? "";
            var m = Regex.Match(donem, @"^([0-9]{4})-([0-9]{2})$");
            // "2026-04" becomes the Aylar entry for "04" followed by " 2026". If the month key is
            // missing, "04" is kept. Any other format is returned unchanged.
            return m.Success ? (Aylar.TryGetValue(m.Groups[2].Value, out var a) ? a : m.Groups[2].Value) + " " + m.Groups[1].Value : donem;
        }

        /// <summary>Serbest dönem metnini (4.2026, 04/2026, 2026-4 …) YYYY-AA anahtarına çözer.</summary>
        public static string DonemCoz(string s, string yedekTarih = null)
        {
            s = (s ?? "").Trim();
            // Year-first input with an optional day is accepted, so "2026-4-15" gives "2026-04". A
            // month outside 1–12 falls through to the next pattern.
            var m = Regex.Match(s, @"^([0-9]{4})-([0-9]{1,2})(?:-[0-9]{1,2})?$");
            if (m.Success && int.Parse(m.Groups[2].Value, Inv) is var ay1 && ay1 >= 1 && ay1 <= 12)
                return int.Parse(m.Groups[1].Value, Inv).ToString("0000", Inv) + "-" + ay1.ToString("00", Inv);
            // Month-first input with '.', '/' or '-' is accepted, so "4.2026" gives "2026-04".
            m = Regex.Match(s, @"^([0-9]{1,2})[./-]([0-9]{4})$");
            if (m.Success && int.Parse(m.Groups[1].Value, Inv) is var ay2 && ay2 >= 1 && ay2 <= 12)
                return int.Parse(m.Groups[2].Value, Inv).ToString("0000", Inv) + "-" + ay2.ToString("00", Inv);
            // Only the first ten characters of the fallback date are parsed, which drops any time
            // part. The key is then the parsed date's first seven characters. Without a usable
            // fallback, the current month is used.
            var tarih = Dolu(yedekTarih) ? Alan.TarihCoz(yedekTarih.Length > 10 ? yedekTarih.Substring(0, 10) : yedekTarih) : null;
            return tarih != null ? tarih.Substring(0, 7) : Saat.Simdi.ToString("yyyy-MM", Inv);
        }

        /// <summary>Aidat vadesi: dönemin ayı + sitenin aidat_vade_gunu (en çok 28).</summary>
        public static string Vade(Kayit site, string donem)
        {
            // The day is clamped to 1–28 so it exists in every month, and a missing setting gives
            // 10. For example, 31 becomes 28 and period "2026-02" gives "2026-02-28".
            var g = Math.Max(1, Math.Min(28, site?.TamVeyaNull("aidat_vade_gunu") ?? 10));
            return donem + "-" + g.ToString("00", Inv);
        }

        /// <summary>
        /// With no logged-in user, approval is allowed. Otherwise the role must be one of the two
        /// listed.
        /// </summary>
        public static bool OnayYetkili(Uygulama app) =>
            app.Kimlik.Kullanici == null || app.Kimlik.Rol is "yonetici" or "site_yoneticisi";

        /// <summary>Site seçenekleri (anahtar = id).</summary>
        public static OrderedDictionary<long, string> SiteSecenekleri(Uygulama app, bool yalnizAktif = true)
        {
            var sec = new OrderedDictionary<long, string>();
            // By default only active sites are listed, sorted by name. Keys are the site ids.
            foreach (var r in app.Db.Satirlar(
                "SELECT `id`, `ad` FROM `site`" + (yalnizAktif ? " WHERE `aktif` = 1" : "") + " ORDER BY `ad`"))
                sec[r.Id] = r.Metin("ad");
            return sec;
        }

        /// <summary>
        /// The trailing id sorts units that share block and door values into a fixed order.
        /// </summary>
        public static List<Kayit> Bolumler(Uygulama app, long siteId, bool yalnizAktif = true) =>
            app.Db.Satirlar("SELECT * FROM `bagimsiz_bolum` WHERE `site_id` = ?" + (yalnizAktif ? " AND `aktif` = 1" : "")
                + " ORDER BY `blok`, `kapi_sira`, `kapi_no`, `id`", siteId);

        public static OrderedDictionary<long, string> BolumSecenekleri(Uygulama app, long? siteId = null)
        {
            var sec = new OrderedDictionary<long, string>();
            // The placeholder is added only for a positive site id, and the matching call below
            // passes the argument only in that case.
            var sql = "SELECT `id`, `ad` FROM `bagimsiz_bolum` WHERE `aktif` = 1"
                + (siteId is long s && s > 0 ? " AND `site_id` = ?" : "") + " ORDER BY `site_id`, `blok`, `kapi_sira`, `kapi_no`";
            foreach (var r in siteId is long s2 && s2 > 0 ? app.Db.Satirlar(sql, s2) : app.Db.Satirlar(sql))
                sec[r.Id] = r.Metin("ad");
            return sec;
        }

        /// <summary>Bölüm kartlarındaki ad: "5 Blok Daire 2 · KOD".</summary>
        public static string BolumAdi(Kayit b, string siteKod)
        {
            var blok = M(b["blok"]).Trim();
            // A null type counts as "daire", and a type missing from TipKisa is shown as "Daire".
            // An empty block adds no block prefix.
            var tip = b["tip"] == null ? "daire" : M(b["tip"]);
            var ad = ((blok.Length > 0 ? blok + " Blok " : "") + (TipKisa.TryGetValue(tip, out var t) ? t : "Daire") + " " + M(b["kapi_no"]).Trim()).Trim();
            // The site code is appended after " · " only when Dolu accepts it.
            return ad + (Dolu(siteKod) ? " · " + siteKod : "");
        }

        /// <summary>Borçlu kişi: borclu_tipi'ne göre; malikte malik yoksa kullanıcı yedeği.</summary>
        public static long? BorcluKisi(Kayit bolum, string tip)
        {
            long? malik = bolum.Bos("malik_id") ? null : bolum.Tam("malik_id");
            long? oturan = bolum.Bos("oturan_id") ? null : bolum.Tam("oturan_id");
            // For "malik" the owner is tried first, then the occupant. Every other tip tries the
            // occupant first. The result is null when both are empty.
            return tip == "malik" ? (malik ?? oturan) : (oturan ?? malik);
        }

        /// <summary>
        /// An empty id returns "" without a query. A missing person also gives "".
        /// </summary>
        public static string KisiAdi(Uygulama app, object kisiId) =>
            Cevir.Bos(kisiId) ? "" : app.Db.DegerMetin("SELECT `ad_soyad` FROM `kisi` WHERE `id` = ?",
                Cevir.Tam(kisiId)) ?? "";

        /// <summary>11 haneli TCKN'yi 3 hane + 6 yıldız + 2 hane biçiminde maskeler.</summary>
        public static string TcknMaske(string tckn)
        {
            var s = tckn ?? "";
            // Only exactly 11 characters are masked, so "12345678901" becomes "123******01". Other
            // lengths are returned unchanged.
            return s.Length == 11 ? s.Substring(0, 3) + new string('*', 6) + s[^2..] : s;
        }

        /// <summary>IBAN 4 hane gruplar halinde yönetim raporlarında okunaklı durur.</summary>
        public static string IbanGrupla(string iban)
        {
            var s = iban ?? ""; var sb = new StringBuilder();
            // The last group may be shorter, for example "TR12345" becomes "TR12 345". The
            // trailing space is trimmed.
            for (var i = 0; i < s.Length; i += 4) sb.Append(s.AsSpan(i, Math.Min(4, s.Length - i))).Append(' ');
            return sb.ToString().Trim();
        }

        /// <summary>Kayıtlı IBAN metni (satır, virgül ya da noktalı virgülle ayrılmış) → boşluksuz IBAN'lar; boşlar atılır.</summary>
        public static IEnumerable<string> IbanListesi(string metin) =>
            (metin ?? "").Split(['\n', '\r', ',', ';']).Select(Kompakt).Where(x => x.Length > 0);

        /// <summary>binlik nokta ondalık virgül; tutarlı para biçimi.</summary>
        public static string Tutar(decimal x) => Tr.SayiBicimiUygula(x, 2);

        /// <summary>Binlik ayırıcısız tutar: TutarDuz virgül, TutarNokta nokta ondalıklı.</summary>
        public static string TutarDuz(decimal x) => Yuvarla(x).ToString("0.00", Inv).Replace('.', ',');
        /// <summary>
        /// The value is rounded first and then printed invariantly, so 1234.5 gives "1234.50".
        /// </summary>
        public static string TutarNokta(decimal x) => Yuvarla(x).ToString("0.00", Inv);

        /// <summary>Ekstre/okuma tutarı: "1.850,00", "-5.712,40", "412,5", "1,850.00", "₺ 90 TL"; okunamazsa null.</summary>
        public static decimal? TutarCoz(string metin) => Tr.SayiCoz(metin);

        // --- ödeme kodu (mod 10) -------------------------------------------------

        /// <summary>Luhn kontrol hanesi: sağdan başlayarak dönüşümlü haneleri iki katlayıp toplar.</summary>
        public static int LuhnHane(string rakamlar)
        {
            // Starting with cift true doubles the rightmost digit. That digit sits next to the
            // check digit that will be appended.
            int toplam = 0; bool cift = true;
            for (var i = rakamlar.Length - 1; i >= 0; i--)
            {
                // Only '0'–'9' are expected here. KodRakamlari output meets this when its input
                // comes from Kompakt.
                var d = rakamlar[i] - '0';
                // Subtracting 9 equals summing the digits of the doubled value, so 7 gives 14 and
                // then 5.
                if (cift) { d *= 2; if (d > 9) d -= 9; }
                toplam += d; cift = !cift;
            }
            // The result is the digit that brings the total to a multiple of 10. A total of 67
            // gives 3, and a total of 70 gives 0 through the outer modulo.
            return (10 - toplam % 10) % 10;
        }

        /// <summary>Harfleri 2 basamaklı rakama çevirir: A=10 … Z=35; `0012` yine `0012` kalır.</summary>
        public static string KodRakamlari(string govde)
        {
            var sb = new StringBuilder();
            // A letter becomes c minus 55, so 'A' gives "10" and 'Z' gives "35". Digits are copied
            // as they are.
            foreach (var c in govde)
                if (c >= '0' && c <= '9') sb.Append(c);
                else sb.Append((c - ('A' - 10)).ToString(Inv));
            return sb.ToString();
        }

        public static string OdemeKodu(string siteKod, string blok, string kapi)
        {
            var k = Kompakt(kapi);
            var digits = Regex.Match(k, @"^([0-9]+)([A-Z]*)$");
            // Door numbers made of digits plus optional letters lose their leading zeros and are
            // padded to three digits. So "12B" gives "012B", "0007" gives "007", and "0" gives
            // "000", because the empty trim result falls back to "0".
            if (digits.Success) k = Ya(digits.Groups[1].Value.TrimStart('0'), "0").PadLeft(3, '0') + digits.Groups[2].Value;
            // An empty site code becomes "SD", and an empty block is dropped so no double hyphen
            // appears.
            var parca = new[] { Ya(Kompakt(siteKod), "SD"), Kompakt(blok), k }.Where(p => p.Length > 0).ToList();
            // The check digit covers the parts joined without hyphens. For example, site "ABC", no
            // block and door "5" give digits "101112005", whose Luhn total is 10, so the code is
            // "ABC-005-0".
            return string.Join("-", parca) + "-" + LuhnHane(KodRakamlari(string.Concat(parca))).ToString(Inv);
        }

        public static bool OdemeKoduGecerli(string kod)
        {
            // Input is upper-cased and split on hyphens, and empty parts are dropped, so
            // "abc--005-0" checks the same as "ABC-005-0".
            var parca = AsciiBuyuk((kod ?? "").Trim()).Split('-').Where(x => x.Length > 0).ToList();
            if (parca.Count < 2) return false;
            var hane = parca[^1]; parca.RemoveAt(parca.Count - 1);
            if (hane.Length != 1 || hane[0] < '0' || hane[0] > '9') return false;
            // Only the check digit is verified against the other parts joined together. The number
            // and shape of those parts are not checked.
            var ham = string.Concat(parca.Select(Kompakt));
            return ham.Length > 0 && LuhnHane(KodRakamlari(ham)) == hane[0] - '0';
        }

        // --- dağıtım -------------------------------------------------------------

        /// <summary>Dağıtım ağırlığı; geçersiz değer eşit sayılır.</summary>
        public static decimal Agirlik(Kayit b, string yontem)
        {
            // Land share is numerator over denominator, so 12/240 gives 0.05. A denominator of
            // zero or less gives weight 0.
            if (yontem == "arsa_payi") return b.Ondalik("arsa_payi_payda") > 0 ? b.Ondalik("arsa_payi") / b.Ondalik("arsa_payi_payda") : 0;
            if (yontem == "m2") return b.Ondalik("brut_m2");
            // A missing coefficient counts as 1. Unknown methods, including "esit", fall through
            // to weight 1 below.
            if (yontem == "katsayi") return b["aidat_katsayi"] == null ? 1 : b.Ondalik("aidat_katsayi");
            return 1;
        }

        /// <summary>Tutarı bölümlere orantılı dağıtır; kuruş farkını en büyük paya yedirir, bölüm başı muafiyet düşer.</summary>
        public static OrderedDictionary<long, DagitimPayi> Dagit(IReadOnlyList<Kayit> bolumler, decimal toplam,
            string yontem, bool muafiyet = true)
        {
            var sonuc = new OrderedDictionary<long, DagitimPayi>();
            decimal agirlik = 0;
            // Negative weights are clamped to 0. Each unit gets an entry in input order.
            foreach (var b in bolumler) { var w = Math.Max(0, Agirlik(b, yontem)); sonuc[b.Id] = new DagitimPayi { Agirlik = w }; agirlik += w; }
            if (sonuc.Count == 0) return sonuc;
            // When every weight is zero, each unit gets weight 1 and the split becomes equal.
            if (agirlik <= 0) { foreach (var v in sonuc.Values) v.Agirlik = 1; agirlik = sonuc.Count; }
            decimal muafToplam = 0;
            foreach (var b in bolumler)
            {
                var pay = sonuc[b.Id];
                var oran = pay.Agirlik / agirlik;
                var brut = toplam * oran;
                // The exemption percentage is clamped to 0–100. With muafiyet off, nothing is
                // exempted.
                var muafOran = muafiyet ? Math.Min(100, Math.Max(0, b.Ondalik("muaf_oran"))) : 0;
                var muaf = Yuvarla(brut * muafOran / 100);
                pay.Oran = oran; pay.Brut = Yuvarla(brut); pay.Muaf = muaf;
                pay.Tutar = Yuvarla(brut - muaf); pay.Fark = 0;
                muafToplam += muaf;
            }
            // This is the rounding gap between the non-exempt target and the rounded shares. For
            // example, 100 split equally over three gives 33.33 each, so the gap is 0.01.
            var fark = Yuvarla(Yuvarla(toplam - muafToplam) - sonuc.Values.Sum(p => p.Tutar));
            if (Math.Abs(fark) >= 0.005m)
            {
                long? enBuyuk = null;
                // The strict comparison keeps the first unit on ties, so that unit absorbs the gap
                // and its Fark records it.
                foreach (var (id, pay) in sonuc) if (enBuyuk == null || pay.Tutar > sonuc[enBuyuk.Value].Tutar) enBuyuk = id;
                var ekle = sonuc[enBuyuk.Value]; ekle.Tutar = Yuvarla(ekle.Tutar + fark); ekle.Fark = fark;
            }
            return sonuc;
        }

        /// <summary>Arsa payı toplamının 1 olduğunu denetler; eksik kurulumda eşit dağıtıma geçilir.</summary>
        public static (decimal Toplam, bool Tamam) ArsaKontrol(IReadOnlyCollection<Kayit> bolumler)
        {
            // The weights are summed as fractions with a tolerance of 0.0001. An empty list is
            // never Tamam.
            var t = bolumler.Sum(b => Agirlik(b, "arsa_payi"));
            return (t, bolumler.Count > 0 && Math.Abs(t - 1) <= 0.0001m);
        }

        // --- kalem varsayılanları ------------------------------------------------

        /// <summary>Yeni sitede eşit paylaşılan gider kalemleri (KMK m.20: kapıcı, kaloriferci, bahçıvan, bekçi).</summary>
        public const string EsitVarsayilan = "kapici,kaloriferci,bahcivan,bekci";

        /// <summary>Kalem için dağıtım yöntemi: giderlerde 'otomatik' site esit_kalemler'inde ise eşit, değilse arsa payı.</summary>
        public static string KalemDagitim(string kalem, string secim, Kayit site)
        {
            // An explicit choice other than "otomatik" wins over the site's list.
            if (Dolu(secim) && secim != "otomatik") return secim;
            // A null site or setting uses the default list. Empty entries and "0" are ignored, and
            // matching is exact and case-sensitive.
            var esitler = (site?.MetinVeyaNull("esit_kalemler") ?? EsitVarsayilan).Split(',').Where(x => x.Length > 0 && x != "0");
            return esitler.Contains(kalem) ? "esit" : "arsa_payi";
        }

        public static string KalemBorclu(string kalem, string secim)
        {
            if (Dolu(secim) && secim != "otomatik") return secim;
            // Items in MalikKalemleri are charged to the owner, and every other item to the user.
            return MalikKalemleri.Contains(kalem) ? "malik" : "kullanici";
        }

        // --- işletme projesi -> borçlara ----------------------------------------

        public static Kayit GecerliProje(Uygulama app, long siteId, string tarih = null)
        {
            tarih = tarih ?? Tr.Bugun();
            // Among projects covering the date, the order of preference is kesinlesti,
            // teblig_edildi, kurulda_onaylandi, itiraz_var, then any other status. The newest id
            // breaks ties.
            var id = app.Db.DegerTam("SELECT `id` FROM `isletme_projesi` WHERE `site_id` = ? AND `baslangic` <= ? AND `bitis` >= ? "
                + "ORDER BY CASE `durum` WHEN 'kesinlesti' THEN 0 WHEN 'teblig_edildi' THEN 1 WHEN 'kurulda_onaylandi' THEN 2 WHEN 'itiraz_var' THEN 3 ELSE 4 END, `id` DESC LIMIT 1", siteId, tarih, tarih);
            // A zero id is treated as no match. The fallback is the site's project with the latest
            // end date, whatever the date.
            if (id == 0) id = app.Db.DegerTam("SELECT `id` FROM `isletme_projesi` WHERE `site_id` = ? ORDER BY `bitis` DESC, `id` DESC LIMIT 1", siteId);
            // Null is returned when the site has no project at all.
            return id == 0 ? null : app.Bul("isletme_projesi", id);
        }

        /// <summary>Kalemleri AYLIK tutar olarak bölümlere dağıtır (yıllık/12).</summary>
        public static OrderedDictionary<long, ProjePayi> ProjePaylari(Uygulama app, Kayit proje,
            IReadOnlyList<Kayit> bolumler = null)
        {
            // The site may be null here. KalemDagitim then uses the default equal-item list.
            var site = app.Db.Satir("SELECT * FROM `site` WHERE `id` = ?", proje.Tam("site_id"));
            bolumler = bolumler ?? Bolumler(app, proje.Tam("site_id"));
            var sonuc = new OrderedDictionary<long, ProjePayi>();
            // Every unit gets an entry up front, so units with no share still appear with zeros.
            foreach (var b in bolumler) sonuc[b.Id] = new ProjePayi();
            foreach (var k in app.Kalemler("isletme_projesi", proje.Id))
            {
                // Yearly amounts are divided by 12 and rounded, so 12000.10 gives 1000.01. Items
                // of zero or less, or an empty unit list, are skipped.
                var aylik = Yuvarla(k.Ondalik("yillik_tutar") / 12);
                if (aylik <= 0 || sonuc.Count == 0) continue;
                var kalem = k.Metin("gider_kalemi");
                var yontem = KalemDagitim(kalem, k.MetinVeyaNull("dagitim"), site);
                var borclu = KalemBorclu(kalem, k.MetinVeyaNull("borclu_tipi"));
                // The label is the item's description, else the name from GiderKalemleri, else the
                // raw item code.
                var ad = Ya(k.Metin("aciklama").Trim(), GiderKalemleri.TryGetValue(kalem, out var g) ? g : kalem);
                // Dagit is called with exemptions on, so each unit's share is already reduced by
                // its muaf_oran.
                foreach (var (bolumId, pay) in Dagit(bolumler, aylik, yontem))
                {
                    var p = sonuc[bolumId];
                    // Each share is added either to the owner or to the user amount, depending on
                    // the item's debtor type.
                    if (borclu == "malik") p.Malik = Yuvarla(p.Malik + pay.Tutar);
                    else p.Kullanici = Yuvarla(p.Kullanici + pay.Tutar);
                    p.Muaf = Yuvarla(p.Muaf + pay.Muaf);
                    // Items with the same label are merged into one breakdown entry.
                    p.Dokum[ad] = Yuvarla((p.Dokum.TryGetValue(ad, out var a) ? a : 0) + pay.Tutar);
                }
            }
            return sonuc;
        }

        // --- ilişkiler -----------------------------------------------------------

        public static Kayit SiteOnce(Uygulama app, Kayit k, Kayit eski)
        {
            var kod = Kompakt(M(k["kod"]));
            // The code is limited to ASCII capitals and digits, cut to five characters, and
            // becomes "SITE" when empty or "0".
            k["kod"] = Ya(kod.Length > 5 ? kod.Substring(0, 5) : kod, "SITE");
            // The late rate is clamped to 0–5, which matches the monthly cap used when building
            // reminder texts.
            if (k["gecikme_orani"] != null) k["gecikme_orani"] = Math.Min(5, Math.Max(0, k.Ondalik("gecikme_orani")));
            // Only new records (no eski) get the default equal-item list when the field is empty.
            if (eski == null && k.Bos("esit_kalemler")) k["esit_kalemler"] = EsitVarsayilan;
            return k;
        }
    }
}
