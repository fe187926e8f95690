/*
 * Builds the bodies of printable site-management documents: payment receipt, account statement,
 * overdue-payment warning, enforcement breakdown, operating budget, meeting call, attendance list,
 * minutes, heating allocation, work order and announcement. Each public method reads its rows
 * through app.Db or the Sd helpers, turns them into lists of display strings formatted by Tr, and
 * writes boxes, paragraphs, tables, totals, notes and signatures onto the writer in page order.
 * The class keeps no state between calls; the only field is a fixed culture. PortalEkstresi and
 * PortalMakbuzu create the writer themselves and then call the same generators the module uses.
 */
using System.Globalization;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SiteDefter;

/// <summary>Baskı belgelerinin gövdeleri — modül ve portal aynı üreticileri kullanır.</summary>
public static class SdBelgeler
{
    /// <summary>
    /// Used for every integer ToString here, so counts, denominators and row numbers are formatted
    /// the same way whatever the thread's current culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// When no site row matches, the result is an empty Kayit rather than null, so the later field
    /// reads run against an empty record without a null check.
    /// </summary>
    private static Kayit SiteSatiri(Uygulama app, long siteId)
        => app.Db.Satir("SELECT * FROM `site` WHERE `id` = ?", siteId) ?? new Kayit();

    /// <summary>
    /// CRLF and then any lone CR are turned into LF before splitting, so "a\r\nb\rc" yields a, b,
    /// c. Null input becomes a single empty string. Empty lines are kept, because Duyuru turns them
    /// into vertical space and the callers that need no blanks filter them out.
    /// </summary>
    private static IEnumerable<string> Satirlar(string? metin) =>
        (metin ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

    /// <summary>Tahsilat makbuzu.</summary>
    public static void Makbuz(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // The section comes from the receipt's bagimsiz_bolum_id, and the site id is read from
        // that section. A missing section therefore leaves both records empty.
        var bolum = app.Db.Satir("SELECT * FROM `bagimsiz_bolum` WHERE `id` = ?", kayit.Tam("bagimsiz_bolum_id")) ?? new Kayit();
        var site = SiteSatiri(app, bolum.Tam("site_id"));
        var odeyen = Sd.KisiAdi(app, kayit["kisi_id"]);
        var tutar = kayit.Ondalik("tutar");

        // Allocation lines are joined to their debts and sorted by due date. Each becomes five
        // cells: period, description, due date, principal closed and compensation closed. The sag
        // indices 3 and 4 passed to TabloYaz are the zero-based positions of the two amount
        // columns.
        var kalemler = app.Db.Satirlar(
            "SELECT tk.*, b.`aciklama`, b.`donem`, b.`vade_tarihi` " +
            "FROM `tahsilat_kalem` tk JOIN `borc` b ON b.`id` = tk.`borc_id` " +
            "WHERE tk.`tahsilat_id` = ? ORDER BY b.`vade_tarihi`", kayit.Id)
            .Select(s => (IReadOnlyList<string>)[
                Sd.DonemAdi(s.Metin("donem")), s.Metin("aciklama"), Tr.TarihBicim(s["vade_tarihi"]),
                Tr.ParaBicim(s["kapatilan_anapara"]), Tr.ParaBicim(s["kapatilan_tazminat"])])
            .ToList();
        // This summary supplies only the remaining principal and compensation that the closing
        // note prints.
        var kalan = Sd.BolumOzet(app, kayit.Tam("bagimsiz_bolum_id"));
        // The OnceTazminat flag only picks the wording of the allocation order shown in the note.
        // No amounts are split here.
        var mahsupSirasi = Sd.SiteKural(app, bolum.Tam("site_id")).OnceTazminat
            ? "önce gecikme tazminatına, sonra anaparaya (TBK m.100)" : "önce anaparaya";

        // An empty hesap_id prints a dash instead of looking up the account's display name.
        b.Kutular(
            new KutuIcerigi("Ödeyen", [$"**{odeyen}**", bolum.Metin("ad"), $"Ödeme kodu: {bolum.Metin("odeme_kodu")}"]),
            new KutuIcerigi("Tahsilat", ["Makbuz no: **" + kayit.Metin("makbuz_no") + "**",
                                         "Tarih: " + Tr.TarihBicim(kayit["tarih"]),
                                         "Ödeme yolu: " + app.Goster("tahsilat", "odeme_yolu", kayit["odeme_yolu"]),
                                         "Hesap: " + (kayit.Bos("hesap_id") ? "—" : app.GorunumAdi("kasa_banka", kayit.Tam("hesap_id")))]));
        // The amount appears twice, in figures and in words via Tr.Yaziyla. The receipt's
        // description is appended only when Sd.Dolu accepts it.
        b.Paragraf($"{site.Metin("ad")} yönetimi adına **{Tr.ParaBicim(tutar)}** (yalnız {Tr.Yaziyla(tutar)}) tahsil edilmiştir." +
                   (Sd.Dolu(kayit.Metin("aciklama")) ? $" Açıklama: {kayit.Metin("aciklama")}" : ""));
        // With no allocation lines, the table is replaced by a note saying the payment was kept as
        // an advance.
        if (kalemler.Count > 0)
            BelgeServisi.TabloYaz(b, ["Dönem", "Kapatılan borç", "Vade", "Anapara", "Gecikme tazminatı"], kalemler, sag: [3, 4]);
        else b.Not("Bu ödeme açık borca mahsup edilmedi; avans olarak saklandı.");

        // The totals always start with principal and compensation closed. An advance line is added
        // only when avansa_aktarilan is positive, and the collected amount always comes last.
        var toplam = new List<(string, string)>
        {
            ("Kapatılan anapara", Tr.ParaBicim(kayit["kapatilan_anapara"])),
            ("Kapatılan tazminat", Tr.ParaBicim(kayit["kapatilan_tazminat"]))
        };
        if (kayit.Ondalik("avansa_aktarilan") > 0) toplam.Add(("Avansa aktarılan", Tr.ParaBicim(kayit["avansa_aktarilan"])));
        toplam.Add(("Tahsil edilen", Tr.ParaBicim(tutar)));
        b.Toplamlar(toplam);
        // The compensation clause appears only when the remaining compensation is above zero.
        b.Not($"Bölümün güncel kalan borcu: {Tr.ParaBicim(kalan.Anapara)}" +
              (kalan.Tazminat > 0 ? $" + işlemiş gecikme tazminatı {Tr.ParaBicim(kalan.Tazminat)}" : "") +
              $". Kısmi ödemeler en eski vadeli borçtan başlayarak {mahsupSirasi} mahsup edilir.");

        // Sd.Ya chooses between the creator's user name and the site's yonetici_adi for the
        // collector's signature.
        var olusturan = app.KullaniciAdi(kayit.TamVeyaNull("olusturan_id"));
        b.Imzalar([new Imza("Ödeyen", odeyen), new Imza("Tahsil eden", Sd.Ya(olusturan, site.Metin("yonetici_adi")))]);
    }

    /// <summary>Cari hesap özeti / kat maliki ekstresi.</summary>
    public static void EkstreYaz(BelgeIcerigi b, Sd.EkstreVerisi ekstre)
    {
        // Debit and credit cells are left blank when the value is zero, and the running balance is
        // always printed in bold. The parameter type is BelgeIcerigi, so the portal path can pass
        // its writer here as well.
        var tablo = ekstre.Satirlar.Select(s => (IReadOnlyList<string>)[
            Tr.TarihBicim(s.Tarih), s.Belge, s.Aciklama,
            s.Borc != 0 ? Tr.ParaBicim(s.Borc) : "", s.Alacak != 0 ? Tr.ParaBicim(s.Alacak) : "",
            "**" + Tr.ParaBicim(s.Bakiye) + "**"]).ToList();
        // The sag indices 3, 4 and 5 mark the debit, credit and balance columns.
        if (tablo.Count > 0) BelgeServisi.TabloYaz(b, ["Tarih", "Dönem / belge", "Açıklama", "Borç", "Alacak", "Bakiye"], tablo, sag: [3, 4, 5]);
        else b.Not("Hareket yok.");
        // The summary totals are written even when there are no movements, so an empty statement
        // still ends with a payable amount.
        OzetToplamYaz(b, ekstre.Ozet);
    }

    /// <summary>Borç özeti ve ödenecek toplam.</summary>
    public static void OzetToplamYaz(BelgeIcerigi b, Sd.BolumOzeti o)
    {
        // The three balance lines are always printed. The advance line appears only when Avans is
        // positive and carries a leading minus sign.
        var toplam = new List<(string, string)>
        {
            ("Kalan anapara", Tr.ParaBicim(o.Anapara)),
            ("Vadesi geçen", Tr.ParaBicim(o.VadesiGecen)),
            ("İşlemiş gecikme tazminatı", Tr.ParaBicim(o.Tazminat))
        };
        if (o.Avans > 0) toplam.Add(("Avans (fazla ödeme)", "−" + Tr.ParaBicim(o.Avans)));
        // Math.Max clamps the payable total at zero. For example, a Net of -150 caused by a large
        // advance prints as 0, not as a negative amount.
        toplam.Add(("Ödenecek toplam", Tr.ParaBicim(Math.Max(0, o.Net))));
        b.Toplamlar(toplam);
    }

    /// <summary>Kat maliki ekstresi.</summary>
    public static void HesapEkstresi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // Here kayit is a section row: its Id selects the statement, and its site_id, malik_id,
        // oturan_id and odeme_kodu fill the boxes.
        var site = SiteSatiri(app, kayit.Tam("site_id"));
        var ekstre = Sd.Ekstre(app, kayit.Id);
        var o = ekstre.Ozet;
        var malik = Sd.KisiAdi(app, kayit["malik_id"]);
        var oturan = Sd.KisiAdi(app, kayit["oturan_id"]);
        // Trimming spaces and the middle dot drops the separator when one side is empty. A blank
        // bank name with holder "X" gives "X", and both parts blank give an empty line.
        var banka = (site.Metin("banka_adi") + " · " + site.Metin("hesap_sahibi")).Trim(' ', '·');

        b.Kutular(
            new KutuIcerigi("Bağımsız bölüm", ["**" + kayit.Metin("ad") + "**",
                                               "Kat maliki: " + malik,
                                               "Kullanıcı: " + Sd.Ya(oturan, ""),
                                               "Arsa payı: " + Tr.SayiKisa(kayit.Ondalik("arsa_payi"), 4) +
                                               " / " + kayit.Tam("arsa_payi_payda").ToString(Inv)]),
            new KutuIcerigi("Ödeme bilgisi", ["Ödeme kodu: **" + kayit.Metin("odeme_kodu") + "**",
                                              "IBAN: " + Sd.IbanGrupla(site.Metin("tahsilat_iban")), banka]));
        // The paragraph is chosen on VadesiGecen. When it is positive, it names the overdue
        // periods from o.Donemler, joined with commas. It addresses the occupant through Sd.Ya,
        // with the owner as the alternative.
        b.Paragraf(o.VadesiGecen > 0
            ? $"Sayın {Sd.Ya(oturan, malik)}, {Tr.TarihBicim(Tr.Bugun())} tarihi itibarıyla bölümünüze ait " +
              string.Join(", ", o.Donemler) + " dönemlerine ilişkin **" + Tr.ParaBicim(o.VadesiGecen) +
              "** vadesi geçmiş borç bulunmaktadır. Ödemenizi açıklamaya ödeme kodunuzu yazarak yapmanızı rica ederiz."
            : "Bölümünüzün vadesi geçmiş borcu bulunmamaktadır. Teşekkür ederiz.");
        EkstreYaz(b, ekstre);
        // The monthly compensation rate comes from the site rule and is shown through Tr.SayiKisa
        // with 4 as its second argument.
        b.Not($"KMK m.20 gereği ödenmeyen borçlar için aylık %{Tr.SayiKisa(Sd.SiteKural(app, kayit.Tam("site_id")).Oran, 4)} gecikme tazminatı işler. Ekstrede bir hata görürseniz yönetime bildiriniz.");
        b.Imzalar([new Imza("Yönetici", site.Metin("yonetici_adi")), new Imza("Tebellüğ eden")]);
    }

    /// <summary>Ödenmeyen borçlar için ihtarname.</summary>
    public static void Ihtarname(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // kayit is the section being warned, and o is its balance summary, used for the totals
        // further down.
        var site = SiteSatiri(app, kayit.Tam("site_id"));
        var o = Sd.BolumOzet(app, kayit.Id);
        var bugun = Tr.Bugun();

        // The recipients are the distinct persons with open debt on this section whose due date
        // falls strictly before today. The kalan > 0.004 test treats remainders below half a kuruş
        // as paid. When no such person exists, the section's owner is used instead, if one is set.
        var kisiler = app.Db.KolonTam("SELECT DISTINCT `kisi_id` FROM `borc` WHERE `bagimsiz_bolum_id` = ? AND `kalan` > 0.004 AND `vade_tarihi` < ? AND `kisi_id` IS NOT NULL",
            kayit.Id, bugun);
        if (kisiler.Count == 0 && !kayit.Bos("malik_id")) kisiler = [kayit.Tam("malik_id")];
        var muhatap = new List<string>();
        foreach (var kisiId in kisiler)
        {
            // Ids with no matching person row are skipped, and nothing is added for them.
            var kisi = app.Db.Satir("SELECT * FROM `kisi` WHERE `id` = ?", kisiId);
            if (kisi == null) continue;
            // A person's notice address is used when it has any non-blank text. Otherwise the site
            // address and section name are combined.
            var adres = kisi.Metin("tebligat_adresi").Trim().Length > 0
                ? kisi.Metin("tebligat_adresi") : (site.Metin("adres") + " — " + kayit.Metin("ad")).Trim();
            muhatap.Add($"**{kisi.Metin("ad_soyad")}**" + (Sd.Dolu(kisi.Metin("tckn")) ? $" (TCKN {kisi.Metin("tckn")})" : ""));
            // A multi-line address is split so that each line appears as its own entry in the box.
            muhatap.AddRange(Satirlar(adres));
        }
        // The section name is added once, after all recipients.
        muhatap.Add("Bağımsız bölüm: " + kayit.Metin("ad"));
        b.Kutu("Muhatap", muhatap);
        var kural = Sd.SiteKural(app, kayit.Tam("site_id"));
        b.Paragraf("**Konu:** Ödenmeyen ortak gider ve avans paylarının ödenmesi ihtarıdır.", Hiza.Sol);
        b.Paragraf($"{site.Metin("ad")} kat malikleri kurulu kararı ve yürürlükteki işletme projesi uyarınca bölümünüze tahakkuk ettirilen ve aşağıda dökümü yapılan ortak gider ve avans paylarınız vadesinde ödenmemiştir. " +
                   $"634 sayılı Kat Mülkiyeti Kanunu 20. maddesi gereğince borcunu ödemeyen kat maliki ve kullanıcı, ödemede geciktiği günler için aylık %{Tr.SayiKisa(kural.Oran, 4)} gecikme tazminatı ödemekle yükümlüdür.",
            Hiza.Iki);

        // The overdue filter matches the recipient query but covers every person. Each row's
        // compensation is computed by Sd.BorcTazminat with the same site rule that the paragraph
        // above prints.
        var liste = app.Db.Satirlar(
            "SELECT * FROM `borc` WHERE `bagimsiz_bolum_id` = ? AND `kalan` > 0.004 AND `vade_tarihi` < ? ORDER BY `vade_tarihi`",
            kayit.Id, bugun)
            .Select(bb => (IReadOnlyList<string>)[
                Sd.DonemAdi(bb.Metin("donem")), bb.Metin("aciklama"), Tr.TarihBicim(bb["vade_tarihi"]),
                Tr.ParaBicim(bb["kalan"]), Tr.ParaBicim(Sd.BorcTazminat(bb, kural))]).ToList();
        if (liste.Count > 0) BelgeServisi.TabloYaz(b, ["Dönem", "Açıklama", "Vade", "Kalan anapara", "İşlemiş tazminat"], liste, sag: [3, 4]);
        else b.Not("Vadesi geçmiş borç yok.");
        // These totals come from the summary o, not from the table rows, and are passed as
        // decimals rather than preformatted strings.
        b.Toplamlar([("Vadesi geçen anapara", o.VadesiGecen),
                     ($"Gecikme tazminatı ({Tr.TarihBicim(bugun)})", o.Tazminat),
                     ("Toplam", o.VadesiGecen + o.Tazminat)]);

        b.Paragraf($"İşbu ihtarnamenin tebliğinden itibaren **7 gün** içinde toplam borcun aşağıdaki hesaba, açıklamaya **{kayit.Metin("odeme_kodu")}** ödeme kodu yazılarak yatırılması; aksi hâlde ödenmeyen tutar için tazminatıyla birlikte yasal yollara (İİK m.68 kapsamında icra takibi) başvurulacağı ihtar olunur.",
            Hiza.Iki);
        // The IBAN is grouped by Sd.IbanGrupla and followed by the account holder.
        b.Not("IBAN: " + Sd.IbanGrupla(site.Metin("tahsilat_iban")) + " · " + site.Metin("hesap_sahibi"));
        b.Imzalar([new Imza("Yönetici", site.Metin("yonetici_adi")), new Imza("Tebliğ alan / tarih")]);
    }

    /// <summary>İcra takip dökümü — İİK m.68 kapsamında belge.</summary>
    public static void IcraDokumu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // kayit is again a section row; bolum is the same record under a second name.
        var site = SiteSatiri(app, kayit.Tam("site_id"));
        var bolum = kayit;
        var kural = Sd.SiteKural(app, bolum.Tam("site_id"));
        var bugun = Tr.Bugun();

        var satirlar = new List<IReadOnlyList<string>>();
        // The two sums collect remaining principal and compensation over the listed rows. The
        // counters count only rows backed by an operating project, split by whether that project
        // is finalized.
        decimal toplam = 0, tazminat = 0;
        var kesinlesmemis = 0; var kesinlesmis = 0;
        foreach (var bb in app.Db.Satirlar(
                     "SELECT * FROM `borc` WHERE `bagimsiz_bolum_id` = ? AND `kalan` > 0.004 AND `vade_tarihi` < ? ORDER BY `vade_tarihi`",
                     bolum.Id, bugun))
        {
            // A debt with a tahakkuk_id is traced through tahakkuk to its operating project, and a
            // zero project id counts as no project. Without a project, the basis label depends
            // only on tur: "aidat" gets the board-decision text, and every other type gets the
            // extra-expense text.
            Kayit? dayanak = null; string dayanakAdi;
            if (!bb.Bos("tahakkuk_id"))
            {
                var projeId = app.Db.DegerTam("SELECT `isletme_projesi_id` FROM `tahakkuk` WHERE `id` = ?", bb.Tam("tahakkuk_id"));
                dayanak = projeId != 0 ? app.Db.Satir("SELECT * FROM `isletme_projesi` WHERE `id` = ?", projeId) : null;
            }
            dayanakAdi = dayanak != null
                ? dayanak.Metin("proje_no") + (dayanak.Metin("durum") == "kesinlesti"
                    ? $" (kesinleşmiş {Tr.TarihBicim(dayanak["kesinlesme_tarihi"])})" : " (kesinleşmemiş)")
                : (bb.Metin("tur") == "aidat" ? "Kurul kararı" : "Ek gider / kurul kararı");
            // Only project-backed rows change the counters, so debts with no project affect
            // neither count.
            if (dayanak != null) { if (dayanak.Metin("durum") != "kesinlesti") kesinlesmemis++; else kesinlesmis++; }
            var taz = Sd.BorcTazminat(bb, kural);
            toplam += bb.Ondalik("kalan");
            tazminat += taz;
            // The "Gün" cell is Tr.GunFarki from the debt's due date to today, formatted as an
            // invariant integer.
            satirlar.Add([Sd.DonemAdi(bb.Metin("donem")), bb.Metin("aciklama"), dayanakAdi, Tr.TarihBicim(bb["vade_tarihi"]),
                          Tr.GunFarki(bb.Metin("vade_tarihi"), bugun).ToString(Inv), Tr.ParaBicim(bb["kalan"]), Tr.ParaBicim(taz)]);
        }
        var borclular = new List<string>();
        // The debtor query uses the same overdue filter without excluding nulls. A zero id is
        // skipped without a lookup, and so is a person row that is not found.
        foreach (var kisiId in app.Db.KolonTam("SELECT DISTINCT `kisi_id` FROM `borc` WHERE `bagimsiz_bolum_id` = ? AND `kalan` > 0.004 AND `vade_tarihi` < ?", bolum.Id, bugun))
        {
            var kisi = kisiId != 0 ? app.Db.Satir("SELECT * FROM `kisi` WHERE `id` = ?", kisiId) : null;
            if (kisi != null)
                borclular.Add($"{kisi.Metin("ad_soyad")}{(Sd.Dolu(kisi.Metin("tckn")) ? " · TCKN " + kisi.Metin("tckn") : "")} · {app.Goster("kisi", "tur", kisi["tur"])}");
        }
        // When no debtor is found, the box shows a single dash. The section name is then appended
        // in either case.
        List<string> borclu = borclular.Count > 0 ? borclular.ToList() : ["—"];
        borclu.Add("Bağımsız bölüm: " + bolum.Metin("ad"));
        b.Kutular(
            new KutuIcerigi("Alacaklı", ["**" + site.Metin("ad") + " Yönetimi**", site.Metin("adres"),
                                         "Vergi no: " + Sd.Ya(site.Metin("vkn"), "—"), "Yönetici: " + site.Metin("yonetici_adi")]),
            new KutuIcerigi("Borçlu", borclu.ToArray()));

        // The sag indices 4, 5 and 6 mark the day count and the two amount columns.
        if (satirlar.Count > 0)
            BelgeServisi.TabloYaz(b, ["Dönem", "Açıklama", "Dayanak", "Vade", "Gün", "Anapara", "Tazminat"], satirlar, sag: [4, 5, 6]);
        else b.Not("Takibe konu borç yok.");
        b.Toplamlar([("Asıl alacak", toplam), ($"İşlemiş gecikme tazminatı ({Tr.TarihBicim(bugun)})", tazminat),
                     ("Takip tutarı", toplam + tazminat)]);
        // The basis text depends on kural.Esas: "tam_ay" prints the per-started-month wording, and
        // any other value prints the daily gün/30 wording. The warning appears whenever any row
        // rests on an unfinalized project. The finalized-project sentence appears only when there
        // are none of those and at least one finalized row. With 2 unfinalized and 3 finalized
        // rows, only the warning is printed.
        b.Not($"Gecikme tazminatı KMK m.20/c gereği aylık %{Tr.SayiKisa(kural.Oran, 4)} oranında, " +
              (kural.Esas == "tam_ay" ? "başlayan her ay için" : "günlük basit usulle (gün / 30)") +
              " hesaplanmıştır; tazminata tazminat işletilmemiştir. Takip tarihinden sonrası için asıl alacağa aynı oranda tazminat istenebilir." +
              (kesinlesmemis > 0
                  ? $" **Uyarı: {kesinlesmemis.ToString(Inv)} kalem kesinleşmemiş işletme projesine dayanmaktadır; bu kalemler için takipte itiraz riski vardır.**"
                  : kesinlesmis > 0 ? " Dayanak işletme projesi tebliğden itibaren 7 gün içinde itiraz edilmediğinden kesinleşmiştir (KMK m.37) ve İİK m.68 kapsamında belge niteliğindedir." : ""));
        b.Not("Bu döküm icra takibine hazırlık amaçlı bilgi belgesidir; UYAP'a otomatik aktarım yapılmaz.");
        // The preparer's signature uses the logged-in user's full name from app.Kimlik.
        b.Imzalar([new Imza("Hazırlayan", app.Kimlik.KullaniciAdSoyad), new Imza("Yönetici", site.Metin("yonetici_adi"))]);
    }

    /// <summary>İşletme projesi belgesi — gider dökümü + pay tablosu + tebellüğ listesi.</summary>
    public static void IsletmeProjesi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // kayit is an operating-project row. Sd.Bolumler is called with true, and paylar maps each
        // listed section's Id to its user and owner shares.
        var site = SiteSatiri(app, kayit.Tam("site_id"));
        var bolumler = Sd.Bolumler(app, kayit.Tam("site_id"), true);
        var paylar = Sd.ProjePaylari(app, kayit, bolumler);

        // Each budget item's distribution and debtor type come from the Sd helpers, given the
        // item's optional overrides. Each code is then shown through its label dictionary, falling
        // back to the raw code when the label is missing.
        var kalemler = app.Kalemler("isletme_projesi", kayit.Id).Select(k =>
        {
            var gider = k.Metin("gider_kalemi");
            var dag = Sd.KalemDagitim(gider, k.MetinVeyaNull("dagitim"), site);
            var borclu = Sd.KalemBorclu(gider, k.MetinVeyaNull("borclu_tipi"));
            return (IReadOnlyList<string>)[
                (Sd.GiderKalemleri.TryGetValue(gider, out var gAdi) ? gAdi : gider) + (Sd.Dolu(k.Metin("aciklama")) ? " — " + k.Metin("aciklama") : ""),
                Sd.Dagitim.TryGetValue(dag, out var dAdi) ? dAdi : dag,
                Sd.BorcluTipi.TryGetValue(borclu, out var bAdi) ? bAdi : borclu,
                Tr.ParaBicim(k["yillik_tutar"]), Tr.ParaBicim(k["aylik_tutar"])];
        }).ToList();

        var paySatirlar = new List<IReadOnlyList<string>>();
        var tebellug = new List<IReadOnlyList<string>>();
        var sira = 1;
        foreach (var bl in bolumler)
        {
            // Every section returned by Sd.Bolumler must have an entry in paylar for this lookup
            // to succeed.
            var p = paylar[bl.Id];
            // The monthly cell is the user share plus the owner share, and the yearly cell is
            // twelve times that. For example, 300 + 200 gives 500 monthly and 6,000 yearly.
            paySatirlar.Add([
                bl.Metin("ad"), Sd.KisiAdi(app, bl["malik_id"]), Tr.SayiKisa(bl.Ondalik("arsa_payi"), 4) + "/" + bl.Tam("arsa_payi_payda").ToString(Inv),
                Tr.ParaBicim(p.Kullanici), Tr.ParaBicim(p.Malik), "**" + Tr.ParaBicim(p.Kullanici + p.Malik) + "**",
                Tr.ParaBicim((p.Kullanici + p.Malik) * 12)]);
            // The numbering starts at 1 in section order. The padded blank strings leave room for
            // a handwritten signature and date.
            tebellug.Add([(sira++).ToString(Inv), bl.Metin("ad"), Sd.KisiAdi(app, bl["malik_id"]), "               ", "            "]);
        }

        // The left column holds site, period and status. The right column, marked with sutun: 1,
        // holds budget figures and the approval/notice pair, with a dash for whichever half is
        // empty.
        b.IkiSutun(
            sol => sol.TanimTablosu([("Site", site.Metin("ad")),
                                     ("Dönem", Tr.TarihBicim(kayit["baslangic"]) + " – " + Tr.TarihBicim(kayit["bitis"])),
                                     ("Durum", app.Goster("isletme_projesi", "durum", kayit["durum"]))]),
            sag => sag.TanimTablosu([("Yıllık bütçe", Tr.ParaBicim(kayit["yillik_toplam"])),
                                     ("Aylık toplam avans", Tr.ParaBicim(kayit["aylik_avans"])),
                                     ("Onay / tebliğ", (kayit.Bos("genel_kurul_id") ? "—" : app.GorunumAdi("genel_kurul", kayit.Tam("genel_kurul_id"))) +
                                                       " / " + (kayit.Bos("teblig_tarihi") ? "—" : Tr.TarihBicim(kayit["teblig_tarihi"])))], sutun: 1));
        b.Bolum("Gider kalemleri (yıllık tahmin)");
        if (kalemler.Count > 0)
            BelgeServisi.TabloYaz(b, ["Kalem", "Dağıtım", "Borçlu", "Yıllık", "Aylık"], kalemler, sag: [3, 4]);
        else b.Not("Gider kalemi yok.");
        b.Bolum("Bağımsız bölüm bazında aylık avans payları");
        if (paySatirlar.Count > 0)
            BelgeServisi.TabloYaz(b, ["Bölüm", "Kat maliki", "Arsa payı", "Kullanıcı", "Malik", "Aylık", "Yıllık"], paySatirlar, sag: [2, 3, 4, 5, 6]);
        else b.Not("Bu sitede bağımsız bölüm yok.");
        b.Not("KMK m.20 gereği kapıcı, kaloriferci, bahçıvan ve bekçi giderleri eşit, diğer giderler arsa payı oranında paylaştırılmıştır (yönetim planındaki aksi hükümler saklıdır). Demirbaş ve onarım payları kat malikine aittir. Bu proje kat maliklerine tebliğinden itibaren 7 gün içinde itiraz edilmezse kesinleşir (KMK m.37).");
        b.Bolum("Tebliğ – tebellüğ listesi");
        // Unlike the other tables in this method, an empty acknowledgement list prints nothing at
        // all, not even a note.
        if (tebellug.Count > 0)
            BelgeServisi.TabloYaz(b, ["#", "Bölüm", "Kat maliki", "İmza", "Tarih"], tebellug, sag: [0]);
        b.Imzalar([new Imza("Yönetici", site.Metin("yonetici_adi")), new Imza("Denetim kurulu", site.Metin("denetim_kurulu"))]);
    }

    /// <summary>Gündem satırları: boş olanlar atılır, baştaki numaralar temizlenir.</summary>
    public static List<string> Gundem(string? metin) =>
        Satirlar(metin).Select(g => System.Text.RegularExpressions.Regex.Replace(g.Trim(), @"^[0-9]+[.)-][ \t]*", "").Trim())
                       .Where(g => g.Length > 0).ToList();

    /// <summary>Toplantı çağrısı ve imza karşılığı tebliğ listesi.</summary>
    public static void CagriMektubu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var site = SiteSatiri(app, kayit.Tam("site_id"));
        // Blank lines are removed before the leading number is stripped, and the stripped text is
        // not trimmed again.
        var gundem = Satirlar(kayit.Metin("gundem")).Select(g => g.Trim()).Where(g => g.Length > 0)
            .Select(g => System.Text.RegularExpressions.Regex.Replace(g, @"^[0-9]+[.)-][ \t]*", "")).ToList();
        // For a stored value in the yyyy-MM-dd HH:mm layout, characters 11 to 15 are the HH:mm
        // part. Any text shorter than 16 characters gives an empty time.
        string SaatKismi(string t) => t.Length >= 16 ? t[11..16] : "";
        // Only the exact value "olaganustu" gives the extraordinary wording; any other value,
        // including an empty one, gives the ordinary wording.
        var toplantiTuru = kayit.Metin("tur") == "olaganustu" ? "olağanüstü" : "olağan";

        b.Paragraf("Sayın Kat Maliki,");
        b.Paragraf($"{site.Metin("ad")} kat malikleri kurulu {toplantiTuru} toplantısı aşağıdaki gündemi görüşmek üzere **{Tr.TarihUzun(kayit["toplanti_tarihi"], true)} saat {SaatKismi(kayit.Metin("toplanti_tarihi"))}**'de **{kayit.Metin("yer")}** adresinde yapılacaktır.",
            Hiza.Iki);
        // The second-meeting paragraph is written only when a second date is stored.
        if (!kayit.Bos("ikinci_toplanti_tarihi"))
            b.Paragraf($"Bu toplantıda yeter sayı sağlanamazsa ikinci toplantı **{Tr.TarihUzun(kayit["ikinci_toplanti_tarihi"], true)} saat {SaatKismi(kayit.Metin("ikinci_toplanti_tarihi"))}**'de aynı yerde yapılacaktır; ikinci toplantıda yeter sayı aranmaz, kararlar katılanların oy çokluğuyla alınır (KMK m.30).",
                Hiza.Iki);
        // Agenda items are renumbered from 1, regardless of the numbers stripped earlier.
        b.Kutu("Gündem", gundem.Select((g, i) => $"{i + 1}. {g}"));
        b.Paragraf("Toplantıya bizzat katılamayacak kat maliklerinin yazılı vekâletname ile temsil edilebileceğini, işletme projesi ve yönetici hesaplarının toplantı öncesinde yönetimde incelenebileceğini bilgilerinize sunarız.",
            Hiza.Iki);
        // When cagri_tarihi is empty, a dotted placeholder is printed so the date can be filled in
        // by hand.
        b.Imzalar([new Imza("Yönetici", site.Metin("yonetici_adi")),
                   new Imza("Çağrı tarihi", kayit.Bos("cagri_tarihi") ? "…… / …… / ………" : Tr.TarihBicim(kayit["cagri_tarihi"]))]);

        b.Bolum("İmza karşılığı tebliğ listesi");
        b.Not("Çağrı toplantıdan en az 15 gün önce yapılmalıdır (son gün: " + Tr.TarihBicim(kayit["son_cagri_tarihi"]) + ").");
        // idx is captured by the lambda and advances as ToList enumerates, so the rows are
        // numbered 1 to n exactly once, in section order.
        var idx = 1;
        var liste = Sd.Bolumler(app, kayit.Tam("site_id"), true).Select(bl => (IReadOnlyList<string>)[(idx++).ToString(Inv),
            bl.Metin("ad"), Sd.KisiAdi(app, bl["malik_id"]), "               ", "            "]).ToList();
        if (liste.Count > 0) BelgeServisi.TabloYaz(b, ["#", "Bölüm", "Kat maliki", "İmza", "Tarih"], liste, sag: [0]);
    }

    /// <summary>Hazirun cetveli ve toplantı yeter sayısı.</summary>
    public static void Hazirun(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var site = SiteSatiri(app, kayit.Tam("site_id"));
        // sira works like a counter that ToList consumes in a single pass, numbering the
        // attendance rows from 1.
        var sira = 1;
        var satirlar = app.Kalemler("genel_kurul", kayit.Id).Select(h => (IReadOnlyList<string>)
        [(sira++).ToString(Inv), app.GorunumAdi("bagimsiz_bolum", h.Tam("bagimsiz_bolum_id")),
         Sd.KisiAdi(app, h["kisi_id"]), "%" + Tr.SayiKisa(h["arsa_orani"], 3),
         app.Goster("hazirun", "katilim", h["katilim"]), h.Metin("vekil_adi"), "                "]).ToList();
        // An empty session value is treated as "birinci" before the section count, attending count
        // and attending share are passed to Sd.YeterSayi.
        var oturum = Sd.Ya(kayit.Metin("oturum"), "birinci");
        var yeterSayi = Sd.YeterSayi(kayit.Tam("toplam_bolum"), kayit.Tam("katilan_bolum"), kayit.Ondalik("katilan_arsa_orani"), oturum);
        // The session label compares the raw field, so any value other than "ikinci" is printed as
        // the first meeting.
        b.TanimTablosu([("Site", site.Metin("ad")),
                        ("Toplantı", Tr.TarihSaatBicim(kayit["toplanti_tarihi"]) + " · " + kayit.Metin("yer") +
                                      " · " + (kayit.Metin("oturum") == "ikinci" ? "İkinci toplantı" : "Birinci toplantı"))]);
        if (satirlar.Count > 0)
            BelgeServisi.TabloYaz(b, ["#", "Bölüm", "Kat maliki", "Arsa payı", "Katılım", "Vekil", "İmza"], satirlar, sag: [0, 3]);
        else b.Not("Hazirun cetvelinde satır yok.");
        b.Toplamlar([("Toplam bölüm", kayit.Tam("toplam_bolum").ToString(Inv)),
                     ("Katılan bölüm", kayit.Tam("katilan_bolum").ToString(Inv)),
                     ("Katılan arsa payı", "%" + Tr.SayiKisa(kayit["katilan_arsa_orani"], 2)),
                     ("Yeter sayı", yeterSayi ? "Sağlandı" : "Sağlanmadı")]);
        b.Imzalar([new Imza("Divan başkanı", kayit.Metin("divan_baskani")), new Imza("Yazman", kayit.Metin("yazman"))]);
    }

    /// <summary>Toplantı tutanağı / karar defteri.</summary>
    public static void Tutanak(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var site = SiteSatiri(app, kayit.Tam("site_id"));
        // The decisions for this meeting are fetched in gundem_no order, which sets the order of
        // the headings below.
        var kararlar = app.Listele("kurul_karar", new Kosul { ["genel_kurul_id"] = kayit.Id }, "gundem_no ASC");
        var oturum = Sd.Ya(kayit.Metin("oturum"), "birinci");
        var yeterSayi = Sd.YeterSayi(kayit.Tam("toplam_bolum"), kayit.Tam("katilan_bolum"), kayit.Ondalik("katilan_arsa_orani"), oturum);
        var toplantiTuru = kayit.Metin("tur") == "olaganustu" ? "olağanüstü" : "olağan";

        b.Paragraf($"{site.Metin("ad")} kat malikleri kurulu {toplantiTuru} toplantısı {Tr.TarihSaatBicim(kayit["toplanti_tarihi"])} tarihinde {kayit.Metin("yer")} adresinde, " +
                   (kayit.Bos("cagri_tarihi") ? "" : $"{Tr.TarihBicim(kayit["cagri_tarihi"])} tarihinde {Tr.TrKucuk(app.Goster("genel_kurul", "cagri_yontemi", kayit["cagri_yontemi"]))} yapılan çağrı üzerine ") +
                   (kayit.Metin("oturum") == "ikinci" ? "ikinci toplantı olarak " : "") + "yapılmıştır.", Hiza.Iki);
        // When quorum is met, the wording depends on the session: a second session says quorum was
        // not required, and otherwise it says quorum was reached. When quorum is not met, only the
        // failure is stated.
        b.Paragraf($"Hazirun cetveline göre {kayit.Tam("toplam_bolum")} bağımsız bölümden {kayit.Tam("katilan_bolum")} bölüm (arsa paylarının %{Tr.SayiKisa(kayit["katilan_arsa_orani"], 2)}'si) asaleten veya vekâleten hazır bulunmuş; " +
                   (yeterSayi ? (kayit.Metin("oturum") == "ikinci" ? "ikinci toplantıda yeter sayı aranmadığından" : "toplantı yeter sayısı sağlandığından") + " gündemin görüşülmesine geçilmiştir."
                              : "toplantı yeter sayısı sağlanamamıştır."), Hiza.Iki);
        b.Paragraf($"Divan başkanlığına {Sd.Ya(kayit.Metin("divan_baskani"), "……………")}, yazmanlığa {Sd.Ya(kayit.Metin("yazman"), "……………")} seçilmiştir.");

        b.Bolum("Gündem maddeleri ve kararlar");
        if (kararlar.Count == 0) b.Paragraf("Karar kaydı bulunmuyor.");
        foreach (var k in kararlar)
        {
            b.Paragraf($"**{k.Tam("gundem_no")}. {k.Metin("konu")}**");
            if (Sd.Dolu(k.Metin("karar_metni"))) b.Paragraf(k.Metin("karar_metni"), Hiza.Iki);
            // The land-share part appears only when kabul_arsa_orani is not null. The
            // required-majority label is empty when its code is not in Sd.Cogunluk. The page
            // reference appears only when karar_defteri_sayfa is set.
            b.Not("Oylama: " + k.Tam("kabul_sayi") + " kabul, " + k.Tam("red_sayi") + " ret, " + k.Tam("cekimser_sayi") + " çekimser" +
                  (k["kabul_arsa_orani"] != null ? " · kabul edenlerin arsa payı %" + Tr.SayiKisa(k["kabul_arsa_orani"], 2) : "") +
                  " · Gereken: " + (Sd.Cogunluk.TryGetValue(k.Metin("gereken_cogunluk"), out var c) ? c : "") +
                  " · **Sonuç: " + app.Goster("kurul_karar", "sonuc", k["sonuc"]) + "**" +
                  (k.Bos("karar_defteri_sayfa") ? "" : " · Karar defteri sayfa " + k.Tam("karar_defteri_sayfa")));
        }
        b.Not("İşbu tutanak toplantıda hazır bulunanlarca okunarak imza altına alınmış ve karar defterine işlenmiştir (KMK m.32).");
        b.Imzalar([new Imza("Divan başkanı", kayit.Metin("divan_baskani")), new Imza("Yazman", kayit.Metin("yazman"))]);
    }

    /// <summary>Isınma sonuçları dökümü.</summary>
    public static void IsinmaDokumu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var site = SiteSatiri(app, kayit.Tam("site_id"));
        var satirlar = app.Kalemler("isinma_donemi", kayit.Id);
        // The building average is the distributed amount divided by total heated m², and it is 0
        // when the total is zero. For example, 10,000 over 500 m² gives 20 per m².
        var toplamM2 = satirlar.Sum(k => k.Ondalik("isinma_m2"));
        var ort = toplamM2 > 0 ? kayit.Ondalik("dagitilan") / toplamM2 : 0m;
        var tablo = satirlar.Select(k =>
        {
            // The deviation is the section's cost per m² measured against the average. A 120 m²
            // section paying 3,000 has 25 per m², so (25 − 20) / 20 × 100 gives "+25%". With a
            // zero average the deviation cell is left blank.
            var birim = k.Ondalik("isinma_m2") > 0 ? k.Ondalik("toplam_pay") / k.Ondalik("isinma_m2") : 0m;
            var sapma = ort > 0 ? (birim - ort) / ort * 100 : 0m;
            return (IReadOnlyList<string>)[
                app.GorunumAdi("bagimsiz_bolum", k.Tam("bagimsiz_bolum_id")), Tr.SayiKisa(k["isinma_m2"], 2),
                Tr.SayiKisa(k["birim_hesap"], 2) + (k.Bool("okunamadi") ? " *" : ""), Tr.ParaBicim(k["ortak_pay"]),
                Tr.ParaBicim(k["tuketim_pay"]), "**" + Tr.ParaBicim(k["toplam_pay"]) + "**",
                ort > 0 ? (sapma > 0 ? "+" : "") + Tr.SayiKisa(sapma, 0) + "%" : ""];
        }).ToList();
        // ortak_oran is a percentage of yakit_tutari. At 40 on 20,000, the common part is 8,000
        // and the consumption part is 12,000.
        var oran = kayit.Ondalik("ortak_oran");
        b.IkiSutun(
            sol => sol.TanimTablosu([("Site", site.Metin("ad")),
                                     ("Dönem", kayit.Metin("donem_adi") + " (" + Tr.TarihBicim(kayit["baslangic"]) + " – " + Tr.TarihBicim(kayit["bitis"]) + ")"),
                                     ("Yakıt faturası", kayit.Bos("gider_id") ? "—" : app.GorunumAdi("gider", kayit.Tam("gider_id")))]),
            sag => sag.TanimTablosu([("Paylaştırılan tutar", Tr.ParaBicim(kayit["yakit_tutari"])),
                                     ($"Ortak kullanım (%{Tr.SayiKisa(oran, 4)}, m²)", Tr.ParaBicim(kayit.Ondalik("yakit_tutari") * oran / 100)),
                                     ($"Tüketim (%{Tr.SayiKisa(100 - oran, 4)}, pay ölçer)", Tr.ParaBicim(kayit.Ondalik("yakit_tutari") * (100 - oran) / 100)),
                                     ("Toplam m² / birim", Tr.SayiKisa(kayit["toplam_m2"], 2) + " / " + Tr.SayiKisa(kayit["toplam_birim"], 2))], sutun: 1));
        if (tablo.Count > 0)
            BelgeServisi.TabloYaz(b, ["Bölüm", "Isıtılan m²", "Birim", "Ortak pay", "Tüketim payı", "Toplam", "Bina ort. sapma"], tablo, sag: [1, 2, 3, 4, 5, 6]);
        else b.Not("Bu dönemde bölüm satırı yok.");
        // The printed coefficient defaults to 1 when okunamayan_katsayi is empty.
        b.Not("Paylaştırma, Merkezi Isıtma ve Sıhhi Sıcak Su Sistemlerinde Isınma ve Sıhhi Sıcak Su Giderlerinin Paylaştırılmasına İlişkin Yönetmelik (RG 14.04.2008/26847) esaslarına göre yapılmıştır. (*) Okunamayan pay ölçerler bina ortalaması × m² × " + Tr.SayiKisa(kayit.Bos("okunamayan_katsayi") ? 1m : kayit.Ondalik("okunamayan_katsayi"), 2) + " katsayısıyla tahmin edilmiştir. Kuruş farkı en büyük paya eklenmiştir.");
        b.Imzalar([new Imza("Yönetici", site.Metin("yonetici_adi")), new Imza("Denetim kurulu", site.Metin("denetim_kurulu"))]);
    }

    /// <summary>Arıza ve talep kaydı — İş emri.</summary>
    public static void IsEmri(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var site = SiteSatiri(app, kayit.Tam("site_id"));
        var bildiren = Sd.KisiAdi(app, kayit["kisi_id"]);
        // The phone is looked up only when a person is linked, and a null result becomes an empty
        // string.
        var tel = kayit.Bos("kisi_id") ? "" : app.Db.DegerMetin("SELECT `telefon` FROM `kisi` WHERE `id` = ?", kayit.Tam("kisi_id")) ?? "";
        var atanan = app.KullaniciAdi(kayit.TamVeyaNull("atanan"));

        b.IkiSutun(
            sol => sol.TanimTablosu([
                ("İş emri no", "**" + kayit.Metin("talep_no") + "**"),
                ("Site", site.Metin("ad")),
                ("Yer", app.Goster("talep", "konum", kayit["konum"]) + (kayit.Bos("bagimsiz_bolum_id") ? "" : " · " + app.GorunumAdi("bagimsiz_bolum", kayit.Tam("bagimsiz_bolum_id")))),
                ("Bildiren", (bildiren + " " + Tr.TelefonBicim(tel)).Trim())]),
            sag => sag.TanimTablosu([
                ("Açılış", Tr.TarihSaatBicim(kayit["acilis"])),
                ("Kategori / öncelik", app.Goster("talep", "kategori", kayit["kategori"]) + " · " + app.Goster("talep", "oncelik", kayit["oncelik"])),
                ("Hedef çözüm", Tr.TarihSaatBicim(kayit["hedef_bitis"])),
                ("Atanan", atanan)], sutun: 1));
        b.Kutu("Arıza / talep açıklaması", Satirlar(kayit.Metin("aciklama")));
        // Without a solution note, the box holds 70 units of blank space for handwritten entries.
        if (Sd.Dolu(kayit.Metin("cozum_notu"))) b.Kutu("Yapılan iş ve kullanılan malzeme", Satirlar(kayit.Metin("cozum_notu")));
        else b.Kutu("Yapılan iş ve kullanılan malzeme", k => k.Bosluk(70));
        // Each empty field prints a fill-in placeholder instead of a formatted value.
        b.TanimTablosu([
            ("Kapanış", kayit.Bos("kapanis") ? "…… / …… / ………  ……:……" : Tr.TarihSaatBicim(kayit["kapanis"])),
            ("Maliyet", kayit.Bos("maliyet") ? "……………………… ₺" : Tr.ParaBicim(kayit["maliyet"])),
            ("Memnuniyet", kayit.Bos("memnuniyet") ? "□ 5   □ 4   □ 3   □ 2   □ 1" : app.Goster("talep", "memnuniyet", kayit["memnuniyet"]))]);
        b.Imzalar([new Imza("İşi yapan", atanan), new Imza("Teslim alan (sakin / yönetim)", bildiren)]);
    }

    /// <summary>Duyuru / genelge — panoya asılacak ve tebligat defteri kaydı.</summary>
    public static void Duyuru(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var site = SiteSatiri(app, kayit.Tam("site_id"));
        b.Bosluk(10);
        // The title is uppercased with Tr.TrBuyuk and centered.
        b.Paragraf("**" + Tr.TrBuyuk(kayit.Metin("baslik")) + "**", Hiza.Orta);
        b.Bosluk(8);
        // Each blank or whitespace-only line of the text becomes 6 units of space. Every other
        // line is its own justified paragraph.
        foreach (var satir in Satirlar(kayit.Metin("metin")))
        {
            if (satir.Trim().Length == 0) b.Bosluk(6);
            else b.Paragraf(satir, Hiza.Iki);
        }
        b.Bosluk(18);
        var imza = "Saygılarımızla,\n" + $"**{site.Metin("ad")} Yönetimi**";
        // The manager line is added only when yonetici_adi is set, and the phone is added only
        // when yonetici_telefon is set.
        if (!site.Bos("yonetici_adi")) imza += "\n" + site.Metin("yonetici_adi") + (site.Bos("yonetici_telefon") ? "" : " · " + Tr.TelefonBicim(site.Metin("yonetici_telefon")));
        b.Paragraf(imza);
        b.Not("Yayın: " + Tr.TarihBicim(kayit["yayin_tarihi"]) + (kayit.Bos("bitis_tarihi") ? "" : " · Panoda kalma: " + Tr.TarihBicim(kayit["bitis_tarihi"])));
    }

    /// <summary>Portalda gösterilen ekstrenin PDF karşılığı — aynı üretici, aynı rakamlar.</summary>
    public static BelgeYazici PortalEkstresi(Uygulama app, Kayit bolum, Kayit kisi, Sd.EkstreVerisi ekstre)
    {
        // The writer is created with the statement title, the section name, null and today's date.
        // One box then names the person and the payment code before the shared statement body is
        // written.
        var b = BelgeServisi.Yazici(app, "Hesap ekstresi", bolum.Metin("ad"), null, Saat.Bugun);
        b.Kutu(bolum.Metin("ad"), [kisi.Metin("ad_soyad") + " · Ödeme kodu: **" + bolum.Metin("odeme_kodu") + "**"]);
        EkstreYaz(b, ekstre);
        return b;
    }

    /// <summary>Portalda gösterilen tahsilat makbuzunun PDF karşılığı.</summary>
    public static BelgeYazici PortalMakbuzu(Uygulama app, Kayit tahsilat)
    {
        // The document date is taken from the receipt's tarih, falling back to Saat.Bugun when
        // Cevir.Tarih returns null. The body is then written by the same Makbuz method the module
        // uses.
        var b = BelgeServisi.Yazici(app, "Tahsilat makbuzu", tahsilat.Metin("makbuz_no"), null, Cevir.Tarih(tahsilat["tarih"]) ?? Saat.Bugun);
        Makbuz(b, tahsilat, app);
        return b;
    }
}
