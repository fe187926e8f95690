/*
 * Builds the site-management report pages and returns each as a tree of UI elements from a public
 * method that takes the app and a page context. The pages are overdue-debt aging, yearly
 * collection performance, budget versus actual spending, cash and bank summary, the manager's
 * accounting report with an A4 printout, request and maintenance performance, and a summary across
 * all sites. Each report with filters keeps its filter values in the static Durumlar map under its
 * report key. Ac seeds that map before navigating, Durum merges page parameters into it on every
 * render, and the "Uygula" button replaces it through Uygula and rebuilds the page. Most reports
 * run parameterized SQL, sum totals while building rows, and add a totals row only when at least
 * one row exists.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SiteDefter;

/// <summary>İdari yönetim raporları: butce-karsilastirma, yonetici-hesap-raporu (ibra, A4'e baskı da verir), kasa-banka-ozeti.</summary>
public static class SdRaporlar
{
    /// <summary>
    /// Ids, years and yyyy-MM-dd dates are written with the invariant culture because they are
    /// stored as text, parsed back and compared ordinally, so the user's locale must not change
    /// their form.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Filter state for each report, keyed by report name with ordinal comparison. It is static, so
    /// one set of values per report lives for the whole process and outlasts page rebuilds.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Durumlar = new(StringComparer.Ordinal);

    /// <summary>
    /// Replaces any earlier state for the report with the given parameter object, converted by
    /// Gezgin.MetinSozlugu. If the conversion gives null, an empty map is used instead, so an old
    /// filter never leaks into a fresh open.
    /// </summary>
    public static void Ac(string rapor, object? parametreler = null)
    {
        Durumlar[rapor] = Gezgin.MetinSozlugu(parametreler) ?? new(StringComparer.Ordinal);
        // Navigation comes after the state is stored, so the report method's Durum call already
        // finds these values.
        Gezgin.Rapor(rapor);
    }

    /// <summary>
    /// Returns the stored state for a report and creates an empty map on first use. It then writes
    /// the current page parameters over it in place, so values passed during navigation override
    /// stored ones. The parameter named "k" is never copied into the state.
    /// </summary>
    private static Dictionary<string, string> Durum(string rapor, SayfaBaglami b)
    {
        if (!Durumlar.TryGetValue(rapor, out var d)) Durumlar[rapor] = d = new(StringComparer.Ordinal);
        foreach (var (k, v) in b.Parametreler) if (k != "k") d[k] = v;
        return d;
    }

    /// <summary>
    /// Returns null when the key is missing, so callers can chain ?? to supply a default.
    /// </summary>
    private static string? Al(Dictionary<string, string> d, string ad) => d.TryGetValue(ad, out var v) ? v : null;

    /// <summary>
    /// Reads a filter value as a whole number and gives 0 when it is missing or not numeric.
    /// Callers treat values that are not positive as "no selection", so a site value of "abc"
    /// becomes 0 and means all sites.
    /// </summary>
    private static long AlTam(Dictionary<string, string> d, string ad) => Cevir.SayisalMi(Al(d, ad)) ? Cevir.Tam(Al(d, ad)) : 0;

    /// <summary>
    /// Replaces the state rather than merging, so any key left out of yeni is dropped. The page
    /// then rebuilds, which calls the report method again and reads this state through Durum.
    /// </summary>
    private static void Uygula(string rapor, SayfaBaglami b, Dictionary<string, string> yeni)
    {
        Durumlar[rapor] = yeni;
        b.Yenile();
    }

    /// <summary>
    /// The stored id is preselected only when it is positive. Butce and Ibra pass bos as null
    /// because they always work on a single site.
    /// </summary>
    private static SecimAlani SiteSecimi(Uygulama app, long? secili, string? bos = "Tüm siteler")
    {
        var alan = Ui.Secim(null, SdArayuz.Secenekler(Sd.SiteSecenekleri(app)), secili is > 0 ? secili.Value.ToString(Inv) : null, bos);
        alan.Width = 240;
        return alan;
    }

    private static TarihAlani TarihKutusu(string tarih)
    {
        var alan = Ui.Tarih(null, Cevir.Tarih(tarih));
        alan.Width = 150;
        return alan;
    }

    /// <summary>
    /// Turns the picker value back into the yyyy-MM-dd text the reports store and compare. An empty
    /// picker gives null, so the report falls back to its default date on the next render.
    /// </summary>
    private static string? TarihMetni(TarihAlani t) => t.Deger?.ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Controls appear in this order: the caller's filter controls, then the "Uygula" button bound
    /// to the apply action, then any extra buttons such as export or print.
    /// </summary>
    private static Border FormKarti(Action uygula, IEnumerable<UIElement> ogeler, params UIElement[] ek)
    {
        var liste = ogeler.ToList();
        liste.Add(Ui.Buton("Uygula", "ikincil", "filtre", uygula));
        liste.AddRange(ek);
        return Ui.Kart(SdArayuz.FiltreCubugu([.. liste]));
    }

    private static TextBlock Para(decimal x) => Ui.Yazi(Tr.ParaBicim(x), boyut: 12.8);

    // ============================================================ Borçlu yaşlandırma

    public static object Yaslandirma(Uygulama app, SayfaBaglami b)
    {
        var d = Durum("borclu-yaslandirma", b);
        var siteId = AlTam(d, "site");
        // The as-of date falls back to today when missing or unparseable. It is passed to
        // BorcluListesi and is also used in the CSV file name and the card title.
        var tarih = Alan.TarihCoz(Al(d, "tarih") ?? "") ?? Tr.Bugun();
        var tip = Al(d, "tip") ?? "";
        // A null site means all sites. Rows are ordered by the unit's display name with natural
        // ordering, so "B2" comes before "B10".
        var liste = Sd.BorcluListesi(app, siteId > 0 ? siteId : null, 1, tip, tarih)
            .OrderBy(g => app.GorunumAdi("bagimsiz_bolum", g.BolumId), DogalSiralama.Ornek).ToList();

        // Index 0 to 3 hold the four aging buckets from Yas, index 4 holds principal and index 5
        // holds late interest. The grand total shown is toplam[4] + toplam[5], not the sum of the
        // buckets.
        var toplam = new decimal[6];
        var satirlar = new List<object[]>();
        var csv = new List<IReadOnlyList<object>>();
        foreach (var g in liste)
        {
            var ad = app.GorunumAdi("bagimsiz_bolum", g.BolumId);
            var kisiler = string.Join(", ", g.Kisiler.Select(x => Sd.KisiAdi(app, x)));
            for (var i = 0; i < 4; i++) toplam[i] += g.Yas[i];
            toplam[4] += g.Anapara;
            toplam[5] += g.Tazminat;
            // The unit id is captured by the row's link callback, which opens that unit's
            // statement.
            var bid = g.BolumId;
            // Zero buckets are left blank, the 90+ bucket is bold in the danger color, and the
            // follow-up badge appears only when Icra is not "yok".
            satirlar.Add([
                SdArayuz.Baglanti(ad, () => Gezgin.Sayfa("ekstre", new { bolum = bid })), kisiler,
                g.Yas[0] != 0 ? Tr.ParaBicim(g.Yas[0]) : null,
                g.Yas[1] != 0 ? Tr.ParaBicim(g.Yas[1]) : null,
                g.Yas[2] != 0 ? Tr.ParaBicim(g.Yas[2]) : null,
                g.Yas[3] != 0 ? SdArayuz.Kalin(Tr.ParaBicim(g.Yas[3]), "DangerBrush") : null,
                Tr.ParaBicim(g.Tazminat),
                SdArayuz.Kalin(Tr.ParaBicim(g.Anapara + g.Tazminat)),
                g.Icra != "yok" ? SdArayuz.SecimRozeti(app, "borc", "icra_durumu", g.Icra) : null,
            ]);
            // The CSV row holds rounded raw numbers instead of formatted text and includes the
            // oldest due date and the raw Icra value, which the screen table does not show.
            csv.Add([ad, kisiler, Sd.Yuvarla(g.Yas[0]), Sd.Yuvarla(g.Yas[1]), Sd.Yuvarla(g.Yas[2]), Sd.Yuvarla(g.Yas[3]),
                     Sd.Yuvarla(g.Anapara), Sd.Yuvarla(g.Tazminat), Sd.Yuvarla(g.Anapara + g.Tazminat), Tr.TarihBicim(g.EnEski), g.Icra]);
        }

        var siteSec = SiteSecimi(app, siteId);
        // An empty tip stores as an empty string and means all debtor types.
        var tipSec = Ui.Secim(null, SdArayuz.Secenekler(Sd.BorcluTipi), tip.Length > 0 ? tip : null, "Tüm borçlular");
        tipSec.Width = 190;
        var tarihKutu = TarihKutusu(tarih);

        // There are eleven CSV headers, and they must stay in the same order as the eleven values
        // added for each row.
        string[] basliklar = ["Bölüm", "Borçlu", "0-30 gün", "31-60 gün", "61-90 gün", "90+ gün", "Anapara", "Gecikme tazminatı", "Toplam", "En eski vade", "Hukuki takip"];
        // Apply stores site, tip and date together. The export button uses the csv rows built in
        // this render, so it exports what is on screen and ignores filter edits not yet applied.
        var filtre = FormKarti(() => Uygula("borclu-yaslandirma", b, new Dictionary<string, string>(StringComparer.Ordinal)
            { ["site"] = siteSec.SeciliDeger, ["tip"] = tipSec.SeciliDeger, ["tarih"] = TarihMetni(tarihKutu) }),
        [siteSec, tipSec, SdArayuz.Etiket("Hesap tarihi"), tarihKutu],
        Ui.Buton("CSV / Excel indir", "hayalet", "indir", () => DisaAktar.Tablo(app, $"borclu-yaslandirma-{tarih}", "Yaşlandırma", basliklar, csv)));

        // The "90 günü aşan" card shows the 90+ bucket total and, as its subtitle, the number of
        // units whose 90+ bucket is positive.
        var istatistik = Ui.Izgara([
            Ui.Istatistik("Borçlu bölüm", liste.Count.ToString(Inv), "anahtar", "mavi"),
            Ui.Istatistik("Vadesi geçen anapara", Tr.ParaBicim(toplam[4]), "cuzdan", "kirmizi"),
            Ui.Istatistik("90 günü aşan", Tr.ParaBicim(toplam[3]), "uyari", "kirmizi", $"{liste.Count(g => g.Yas[3] > 0)} bölüm"),
            Ui.Istatistik("İşlemiş tazminat", Tr.ParaBicim(toplam[5]), "yuzde", "turuncu"),
        ], 4, 16, 240);

        // The nine cells match the nine table columns. Principal alone has no column, so the total
        // column shows principal plus interest.
        object?[] toplamSatiri =
        [
            "Toplam", null,
            SdArayuz.Kalin(Tr.ParaBicim(toplam[0])), SdArayuz.Kalin(Tr.ParaBicim(toplam[1])),
            SdArayuz.Kalin(Tr.ParaBicim(toplam[2])), SdArayuz.Kalin(Tr.ParaBicim(toplam[3])),
            SdArayuz.Kalin(Tr.ParaBicim(toplam[5])), SdArayuz.Kalin(Tr.ParaBicim(toplam[4] + toplam[5])), null,
        ];
        // A row click indexes liste directly, which works because satirlar was built from liste in
        // the same order.
        var tablo = Ui.Tablo(
        [
            new TabloSutunu("Bölüm", oran: "1.6*"), new TabloSutunu("Borçlu", oran: "1.6*"),
            new TabloSutunu("0-30", true), new TabloSutunu("31-60", true), new TabloSutunu("61-90", true), new TabloSutunu("90+", true),
            new TabloSutunu("Tazminat", true), new TabloSutunu("Toplam", true), new TabloSutunu("Takip"),
        ], satirlar, toplamSatiri: satirlar.Count > 0 ? toplamSatiri : null,
        tiklama: i => Gezgin.Sayfa("ekstre", new { bolum = liste[i].BolumId }),
        bos: "Vadesi geçmiş borç yok.");

        return Ui.Dikey(16, filtre, istatistik, Ui.Kart(tablo, $"Yaşlandırma ({Tr.TarihBicim(tarih)} itibarıyla)"));
    }

    // ============================================================ Tahsilat performansı

    public static object Tahsilat(Uygulama app, SayfaBaglami b)
    {
        var d = Durum("tahsilat-performansi", b);
        var siteId = AlTam(d, "site");
        // A missing or zero year becomes the current year. A year outside 2000 to 2100, for
        // example 1999, is also replaced by the current year.
        var yil = (int)AlTam(d, "yil") is var yt && yt != 0 ? yt : Saat.Simdi.Year;
        if (yil is < 2000 or > 2100) yil = Saat.Simdi.Year;

        // The first parameter is a LIKE pattern made of the year followed by "-%", which matches
        // every donem value that begins with that year.
        var w = new List<object> { $"{yil}-%" };
        var sql = "SELECT `donem`, COALESCE(SUM(`tutar`),0) AS t, COALESCE(SUM(`odenen`),0) AS o FROM `borc` WHERE `donem` LIKE ?";
        // The site condition is added together with its parameter, so the ? placeholders and the
        // values stay in the same order.
        if (siteId > 0) { sql += " AND `site_id` = ?"; w.Add(siteId); }

        var satirlar = new List<object[]>();
        var grafik = new List<(string, double)>();
        decimal genelT = 0, genelO = 0;
        foreach (var r in app.Db.Satirlar(sql + " GROUP BY `donem` ORDER BY `donem`", [.. w]))
        {
            var t = r.Ondalik("t");
            var o = r.Ondalik("o");
            // Collection rate for the period is paid divided by accrued: 850 paid of 1,000 accrued
            // gives 85. It is 0 when nothing was accrued.
            var oran = t > 0 ? o / t * 100 : 0;
            genelT += t; genelO += o;
            var donem = Sd.DonemAdi(r.Metin("donem"));
            satirlar.Add([donem, Tr.ParaBicim(t), Tr.ParaBicim(o), Tr.ParaBicim(t - o), SdArayuz.OranRozeti(oran)]);
            // The chart label is the first three characters of the period name, and its value is
            // the rate rounded to one decimal place.
            grafik.Add((Tr.AltMetin(donem, 0, 3), (double)Sd.Yuvarla(oran, 1)));
        }

        // Ödeme yolu kırılımı
        w = [$"{yil}-01-01", $"{yil}-12-31"];
        // w is rebuilt with the full-year date bounds. Cancelled collections are excluded, and
        // payment methods are listed by total amount, largest first.
        var s2 = "SELECT `odeme_yolu`, COUNT(*) AS n, COALESCE(SUM(`tutar`),0) AS t FROM `tahsilat` WHERE `iptal` = 0 AND `tarih` BETWEEN ? AND ?";
        if (siteId > 0) { s2 += " AND `site_id` = ?"; w.Add(siteId); }
        var yollar = new List<object[]>();
        foreach (var r in app.Db.Satirlar(s2 + " GROUP BY `odeme_yolu` ORDER BY t DESC", [.. w]))
            yollar.Add([SdArayuz.SecimRozeti(app, "tahsilat", "odeme_yolu", r["odeme_yolu"]), Tr.SayiBicim(r["n"], 0), Tr.ParaBicim(r["t"])]);

        // The overall rate is total paid divided by total accrued. The card turns green at 85 or
        // above.
        var genelOran = genelT > 0 ? genelO / genelT * 100 : 0;
        var siteSec = SiteSecimi(app, siteId);
        // Each year option uses the year text as both its value and its label.
        static SecimOgesi Yil(int yil) => new(yil.ToString(Inv), yil.ToString(Inv));
        var ilk = app.Db.DegerMetin("SELECT MIN(`donem`) FROM `borc` WHERE `donem` IS NOT NULL AND `donem` <> ''");
        // The first four characters of the earliest non-empty donem give the first data year. If
        // they do not parse, the current year is used.
        var yilBas = ilk is { Length: >= 4 } && int.TryParse(ilk[..4], NumberStyles.Integer, Inv, out var ilkYil) ? ilkYil : Saat.Simdi.Year;
        var yillar = new List<SecimOgesi>();
        // Years run downward from whichever is greater of next year and the selected year, down to
        // whichever is smaller of max(2000, first data year) and the selected year. This keeps the
        // selected year in the list even when it has no data. With the current year N, first data
        // year N-3 and selection N-5, the list runs from N+1 down to N-5.
        for (int yilNo = Math.Max(Saat.Simdi.Year + 1, yil), alt = Math.Min(Math.Max(2000, yilBas), yil);
             yilNo >= alt; yilNo--) yillar.Add(Yil(yilNo));
        var yilKutu = Ui.Secim(null, yillar, yil.ToString(Inv));
        yilKutu.Width = 110;

        var filtre = FormKarti(() => Uygula("tahsilat-performansi", b, new Dictionary<string, string>(StringComparer.Ordinal)
        { ["site"] = siteSec.SeciliDeger, ["yil"] = yilKutu.SeciliDeger }), [siteSec, SdArayuz.Etiket("Yıl"), yilKutu]);

        var grafikYigin = Ui.Dikey(14);
        // The chart is added only when there are periods. The table is always added and shows its
        // empty message when there are none.
        if (grafik.Count > 0)
            grafikYigin.Children.Add(Ui.CubukGrafik(grafik, deger: "yuzde", yukseklik: 170, vurgu: "ana"));
        grafikYigin.Children.Add(Ui.Tablo([new TabloSutunu("Dönem", oran: "1.4*"), "Tahakkuk:sag", "Tahsil edilen:sag", "Kalan:sag", "Oran:sag"], satirlar,
            bos: "Bu yıl tahakkuk yok."));

        return Ui.Dikey(16,
            filtre,
            Ui.Izgara([
                Ui.Istatistik("Tahakkuk", Tr.ParaBicim(genelT), "hesap", "mavi"),
                Ui.Istatistik("Tahsil edilen", Tr.ParaBicim(genelO), "para", "yesil"),
                Ui.Istatistik("Tahsilat oranı", "%" + Tr.SayiKisa(genelOran), "artis", genelOran >= 85 ? "yesil" : "turuncu"),
            ], 3, 16, 190),
            Ui.Kart(grafikYigin, "Dönem bazında tahsilat oranı (%)"),
            Ui.Kart(Ui.Tablo([new TabloSutunu("Ödeme yolu", oran: "2*"), "Adet:sag", "Tutar:sag"], yollar, bos: "Tahsilat yok."),
                $"Ödeme yoluna göre dağılım ({yil})"));
    }

    // ============================================================ Bütçe karşılaştırma

    public static object Butce(Uygulama app, SayfaBaglami b)
    {
        var siteler = Sd.SiteSecenekleri(app);
        // This report needs one concrete site. A missing or unknown site id falls back to the
        // first site in the options.
        if (siteler.Count == 0) return Ui.Kart(Ui.Bos("Site tanımlı değil.", "bina"));

        var d = Durum("butce-karsilastirma", b);
        var siteId = AlTam(d, "site");
        if (!siteler.ContainsKey(siteId)) siteId = siteler.Keys.First();

        // Lists the site's projects with the newest start date first, for the project dropdown.
        var projeler = new OrderedDictionary<long, string>();
        foreach (var p in app.Db.Satirlar("SELECT `id`, `proje_no`, `baslangic`, `bitis` FROM `isletme_projesi` WHERE `site_id` = ? ORDER BY `baslangic` DESC", siteId))
            projeler[p.Id] = $"{p.Metin("proje_no")} ({Tr.TarihBicim(p["baslangic"])} – {Tr.TarihBicim(p["bitis"])})";
        var pid = AlTam(d, "proje");
        // A stored project id is used only if it belongs to the selected site's projects.
        // Otherwise the site's current project is used, which may be null.
        var proje = projeler.ContainsKey(pid) ? app.Bul("isletme_projesi", pid) : Sd.GecerliProje(app, siteId);

        var siteSec = SiteSecimi(app, siteId, bos: null);
        var projeSec = Ui.Secim(null, SdArayuz.Secenekler(projeler), proje?.Id.ToString(Inv), "Geçerli proje");
        projeSec.Width = 300;
        var filtre = FormKarti(() => Uygula("butce-karsilastirma", b, new Dictionary<string, string>(StringComparer.Ordinal)
            { ["site"] = siteSec.SeciliDeger, ["proje"] = projeSec.SeciliDeger }), [siteSec, projeSec]);
        // Site değişince proje seçimi sıfırlanır.
        long siteSabit = siteId;
        // Changing the site applies at once with only the site key, which drops the stored
        // project. The new site therefore opens on its current project, and siteSabit keeps this
        // from firing when the selection matches the rendered site.
        siteSec.Degisti += (_, _) =>
        {
            if (SdArayuz.SeciliId(siteSec) != siteSabit)
                Uygula("butce-karsilastirma", b, new Dictionary<string, string>(StringComparer.Ordinal) { ["site"] = siteSec.SeciliDeger });
        };

        // With no project there is nothing to compare, so the page offers to create one with this
        // site already filled in.
        if (proje == null)
            return Ui.Dikey(16, filtre, Ui.Kart(Ui.Bos("Bu site için işletme projesi yok.", "pasta",
                Ui.Buton("İşletme projesi oluştur", "ana", "ekle", () => b.YeniKayit("isletme_projesi", new Dictionary<string, object?>
                { ["site_id"] = siteSabit })))));

        var bas = proje.Metin("baslangic");
        // The period ends at whichever comes first, today or the project end, compared as ISO date
        // text.
        var bit = string.CompareOrdinal(Tr.Bugun(), proje.Metin("bitis")) < 0 ? Tr.Bugun() : proje.Metin("bitis");
        // Counts elapsed months including both ends and caps the result at 12. A start in month 7
        // of year Y and an end in month 2 of year Y+1 give (Y+1)*12+2 − (Y*12+7) + 1 = 8. The
        // result is 0 when either date is too short or the end is before the start.
        var ay = bas.Length >= 7 && bit.Length >= 7 && string.CompareOrdinal(bit, bas) >= 0
            ? Math.Min(12,
                int.Parse(bit[..4], Inv) * 12 + int.Parse(bit.Substring(5, 2), Inv)
                - (int.Parse(bas[..4], Inv) * 12 + int.Parse(bas.Substring(5, 2), Inv)) + 1)
            : 0;

        // Kalem bazında yıllık bütçe
        var kalemler = new OrderedDictionary<string, decimal>(StringComparer.Ordinal);
        // The same expense item can appear on several project lines, and their yearly amounts are
        // added together.
        foreach (var k in app.Kalemler("isletme_projesi", proje.Id))
        {
            var ad = k.Metin("gider_kalemi");
            kalemler[ad] = (kalemler.TryGetValue(ad, out var o) ? o : 0) + k.Ondalik("yillik_tutar");
        }
        // Gerçekleşen giderler — dönem için
        var fiili = new OrderedDictionary<string, decimal>(StringComparer.Ordinal);
        // Actual spending is grouped by expense item and filtered by expense date in the period,
        // with no condition on payment status.
        foreach (var r in app.Db.Satirlar(
            "SELECT `gider_kalemi`, COALESCE(SUM(`toplam`),0) AS t FROM `gider` WHERE `site_id` = ? AND `tarih` BETWEEN ? AND ? GROUP BY `gider_kalemi`", siteId, bas, bit))
            fiili[r.Metin("gider_kalemi")] = r.Ondalik("t");

        var satirlar = new List<object[]>();
        // Budgeted items come first, followed by items that only have actual spending, so
        // unbudgeted spending still gets a row.
        var tumKalemler = kalemler.Keys.Concat(fiili.Keys).Distinct(StringComparer.Ordinal);
        var tb = new decimal[3]; // yıllık, dönem bütçesi, gerçekleşen
        foreach (var ad in tumKalemler)
        {
            var yillik = kalemler.TryGetValue(ad, out var k2) ? k2 : 0;
            // Budget for the period is yearly × months / 12, so a yearly 12,000 over 8 months
            // gives 8,000.
            var donemButce = yillik * ay / 12;
            var gercek = fiili.TryGetValue(ad, out var f2) ? f2 : 0;
            var sapma = gercek - donemButce;
            // Deviation is shown as a percentage of the period budget: 9,000 spent against 8,000
            // gives +12.5. With no period budget, any spending counts as +100 and no spending
            // counts as 0.
            var oran = donemButce > 0 ? sapma / donemButce * 100 : (gercek > 0 ? 100 : 0);
            tb[0] += yillik; tb[1] += donemButce; tb[2] += gercek;
            var metin = (oran > 0 ? "+" : "") + "%" + Tr.SayiKisa(oran);
            // Item labels come from GiderKalemleri, falling back to the raw key. A deviation
            // beyond ±10 percent becomes a badge, red when over budget and green when under. The
            // last column is actual spending as a share of the yearly budget.
            satirlar.Add([
                Sd.GiderKalemleri.TryGetValue(ad, out var gk) ? gk : ad, Tr.ParaBicim(yillik), Tr.ParaBicim(donemButce),
                Tr.ParaBicim(gercek), (sapma > 0 ? "+" : "") + Tr.ParaBicim(sapma),
                Math.Abs(oran) > 10 ? Ui.Rozet(metin, oran > 0 ? "kirmizi" : "yesil", true) : metin,
                "%" + Tr.SayiKisa(yillik > 0 ? gercek / yillik * 100 : 0),
            ]);
        }
        // Tahakkuk ve tahsilat (bilgi amaçlı)
        var tahakkuk = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `borc` WHERE `site_id` = ? AND `vade_tarihi` BETWEEN ? AND ?", siteId, bas, bit);
        // Accruals by due date and collections that were not cancelled in the same window are
        // shown only on a card and do not enter the budget totals.
        var tahsilat = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `site_id` = ? AND `iptal` = 0 AND `tarih` BETWEEN ? AND ?", siteId, bas, bit);
        // Overall deviation is computed from the totals, not averaged from the rows, and is 0 when
        // the period budget is zero.
        var sapmaOran = tb[1] > 0 ? (tb[2] - tb[1]) / tb[1] * 100 : 0;

        object?[] toplam =
        [
            "Toplam", SdArayuz.Kalin(Tr.ParaBicim(tb[0])), SdArayuz.Kalin(Tr.ParaBicim(tb[1])), SdArayuz.Kalin(Tr.ParaBicim(tb[2])),
            SdArayuz.Kalin(Tr.ParaBicim(tb[2] - tb[1])),
            SdArayuz.Kalin("%" + Tr.SayiKisa(sapmaOran)),
            SdArayuz.Kalin("%" + Tr.SayiKisa(tb[0] > 0 ? tb[2] / tb[0] * 100 : 0)),
        ];
        var liste = Ui.Tablo([new TabloSutunu("Gider kalemi", oran: "2*"), "Yıllık bütçe:sag", "Dönem bütçesi:sag", "Gerçekleşen:sag", "Sapma:sag", "Sapma %:sag", "Yıllık kullanım:sag"],
            satirlar, toplamSatiri: satirlar.Count > 0 ? toplam : null,
            bos: "Bütçe kalemi yok.");

        return Ui.Dikey(16,
            filtre,
            Ui.Izgara([
                Ui.Istatistik("Geçen süre", $"{ay} / 12 ay", "takvim", "mavi", $"{Tr.TarihBicim(bas)} – {Tr.TarihBicim(bit)}"),
                Ui.Istatistik("Dönem bütçesi", Tr.ParaBicim(tb[1]), "pasta", "mor"),
                Ui.Istatistik("Gerçekleşen gider", Tr.ParaBicim(tb[2]), "fis", Math.Abs(sapmaOran) > 10 ? "kirmizi" : "yesil", $"Sapma %{Tr.SayiKisa(sapmaOran)}"),
                Ui.Istatistik("Tahakkuk / tahsilat", Tr.ParaBicim(tahakkuk), "para", "yesil", $"Tahsil: {Tr.ParaBicim(tahsilat)}"),
            ], 4, 16, 240),
            Ui.Kart(liste, $"Bütçe karşılaştırması — {proje.Metin("proje_no")}"),
            SdArayuz.Not("Dönem bütçesi = yıllık tutar × geçen ay / 12. %10'u aşan sapmalar renkli gösterilir (kırmızı: bütçe aşımı)."));
    }

    // ============================================================ Kasa-banka özeti

    public static object Kasa(Uygulama app, SayfaBaglami b)
    {
        var d = Durum("kasa-banka-ozeti", b);
        var siteId = AlTam(d, "site");
        // The default period runs from January 1 of the current year to today.
        var bas = Alan.TarihCoz(Al(d, "bas") ?? "") ?? Saat.Simdi.ToString("yyyy-01-01", Inv);
        var bit = Alan.TarihCoz(Al(d, "bit") ?? "") ?? Tr.Bugun();

        // With no site selected, every account is listed, ordered by site and then by name.
        var hesaplar = siteId > 0
            ? app.Db.Satirlar("SELECT * FROM `kasa_banka` WHERE `site_id` = ? ORDER BY `site_id`, `ad`", siteId)
            : app.Db.Satirlar("SELECT * FROM `kasa_banka` ORDER BY `site_id`, `ad`");

        var satirlar = new List<object[]>();
        var toplam = new decimal[4];
        foreach (var h in hesaplar)
        {
            // The opening balance is the balance on the day before the start date. Closing is
            // opening + in − out, rounded: 5,000 + 2,000 − 1,200 = 5,800.
            var acilis = Sd.HesapBakiye(app, h.Id, Tr.TarihEkle(bas, -1, "day"));
            var hareket = Sd.HesapHareketleri(app, h.Id, bas, bit);
            var giris = hareket.Sum(l => l.Giris);
            var cikis = hareket.Sum(l => l.Cikis);
            var son = Sd.Yuvarla(acilis + giris - cikis);
            // Counts the account's bank movements that are still waiting or only suggested, with
            // no date limit. An empty record is used when no row comes back.
            var eslesmemis = app.Db.Satir("SELECT COUNT(*) AS n, COALESCE(SUM(`tutar`),0) AS t FROM `banka_hareketi` WHERE `hesap_id` = ? AND `eslesme_durumu` IN ('bekliyor','oneri')", h.Id) ?? new();
            toplam[0] += acilis; toplam[1] += giris; toplam[2] += cikis; toplam[3] += son;
            var hid = h.Id;
            // When there are unmatched movements, the last cell links to the matching page
            // filtered to this account. Otherwise it shows a dash.
            satirlar.Add([
                SdArayuz.Baglanti(h.Metin("ad"), () => Gezgin.Ac("kasa_banka", hid), app.GorunumAdi("site", h.Tam("site_id"))),
                SdArayuz.SecimRozeti(app, "kasa_banka", "tur", h["tur"]),
                Tr.ParaBicim(acilis), Tr.ParaBicim(giris), Tr.ParaBicim(cikis), SdArayuz.Kalin(Tr.ParaBicim(son)),
                eslesmemis.Tam("n") > 0 ? SdArayuz.Baglanti(eslesmemis.Tam("n").ToString(Inv) + " hareket · " + Tr.ParaBicim(eslesmemis["t"]),
                    () => Gezgin.Sayfa("banka-eslestirme", new { hesap = hid })) : Ui.Yazi("—", true, 13, false, true),
            ]);
        }

        var siteSec = SiteSecimi(app, siteId);
        var basKutu = TarihKutusu(bas);
        var bitKutu = TarihKutusu(bit);
        var filtre = FormKarti(() => Uygula("kasa-banka-ozeti", b, new Dictionary<string, string>(StringComparer.Ordinal)
        { ["site"] = siteSec.SeciliDeger, ["bas"] = TarihMetni(basKutu), ["bit"] = TarihMetni(bitKutu) }),
            [siteSec, SdArayuz.Etiket("Dönem"), basKutu, Ui.Yazi("–", true), bitKutu]);

        object?[] toplamSatiri = ["Toplam", null, SdArayuz.Kalin(Tr.ParaBicim(toplam[0])), SdArayuz.Kalin(Tr.ParaBicim(toplam[1])), SdArayuz.Kalin(Tr.ParaBicim(toplam[2])), SdArayuz.Kalin(Tr.ParaBicim(toplam[3])), null];
        return Ui.Dikey(16,
            filtre,
            Ui.Kart(Ui.Tablo([new TabloSutunu("Hesap", oran: "1.8*"), new TabloSutunu("Tür"), "Açılış:sag", "Giriş:sag", "Çıkış:sag", "Kapanış:sag", new TabloSutunu("Eşleşmemiş", oran: "1.2*")],
                satirlar, toplamSatiri: satirlar.Count > 0 ? toplamSatiri : null, bos: "Hesap yok."),
                $"Hesap özeti ({Tr.TarihBicim(bas)} – {Tr.TarihBicim(bit)})"),
            SdArayuz.Not("Giriş: tahsilat, gelen virman ve diğer gelirler. Çıkış: ödenen giderler, giden virman ve masraflar. Virmanlar site toplamında birbirini sıfırlar."));
    }

    // ============================================================ İbra raporu (+ A4 baskı)

    private sealed class IbraVerisi
    {
        /// <summary>
        /// Holds everything the accounting report shows, both on screen and in print. The
        /// dictionaries keep insertion order, and that order is the display order of their lines.
        /// </summary>
        public required Kayit Site;
        public Kayit? Proje;
        public required string Bas, Bit;
        public OrderedDictionary<string, decimal> Devir = new(StringComparer.Ordinal), SonBakiye = new(StringComparer.Ordinal),
            Tahakkuk = new(StringComparer.Ordinal), Gelirler = new(StringComparer.Ordinal), Giderler = new(StringComparer.Ordinal);
        public decimal Tahsilat, Tazminat, DigerGelir, DigerCikis, Odenecek, AcikAlacak;
        /// <summary>
        /// The T totals are recomputed from the dictionaries each time they are read.
        /// </summary>
        public decimal TDevir => Devir.Values.Sum();
        public decimal TSon => SonBakiye.Values.Sum();
        public decimal TGider => Giderler.Values.Sum();
        public decimal TTahakkuk => Tahakkuk.Values.Sum();
        /// <summary>
        /// Computed closing balance = opening + collections + other income − paid expenses − other
        /// outflows, rounded. For example, 10,000 + 50,000 + 1,000 − 45,000 − 500 = 15,500. It is
        /// compared with TSon to check reconciliation.
        /// </summary>
        public decimal Hesaplanan => Sd.Yuvarla(TDevir + Tahsilat + DigerGelir - TGider - DigerCikis);
        /// <summary>
        /// Collected late interest is removed from the numerator. With 48,000 collected, 1,000 of
        /// it interest, against 50,000 accrued, the rate is 94.
        /// </summary>
        public decimal TahsilatOrani => TTahakkuk > 0 ? (Tahsilat - Tazminat) / TTahakkuk * 100 : 0;
        public long BorcluBolum;
    }

    private static IbraVerisi IbraHesapla(Uygulama app, long site, string bas, string bit, Kayit? proje)
    {
        var db = app.Db;
        // An empty record stands in when the site row is not found, so the text reads below still
        // work.
        var v = new IbraVerisi { Site = db.Satir("SELECT * FROM `site` WHERE `id` = ?", site) ?? new(), Proje = proje, Bas = bas, Bit = bit };

        // Accounts are keyed by name, so accounts that share a name share one entry and keep the
        // later account's balances.
        foreach (var h in db.Satirlar("SELECT * FROM `kasa_banka` WHERE `site_id` = ? ORDER BY `tur`, `ad`", site))
        {
            // Opening is the balance on the day before the start date, and closing is the balance
            // on the end date.
            v.Devir[h.Metin("ad")] = Sd.HesapBakiye(app, h.Id, Tr.TarihEkle(bas, -1, "day"));
            v.SonBakiye[h.Metin("ad")] = Sd.HesapBakiye(app, h.Id, bit);
        }
        foreach (var r in db.Satirlar("SELECT `tur`, COALESCE(SUM(`tutar`),0) AS t FROM `borc` WHERE `site_id` = ? AND `vade_tarihi` BETWEEN ? AND ? GROUP BY `tur`", site, bas, bit))
        {
            var tur = r.Metin("tur");
            // Accrual types are labelled through TahakkukTuru, "devir" is shown as "Devir", and
            // any other type appears under its raw value.
            v.Tahakkuk[Sd.TahakkukTuru.TryGetValue(tur, out var ad) ? ad : tur == "devir" ? "Devir" : tur] = r.Ondalik("t");
        }
        v.Tahsilat = db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `site_id` = ? AND `iptal` = 0 AND `tarih` BETWEEN ? AND ?", site, bas, bit);
        // Tazminat is the part of collections that paid off late interest. It is separated out in
        // Gelirler and in TahsilatOrani.
        v.Tazminat = db.DegerOndalik("SELECT COALESCE(SUM(`kapatilan_tazminat`),0) FROM `tahsilat` WHERE `site_id` = ? AND `iptal` = 0 AND `tarih` BETWEEN ? AND ?", site, bas, bit);
        v.DigerGelir = db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `hesap_hareketi` WHERE `site_id` = ? AND `tur` = 'diger_gelir' AND `tarih` BETWEEN ? AND ?", site, bas, bit);
        v.DigerCikis = db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `hesap_hareketi` WHERE `site_id` = ? AND `tur` = 'diger_cikis' AND `tarih` BETWEEN ? AND ?", site, bas, bit);

        // Only paid expenses are counted, dated by payment date or by expense date when there is
        // no payment date, largest first.
        foreach (var r in db.Satirlar("SELECT `gider_kalemi`, COALESCE(SUM(`toplam`),0) AS t FROM `gider` WHERE `site_id` = ? AND `odeme_durumu` = 'odendi' AND COALESCE(`odeme_tarihi`, `tarih`) BETWEEN ? AND ? GROUP BY `gider_kalemi` ORDER BY t DESC", site, bas, bit))
        {
            var ad = r.Metin("gider_kalemi");
            v.Giderler[Sd.GiderKalemleri.TryGetValue(ad, out var a) ? a : ad] = r.Ondalik("t");
        }

        // The three income lines add up to Tahsilat + DigerGelir, which matches the "+ Gelirler"
        // summary line.
        v.Gelirler["Tahsilat (aidat ve ek giderler)"] = v.Tahsilat - v.Tazminat;
        v.Gelirler["Tahsil edilen gecikme tazminatı"] = v.Tazminat;
        v.Gelirler["Diğer gelirler"] = v.DigerGelir;

        // Also reports unpaid expenses dated up to the period end and outstanding receivables due
        // by then. Remainders of 0.004 or less count as settled when counting debtor units.
        v.Odenecek = db.DegerOndalik("SELECT COALESCE(SUM(`toplam`),0) FROM `gider` WHERE `site_id` = ? AND `odeme_durumu` = 'odenecek' AND `tarih` <= ?", site, bit);
        v.AcikAlacak = db.DegerOndalik("SELECT COALESCE(SUM(`kalan`),0) FROM `borc` WHERE `site_id` = ? AND `vade_tarihi` <= ?", site, bit);
        v.BorcluBolum = db.DegerTam("SELECT COUNT(DISTINCT `bagimsiz_bolum_id`) FROM `borc` WHERE `site_id` = ? AND `vade_tarihi` <= ? AND `kalan` > 0.004", site, bit);
        return v;
    }

    /// <summary>
    /// Adds one line for other outflows only when they are positive. In that case the table total
    /// equals the "− Giderler" summary value.
    /// </summary>
    private static OrderedDictionary<string, decimal> GiderlerVeCikis(IbraVerisi v)
    {
        var o = new OrderedDictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var (k, value) in v.Giderler) o[k] = value;
        if (v.DigerCikis > 0) o["Banka masrafı ve diğer çıkışlar"] = v.DigerCikis;
        return o;
    }

    /// <summary>
    /// Shows a dash when there is no project.
    /// </summary>
    private static string ProjeMetni(Uygulama app, Kayit? p) => p == null ? "—" : $"{p.Metin("proje_no")} ({app.Goster("isletme_projesi", "durum", p["durum"])})";

    /// <summary>
    /// Counts as balanced within 0.01. Otherwise it reports TSon minus Hesaplanan inside **
    /// markers, which the screen view strips and the print view keeps.
    /// </summary>
    private static string MutabakatMetni(IbraVerisi v)
        => Math.Abs(v.Hesaplanan - v.TSon) <= 0.01m
            ? "Kasa-banka mutabakatı tutarlı: hesaplanan dönem sonu ile hesap bakiyeleri eşit."
            : $"**Mutabakat farkı: {Tr.ParaBicim(v.TSon - v.Hesaplanan)}** (dönem dışı tarihli kayıtlar ya da açılış bakiyeleri kontrol edilmeli).";

    /// <summary>
    /// An empty map shows a single dash row. The totals row sums all values of the map.
    /// </summary>
    private static UIElement TutarTablosu(string baslik, OrderedDictionary<string, decimal> ciftler, string toplamEtiket)
    {
        var satirlar = ciftler.Select(kv => new object?[] { kv.Key, Tr.ParaBicim(kv.Value) }).ToList();
        if (satirlar.Count == 0) satirlar.Add(["—", null]);
        return Ui.Bolum(baslik, Ui.Tablo([new TabloSutunu("Kalem", oran: "2*"), "Tutar:sag"], satirlar,
            toplamSatiri: [toplamEtiket, SdArayuz.Kalin(Tr.ParaBicim(ciftler.Values.Sum()))], bos: "—"));
    }

    /// <summary>A4 baskıda tutar tablosunu toplam satırıyla birlikte yazar.</summary>
    private static void TutarBolumu(BelgeIcerigi c, string baslik, OrderedDictionary<string, decimal> ciftler, string toplam)
    {
        c.Bolum(baslik);
        var satirlar = ciftler.Select(kv => (IReadOnlyList<string>)new[] { kv.Key, Tr.ParaBicim(kv.Value) }).ToList();
        // An empty map still prints one dash row so the section is not bare.
        if (satirlar.Count == 0) satirlar.Add(new[] { "—", "" });
        // The totals row is wrapped in ** markers so the document writer sets it apart from the
        // item rows.
        BelgeServisi.TabloYaz(c, new[] { "Kalem", "Tutar" }, satirlar, new[] { 1 },
            new[] { "**" + toplam + "**", "**" + Tr.ParaBicim(ciftler.Values.Sum()) + "**" });
    }

    public static object Ibra(Uygulama app, SayfaBaglami b)
    {
        var siteler = Sd.SiteSecenekleri(app);
        if (siteler.Count == 0) return Ui.Kart(Ui.Bos("Site tanımlı değil.", "bina"));
        var d = Durum("yonetici-hesap-raporu", b);
        var siteId = AlTam(d, "site");
        // Falls back to the first site when the stored site is missing or unknown.
        if (!siteler.ContainsKey(siteId)) siteId = siteler.Keys.First();

        // The site's current project supplies the default period when no dates are stored.
        var proje = Sd.GecerliProje(app, siteId);
        var yil = Saat.Simdi.Year.ToString(Inv);
        // The start date comes from the stored value, then the project start, then January 1 of
        // the current year.
        var bas = Alan.TarihCoz(Al(d, "bas") ?? "") ?? proje?.MetinVeyaNull("baslangic") ?? yil + "-01-01";
        var bit = Alan.TarihCoz(Al(d, "bit") ?? "") ?? proje?.MetinVeyaNull("bitis") ?? yil + "-12-31";
        // Varsayılan dönem bitişi bugünü aşmaz.
        var varsayilanBit = string.CompareOrdinal(Tr.Bugun(), bit) < 0 ? Tr.Bugun() : bit;
        // The end date is read again so that an explicitly stored end is kept as given. Only the
        // default from the project or year end is capped at today.
        bit = Alan.TarihCoz(Al(d, "bit") ?? "") ?? varsayilanBit;

        // Computed once per render. The print button's callback reuses this same v, so the
        // printout matches the figures on screen.
        var v = IbraHesapla(app, siteId, bas, bit, proje);
        var siteSec = SiteSecimi(app, siteId, bos: null);
        var basKutu = TarihKutusu(bas);
        var bitKutu = TarihKutusu(bit);
        var filtre = FormKarti(() => Uygula("yonetici-hesap-raporu", b, new Dictionary<string, string>(StringComparer.Ordinal)
        { ["site"] = siteSec.SeciliDeger, ["bas"] = TarihMetni(basKutu), ["bit"] = TarihMetni(bitKutu) }),
        [siteSec, SdArayuz.Etiket("Yönetim dönemi"), basKutu, Ui.Yazi("–", true), bitKutu],
        Ui.Buton("A4 yazdır", "hayalet", "yazdir", () => DisaAktar.Pdf(app, IbraBelgesi(app, v), $"Yönetici hesap raporu - {v.Site.Metin("ad")} - {Tr.Bugun()}")));

        // Uses the same 0.01 tolerance as MutabakatMetni, so the alert color and the message
        // always agree.
        var dengeliMi = Math.Abs(v.Hesaplanan - v.TSon) <= 0.01m;

        // These four summary lines repeat in the printout. The sign at the start of each title
        // chooses the icon and color in the grid below.
        List<(string Baslik, decimal Tutar)> satirlar = [
            ("Devreden", v.TDevir),
            ("+ Gelirler", v.Tahsilat + v.DigerGelir),
            ("− Giderler", v.TGider + v.DigerCikis),
            ("Hesaplanan dönem sonu", v.Hesaplanan),
        ];

        // Summary cards starting with '−' get the receipt icon in orange, those starting with '+'
        // get money in green, and the rest get card in blue.
        var icerik = Ui.Dikey(14,
            Ui.TanimListesi(
                ("Site ve dönem", v.Site.Metin("ad") + " — " + Tr.TarihBicim(bas) + " / " + Tr.TarihBicim(bit) + " yönetim dönemi"),
                ("Yönetici", v.Site.Metin("yonetici_adi")),
                ("Denetim", v.Site.Metin("denetim_kurulu")),
                ("İşletme projesi", ProjeMetni(app, proje))),
            Ui.Izgara([
                TutarTablosu("Devreden kasa ve banka", v.Devir, "Devreden toplam"),
                TutarTablosu("Dönem sonu kasa ve banka", v.SonBakiye, "Dönem sonu toplam"),
            ], 2, 16, 0),
            Ui.Izgara([
                TutarTablosu("Tahakkuklar (borçlandırma)", v.Tahakkuk, "Toplam tahakkuk"),
                TutarTablosu("Gelirler", v.Gelirler, "Toplam gelir"),
            ], 2, 16, 0),
            TutarTablosu("Ödenen giderler (kalem bazında)", GiderlerVeCikis(v), "Toplam gider"),
            Ui.Izgara(satirlar.Select(k => (UIElement)Ui.Istatistik(k.Baslik, Tr.ParaBicim(k.Tutar),
                k.Baslik.StartsWith('−') ? "fis" : (k.Baslik.StartsWith('+') ? "para" : "kart"),
                k.Baslik.StartsWith('−') ? "turuncu" : (k.Baslik.StartsWith('+') ? "yesil" : "mavi"))).ToList(), 4, 12, 240),
            Ui.Uyari(MutabakatMetni(v).Replace("**", ""), dengeliMi ? "basari" : "uyari"),
            Ui.TanimListesi(
                ($"Açık alacak (vadesi {Tr.TarihBicim(bit)} ve öncesi)", $"{Tr.ParaBicim(v.AcikAlacak)} · {v.BorcluBolum} bölüm"),
                ("Ödenecek giderler", Tr.ParaBicim(v.Odenecek)),
                ("Dönem tahsilat oranı", "%" + Tr.SayiKisa(v.TahsilatOrani))),
            SdArayuz.Not("Yukarıdaki hesaplar kat malikleri kurulunun bilgisine ve ibrasına sunulur (KMK m.35, m.41). İmzalı çıktı için \"A4 yazdır\" düğmesini kullanın."),
            Ui.Izgara([
                SdArayuz.IkiSatir("Yönetici", Sd.Ya(v.Site.Metin("yonetici_adi"), "—")),
                SdArayuz.IkiSatir("Denetim kurulu", Sd.Ya(v.Site.Metin("denetim_kurulu"), "—")),
            ], 2, 16, 0));

        return Ui.Dikey(16, filtre, Ui.Kart(icerik, $"Yönetici hesap raporu — {v.Site.Metin("ad")}"));
    }

    /// <summary>Yazdırılan A4 ibra çıktısı — ekrandaki İbra sonuçlarıyla aynı verilerden doldurulur.</summary>
    private static BelgeYazici IbraBelgesi(Uygulama app, IbraVerisi v)
    {
        // The document is stamped with today's date. Its sections follow the same order and use
        // the same helpers' data as the screen view.
        var y = BelgeServisi.Yazici(app, "Yönetici hesap raporu", v.Site.Metin("ad"), null, Saat.Bugun);

        y.Kutu($"{v.Site.Metin("ad")} — {Tr.TarihBicim(v.Bas)} / {Tr.TarihBicim(v.Bit)} yönetim dönemi",
            $"Yönetici: {v.Site.Metin("yonetici_adi")} · Denetim: {v.Site.Metin("denetim_kurulu")} · İşletme projesi: {ProjeMetni(app, v.Proje)}");

        // Opening and closing account balances are printed side by side, as in the two-column grid
        // on screen.
        y.IkiSutun(sol => TutarBolumu(sol, "Devreden kasa ve banka", v.Devir, "Devreden toplam"),
            sag => TutarBolumu(sag, "Dönem sonu kasa ve banka", v.SonBakiye, "Dönem sonu toplam"));
        y.IkiSutun(sol => TutarBolumu(sol, "Tahakkuklar (borçlandırma)", v.Tahakkuk, "Toplam tahakkuk"),
            sag => TutarBolumu(sag, "Gelirler", v.Gelirler, "Toplam gelir"));
        TutarBolumu(y, "Ödenen giderler (kalem bazında)", GiderlerVeCikis(v), "Toplam gider");

        y.Toplamlar([("Devreden", v.TDevir), ("+ Gelirler", v.Tahsilat + v.DigerGelir),
                     ("− Giderler", v.TGider + v.DigerCikis), ("Hesaplanan dönem sonu", v.Hesaplanan)]);
        // The ** markers in the reconciliation text are kept here, unlike on screen.
        y.Not(MutabakatMetni(v));
        y.TanimTablosu([($"Açık alacak (vadesi {Tr.TarihBicim(v.Bit)} ve öncesi)", $"{Tr.ParaBicim(v.AcikAlacak)} · {v.BorcluBolum} bölüm"),
                        ("Ödenecek giderler", Tr.ParaBicim(v.Odenecek)),
                        ("Dönem tahsilat oranı", "%" + Tr.SayiKisa(v.TahsilatOrani))], 1);
        y.Not("Yukarıdaki hesaplar kat malikleri kurulunun bilgisine ve ibrasına sunulur (KMK m.35, m.41).");
        // Signature lines use the manager and audit names from the site record, which may be
        // empty.
        y.Imzalar(new Imza("Yönetici", v.Site.Metin("yonetici_adi")), new Imza("Denetim kurulu", v.Site.Metin("denetim_kurulu")));
        return y;
    }

    // ============================================================ Talep / bakım performansı

    private sealed class TalepGrubu
    {
        /// <summary>
        /// Counters for one group: opened, closed, late, closed on time, satisfaction score sum and
        /// number of rated requests. Sure is the total resolution hours across closed requests.
        /// </summary>
        public int Acilan, Kapanan, Geciken, Zamaninda, Puan, Puanli;
        public double Sure;
    }

    public static object Talep(Uygulama app, SayfaBaglami b)
    {
        var d = Durum("talep-bakim-performansi", b);
        var siteId = AlTam(d, "site");
        var bugun = Tr.Bugun();
        // The default window is the last 90 days up to today.
        var bas = Alan.TarihCoz(Al(d, "bas") ?? "") ?? Tr.TarihEkle(bugun, -90, "day");
        var bit = Alan.TarihCoz(Al(d, "bit") ?? "") ?? bugun;

        // acilis holds date-time text, so the bounds are stretched to cover the whole first and
        // last day.
        var w = new List<object> { bas + " 00:00:00", bit + " 23:59:59" };
        var sql = "SELECT * FROM `talep` WHERE `acilis` BETWEEN ? AND ?";
        if (siteId > 0) { sql += " AND `site_id` = ?"; w.Add(siteId); }
        // Maps satisfaction values to scores from 5 down to 1. Any other value, including empty,
        // is left out of the average.
        var puan = new Dictionary<string, int>(StringComparer.Ordinal) { ["cok_iyi"] = 5, ["iyi"] = 4, ["orta"] = 3, ["kotu"] = 2, ["cok_kotu"] = 1 };
        var simdi = Tr.Simdi();

        var kategori = new OrderedDictionary<string, TalepGrubu>(StringComparer.Ordinal);
        var personel = new OrderedDictionary<string, TalepGrubu>(StringComparer.Ordinal);
        // Each request is counted twice, once in its category group and once in its assignee
        // group, with "Atanmamış" used when no one is assigned.
        foreach (var r in app.Db.Satirlar(sql, w.ToArray()))
            foreach (var (sozluk, ad) in new[] { (kategori, app.Goster("talep", "kategori", r["kategori"])),
                (personel, r.Bos("atanan") ? "Atanmamış" : app.KullaniciAdi(r.Tam("atanan"))) })
            {
                // Gets the group for this name or creates it on first sight.
                var g = sozluk.TryGetValue(ad, out var x) ? x : sozluk[ad] = new();
                g.Acilan++;
                // A request counts as closed only when its status is tamamlandi and it has a close
                // time.
                var kapali = r.Metin("durum") == "tamamlandi" && !r.Bos("kapanis");
                if (kapali)
                {
                    g.Kapanan++;
                    var acilis = Cevir.Tarih(r["acilis"]); var kapanis = Cevir.Tarih(r["kapanis"]);
                    // Adds the hours between opening and closing, with negative spans counted as
                    // 0. A request opened 26 hours before it closed adds 26.
                    if (acilis.HasValue && kapanis.HasValue) g.Sure += Math.Max(0, (kapanis.Value - acilis.Value).TotalSeconds / 3600);
                    // On time means there is no target, or the close time text is at or before the
                    // target text.
                    if (r.Bos("hedef_bitis") || string.CompareOrdinal(r.Metin("kapanis"), r.Metin("hedef_bitis")) <= 0) g.Zamaninda++;
                }
                // Late means closed after the target, or still open, not cancelled and past its
                // target now. A request with no target is never late.
                if (!r.Bos("hedef_bitis") && (kapali ? string.CompareOrdinal(r.Metin("kapanis"), r.Metin("hedef_bitis")) > 0
                    : r.Metin("durum") != "iptal" && string.CompareOrdinal(r.Metin("hedef_bitis"), simdi) < 0)) g.Geciken++;
                if (puan.TryGetValue(r.Metin("memnuniyet"), out var p)) { g.Puan += p; g.Puanli++; }
            }

        // Lists active maintenance due within the next 30 days, overdue items included, earliest
        // first.
        var bakimSql = "SELECT * FROM `periyodik_bakim` WHERE `aktif` = 1 AND `sonraki_tarih` <= ?";
        var bakimFiltre = new List<object> { Tr.TarihEkle(bugun, 30, "day") };
        if (siteId > 0) { bakimSql += " AND `site_id` = ?"; bakimFiltre.Add(siteId); }
        var bakimListesi = app.Db.Satirlar(bakimSql + " ORDER BY `sonraki_tarih`", bakimFiltre.ToArray());
        var bakim = bakimListesi.Select(bk =>
        {
            // fark is the number of days from today to the next date. Negative is red, 7 or fewer
            // is yellow, and anything further is gray.
            var fark = Tr.GunFarki(bugun, bk.Metin("sonraki_tarih"));
            return new object?[] { bk.Metin("ekipman_adi"), app.GorunumAdi("site", bk.Tam("site_id")),
                SdArayuz.SecimRozeti(app, "periyodik_bakim", "ekipman_turu", bk["ekipman_turu"]), Tr.TarihBicim(bk["sonraki_tarih"]),
                Ui.Rozet(fark < 0 ? Math.Abs(fark) + " gün gecikti" : fark + " gün kaldı", fark < 0 ? "kirmizi" : (fark <= 7 ? "sari" : "gri"), true),
                SdArayuz.SecimRozeti(app, "periyodik_bakim", "asansor_etiketi", bk["asansor_etiketi"]) };
        }).ToList();

        // Average resolution is Sure / Kapanan in hours. SLA is on-time closed as a share of all
        // closed. Satisfaction is Puan / Puanli out of 5. Each shows a dash when its divisor is 0.
        UIElement Tablo(OrderedDictionary<string, TalepGrubu> liste) =>
            Ui.Tablo([new TabloSutunu("", oran: "2*"), "Açılan:sag", "Kapanan:sag", "Geciken:sag", "Ort. çözüm:sag", "SLA uyumu:sag", "Memnuniyet:sag"],
                liste.Select(kv => new object?[] { kv.Key, kv.Value.Acilan.ToString(Inv), kv.Value.Kapanan.ToString(Inv),
                    kv.Value.Geciken > 0 ? Ui.Rozet(kv.Value.Geciken.ToString(Inv), "kirmizi", true) : "0",
                    kv.Value.Kapanan > 0 ? Tr.SayiKisa((decimal)(kv.Value.Sure / kv.Value.Kapanan)) + " sa" : "—",
                    kv.Value.Kapanan > 0 ? SdArayuz.OranRozeti((decimal)kv.Value.Zamaninda * 100 / kv.Value.Kapanan) : "—",
                    kv.Value.Puanli > 0 ? Tr.SayiKisa((decimal)kv.Value.Puan / kv.Value.Puanli) + " / 5" : "—" }).ToList(), bos: "Bu aralıkta talep yok.");

        var siteSec = SiteSecimi(app, siteId);
        var basKutu = TarihKutusu(bas);
        var bitKutu = TarihKutusu(bit);
        var filtre = FormKarti(() => Uygula("talep-bakim-performansi", b, new Dictionary<string, string>(StringComparer.Ordinal)
        { ["site"] = siteSec.SeciliDeger, ["bas"] = TarihMetni(basKutu), ["bit"] = TarihMetni(bitKutu) }),
        [siteSec, SdArayuz.Etiket("Açılış"), basKutu, Ui.Yazi("–", true), bitKutu]);
        // The maintenance row click indexes bakimListesi, which works because the bakim rows were
        // built from it in the same order.
        return Ui.Dikey(16, filtre, Ui.Kart(Tablo(kategori), "Kategoriye göre"),
            Ui.Kart(Tablo(personel), "Personele göre"),
            Ui.Kart(Ui.Tablo([new TabloSutunu("Ekipman", oran: "2*"), new TabloSutunu("Site", oran: "1.3*"), new TabloSutunu("Tür"),
                    new TabloSutunu("Sonraki"), new TabloSutunu("Durum"), new TabloSutunu("Etiket")], bakim,
                tiklama: i => Gezgin.Ac("periyodik_bakim", bakimListesi[i].Id), bos: "30 gün içinde bakım yok."),
                "Yaklaşan ve geciken bakımlar (30 gün)"));
    }

    // ============================================================ Site özeti (Siteler zemini)

    public static object Siteler(Uygulama app, SayfaBaglami b)
    {
        var db = app.Db;
        // The current month's bounds limit the accrual and payment figures for each site.
        var ayBasi = Tr.AyBasi();
        var aySonu = Tr.AySonu();
        var ayAdi = Tr.AyAdi(Saat.Simdi.Month) + " " + Saat.Simdi.Year.ToString(Inv);

        var satirlar = new List<object[]>();
        long toplamBolum = 0;
        decimal toplamTah = 0, toplamOd = 0, toplamAcik = 0, toplamKB = 0;
        // Every site is listed, including inactive ones, which get a "Pasif" badge next to their
        // name.
        var siteler = db.Satirlar("SELECT * FROM `site` ORDER BY `ad`");
        foreach (var s in siteler)
        {
            var sid = s.Id;
            var bolumSayisi = db.DegerTam("SELECT COUNT(*) FROM `bagimsiz_bolum` WHERE `site_id` = ? AND `aktif` = 1", sid);
            // This month's accrued and paid totals come from debts due within the month. An empty
            // record is used when no row comes back.
            var ay = db.Satir("SELECT COALESCE(SUM(`tutar`),0) AS t, COALESCE(SUM(`odenen`),0) AS o FROM `borc` WHERE `site_id` = ? AND `vade_tarihi` BETWEEN ? AND ?", sid, ayBasi, aySonu) ?? new();
            // Open receivables are counted across all dates, not only this month.
            var acik = db.DegerOndalik("SELECT COALESCE(SUM(`kalan`),0) FROM `borc` WHERE `site_id` = ?", sid);
            // Counts the entries BorcluListesi returns with 91 as its second argument, shown under
            // the "90+ gün borçlu" column.
            var borclu = Sd.BorcluListesi(app, sid, 91, "", null).Count;
            // The cash and bank figure is the sum of current balances of active accounts only.
            var kasa = db.KolonTam("SELECT `id` FROM `kasa_banka` WHERE `site_id` = ? AND `aktif` = 1", sid).Sum(h => Sd.HesapBakiye(app, h));
            var acikTalep = db.DegerTam("SELECT COUNT(*) FROM `talep` WHERE `site_id` = ? AND `durum` IN ('yeni','atandi','islemde','beklemede')", sid);
            // Maintenance counts as overdue when its next date is strictly before today.
            var gecBakim = db.DegerTam("SELECT COUNT(*) FROM `periyodik_bakim` WHERE `site_id` = ? AND `aktif` = 1 AND `sonraki_tarih` < ?", sid, Tr.Bugun());
            var proje = Sd.GecerliProje(app, sid);

            toplamBolum += bolumSayisi; toplamTah += ay.Ondalik("t"); toplamOd += ay.Ondalik("o"); toplamAcik += acik; toplamKB += kasa;
            var tahOran = ay.Ondalik("t") > 0 ? ay.Ondalik("o") / ay.Ondalik("t") * 100 : 0;
            satirlar.Add([
                s.Bool("aktif") ? s.Metin("ad") : Ui.Yatay(6, Ui.Yazi(s.Metin("ad")), Ui.Rozet("Pasif", "gri", true)),
                bolumSayisi.ToString(Inv), Tr.ParaBicim(ay.Ondalik("t")), SdArayuz.OranRozeti(tahOran),
                Tr.ParaBicim(acik), borclu > 0 ? Ui.Rozet(borclu.ToString(Inv), "kirmizi", true) : "0",
                SdArayuz.Kalin(Tr.ParaBicim(kasa)),
                acikTalep > 0 ? Ui.Rozet(acikTalep.ToString(Inv), "turuncu", true) : "0",
                gecBakim > 0 ? Ui.Rozet(gecBakim.ToString(Inv), "kirmizi", true) : "0",
                proje != null ? SdArayuz.SecimRozeti(app, "isletme_projesi", "durum", proje["durum"]) : Ui.Yazi("yok", true, 13, false, true),
            ]);
        }

        var toplamOran = toplamTah > 0 ? toplamOd / toplamTah * 100 : 0;
        // The debtor, request, maintenance and project columns have no total and are left blank.
        object?[] toplam = ["Toplam", SdArayuz.Kalin(toplamBolum.ToString(Inv)), SdArayuz.Kalin(Tr.ParaBicim(toplamTah)),
            SdArayuz.OranRozeti(toplamOran), SdArayuz.Kalin(Tr.ParaBicim(toplamAcik)), null, SdArayuz.Kalin(Tr.ParaBicim(toplamKB)), null, null, null];

        // A row click opens siteler[i], which works because rows were added in the same order as
        // the query result.
        return Ui.Kart(
            Ui.Tablo([new TabloSutunu("Site", oran: "1.8*"), "Bölüm:sag", "Bu ay tahakkuk:sag", "Tahsilat oranı:sag", "Açık alacak:sag", "90+ gün borçlu:sag",
                "Kasa + banka:sag", "Açık arıza:sag", "Geciken bakım:sag", new TabloSutunu("İşletme projesi")], satirlar,
                toplamSatiri: satirlar.Count > 0 ? toplam : null,
                tiklama: i => Gezgin.Ac("site", siteler[i].Id),
                bos: "Site yok."),
            "Tüm siteler — " + ayAdi);
    }

    /// <summary>Metin içindeki sayıları sayısal değerine göre karşılaştıran sıralama.</summary>
    public sealed class DogalSiralama : IComparer<string>
    {
        /// <summary>
        /// One shared instance, since the comparer keeps no state.
        /// </summary>
        public static readonly DogalSiralama Ornek = new();

        /// <summary>
        /// Null strings are compared as empty strings.
        /// </summary>
        public int Compare(string? x, string? y)
        {
            x ??= "";
            y ??= "";
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                // When both positions start a run of digits, the whole runs are compared as
                // numbers instead of character by character.
                if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
                {
                    int basX = i, basY = j;
                    while (i < x.Length && char.IsAsciiDigit(x[i])) i++;
                    while (j < y.Length && char.IsAsciiDigit(y[j])) j++;
                    var sayiX = x[basX..i];
                    var sayiY = y[basY..j];
                    // Without leading zeros, the shorter run is the smaller number, so "9" comes
                    // before "10" and "B2" before "B10". If either run starts with '0', ordinal
                    // comparison decides, so "007" comes before "7".
                    if (sayiX[0] != '0' && sayiY[0] != '0' && sayiX.Length != sayiY.Length)
                        return sayiX.Length.CompareTo(sayiY.Length);
                    // Runs of equal length, or runs with leading zeros, are compared ordinally.
                    // Equal runs continue the scan after the digits.
                    var sonuc = string.CompareOrdinal(sayiX, sayiY);
                    if (sonuc != 0) return sonuc;
                }
                else
                {
                    // Other characters are compared by character code, so case matters and "a"
                    // sorts after "B".
                    if (x[i] != y[j]) return x[i].CompareTo(y[j]);
                    i++;
                    j++;
                }
            }
            // When one string runs out first, the one with more characters left sorts later, so
            // "A1" comes before "A1b".
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}
