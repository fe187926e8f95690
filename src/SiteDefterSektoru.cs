/*
 * Configures the site and apartment management product on top of the generic interface framework.
 * It supplies brand and login texts, then registers the product's behaviour in Davranislar. That
 * behaviour covers virtual columns, save and delete hooks, row colours, action conditions,
 * role-based list filters, dashboards, reports, documents, custom pages, demo data and tests,
 * mostly by delegating to the static helper classes. Save and delete hooks on debts and payments
 * funnel the affected unit ids into Sd.MahsupIste. EkranSenaryolari queries the current data for
 * sample records and yields screen scenarios that open the custom pages on them.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SiteDefter;

public sealed class SiteDefterSektoru : ArayuzSektoru
{
    /// <summary>
    /// Brand identity handed to the framework; each GirisMaddeleri entry carries a short key before
    /// the pipe and the feature text after it.
    /// </summary>
    public override Marka Marka { get; } = new()
    {
        Ad = "SiteDefter", AsciiAd = "SiteDefter", UrunKodu = "SD",
        Sektor = "Site ve Apartman Yönetimi",
        Slogan = "Aidat, tahsilat, gider ve kat malikleri kurulu yönetimi",
        Renk = "#3730a3", Ikon = "bina", Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "hesap|İşletme projesinden arsa payı, m² ya da eşit paya göre toplu aidat tahakkuku",
            "kart|Banka ekstresinden ödeme kodu, IBAN ve isimle puanlı tahsilat eşleştirme",
            "terazi|KMK m.20 gecikme tazminatı, en eski borçtan kapatma, ihtar ve icra dökümü",
            "alev|70/30 ısınma paylaştırma, gider, kasa ve banka hesapları",
            "kullanicilar|Kat malikleri kurulu sihirbazı, duyurular ve sakin portalı",
        },
    };
    public override string GirisBasligi => "Aidattan genel kurula site yönetimi tek ekranda.";
    public override string FirmaEtiketi => "Yönetim";
    public override string FirmaOrnegi => "Örn. Nilüfer Profesyonel Site Yönetimi";
    public override string DemoFirmaAdi => "Nilüfer Profesyonel Site Yönetimi";
    /// <summary>
    /// Keeps the year text built for the project period defaults independent of the current
    /// culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// A property rather than a cached field, so every colour or overdue check reads the current
    /// day, even in a long-running process.
    /// </summary>
    private static string Bugun => Tr.Bugun();

    public override void Davranislar(Davranis d)
    {
        // ----- site -----
        d.Sanal("site", "bolum_sayisi", (k, app) =>
            app.Db.DegerTam("SELECT COUNT(*) FROM `bagimsiz_bolum` WHERE `site_id` = ? AND `aktif` = 1", k.Id));
        // COALESCE turns a site with no debt rows into 0 instead of a null sum, and the result is
        // rounded to two decimals.
        d.Sanal("site", "acik_alacak", (k, app) => Sd.Yuvarla(
            app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan`),0) FROM `borc` WHERE `site_id` = ?", k.Id), 2));
        d.KaydetOnce("site", (k, eski, app, kalemler) => Sd.SiteOnce(app, k, eski));
        d.KaydetSonra("site", (k, eski, app, kalemler) => Sd.SiteSonra(app, k, eski));
        d.DetayEk("site", (k, app) => SdDetay.SiteDetay(k, app));

        // ----- bağımsız bölüm -----
        d.Sanal("bagimsiz_bolum", "bakiye", (k, app) => Sd.BolumBakiye(app, k.Id));
        // Inactive units are grey whatever their balance. Otherwise a balance must exceed 0.004 to
        // turn yellow, so rounding residue is ignored: 0.003 gives no colour, 0.01 gives sari.
        d.SatirRengi("bagimsiz_bolum", (k, app) =>
            k.Bos("aktif") ? "gri" : (k.Ondalik("bakiye") > 0.004m ? "sari" : null));
        d.KaydetOnce("bagimsiz_bolum", (k, eski, app, kalemler) => Sd.BolumOnce(app, k, eski));
        d.KaydetSonra("bagimsiz_bolum", (k, eski, app, kalemler) => Sd.BolumSonra(app, k, eski));
        d.DetayEk("bagimsiz_bolum", (k, app) => SdDetay.BolumDetay(k, app));

        // ----- kişi -----
        d.Sanal("kisi", "bolumleri", (k, app) => Sd.KisiBolumMetni(app, k.Id));
        d.KaydetOnce("kisi", (k, eski, app, kalemler) => Sd.KisiOnce(k, eski));
        d.DetayEk("kisi", (k, app) => SdDetay.KisiDetay(k, app));

        // ----- işletme projesi -----
        d.Varsayilan("isletme_projesi", "baslangic", app => Saat.Simdi.Year.ToString(Inv) + "-01-01");
        d.Varsayilan("isletme_projesi", "bitis", app => Saat.Simdi.Year.ToString(Inv) + "-12-31");
        d.KaydetOnce("isletme_projesi", (k, eski, app, kalemler) => Sd.ProjeOnce(app, k, eski));
        d.DetayEk("isletme_projesi", (k, app) => SdDetay.ProjeDetay(k, app));
        // Action slot 0 is available in every state except taslak; slot 1 only once the project is
        // teblig_edildi.
        d.IslemKosulu("isletme_projesi", 0, (k, app) => k.Metin("durum") != "taslak");
        d.IslemKosulu("isletme_projesi", 1, (k, app) => k.Metin("durum") == "teblig_edildi");

        // ----- tahakkuk -----
        d.Sanal("tahakkuk", "tahsil_edilen", (k, app) => Sd.Yuvarla(app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`odenen`),0) FROM `borc` WHERE `tahakkuk_id` = ?", k.Id), 2));
        d.KaydetOnce("tahakkuk", (k, eski, app, kalemler) => Sd.TahakkukOnce(app, k, eski, kalemler));
        d.KaydetSonra("tahakkuk", (k, eski, app, kalemler) => Sd.TahakkukSonra(app, k, eski));
        d.SilOnce("tahakkuk", (k, app) =>
        {
            // An approved accrual is refused outright; drafts and cancelled ones fall through to
            // the unlinking below.
            if (k.Metin("durum") == "onaylandi") throw new Hata("Onaylanmış tahakkuk silinemez; işlem ekranından iptal edin.");
            // Expenses and heating periods pointing at this accrual lose the link before it
            // disappears. The heating period is set back to hesaplandi, the state EkranSenaryolari
            // looks for when opening the heating page.
            app.Db.Sorgu("UPDATE `gider` SET `tahakkuk_id` = NULL WHERE `tahakkuk_id` = ?", k.Id);
            app.Db.Sorgu("UPDATE `isinma_donemi` SET `tahakkuk_id` = NULL, `durum` = 'hesaplandi' WHERE `tahakkuk_id` = ?", k.Id);
        });
        d.DetayEk("tahakkuk", (k, app) => SdDetay.TahakkukDetay(k, app));
        // Slot 0 only for drafts and slot 1 only for approved accruals, so the two actions never
        // apply to the same record.
        d.IslemKosulu("tahakkuk", 0, (k, app) => k.Metin("durum") == "taslak");
        d.IslemKosulu("tahakkuk", 1, (k, app) => k.Metin("durum") == "onaylandi");
        d.SatirRengi("tahakkuk", (k, app) => k.Metin("durum") == "taslak" ? "sari"
            : (k.Metin("durum") == "iptal" ? "gri" : null));
        d.Varsayilan("tahakkuk_kalem", "borclu_tipi", app => "kullanici");

        // ----- borç -----
        d.Varsayilan("borc", "borclu_tipi", app => "kullanici");
        // Computed on every read, using the site rules fetched for the debt's own site_id.
        d.Sanal("borc", "guncel_tazminat", (k, app) =>
            Sd.BorcTazminat(k, Sd.SiteKural(app, k.Tam("site_id")), null));
        // Days overdue only while more than 0.004 remains and the due date is before today; both
        // arms are long, so the 0L keeps the types equal. A fully paid but late debt therefore
        // shows 0. The ordinal string compare is correct only because both sides use the same
        // year-month-day text form.
        d.Sanal("borc", "gecikme_gun", (k, app) =>
            k.Ondalik("kalan") > 0.004m && string.CompareOrdinal(k.Metin("vade_tarihi"), Bugun) < 0
                ? Tr.GunFarki(k.Metin("vade_tarihi"), Bugun) : 0L);
        d.KaydetOnce("borc", (k, eski, app, kalemler) => Sd.BorcOnce(app, k, eski));
        // Uses the same helper as payments, so a debt moved to another unit triggers processing
        // for both units.
        d.KaydetSonra("borc", (k, eski, app, kalemler) => MahsupSonra(app, k, eski));
        d.SilOnce("borc", (k, app) => Sd.BorcSilOnce(app, k));
        // Runs after the row is gone; the unit id still comes from the deleted record passed in.
        d.SilSonra("borc", (k, app) => Sd.MahsupIste(app, k.Tam("bagimsiz_bolum_id")));
        d.SatirRengi("borc", (k, app) => k.Metin("durum") == "kapandi" ? "gri"
            : (k.Ondalik("kalan") > 0.004m && string.CompareOrdinal(k.Metin("vade_tarihi"), Bugun) < 0 ? "kirmizi" : null));

        // ----- tahsilat -----
        d.KaydetOnce("tahsilat", (k, eski, app, kalemler) => Sd.TahsilatOnce(app, k, eski));
        d.KaydetSonra("tahsilat", (k, eski, app, kalemler) => MahsupSonra(app, k, eski));
        d.SilOnce("tahsilat", (k, app) =>
        {
            // Payment line items go first, and bank movements converted into this payment return
            // to bekliyor. They then count again in the eslesmemis column of their account.
            app.Db.Sorgu("DELETE FROM `tahsilat_kalem` WHERE `tahsilat_id` = ?", k.Id);
            app.Db.Sorgu("UPDATE `banka_hareketi` SET `tahsilat_id` = NULL, `eslesme_durumu` = 'bekliyor' WHERE `tahsilat_id` = ?", k.Id);
        });
        d.SilSonra("tahsilat", (k, app) => Sd.MahsupIste(app, k.Tam("bagimsiz_bolum_id")));
        d.DetayEk("tahsilat", (k, app) => SdDetay.TahsilatDetay(k, app));
        // A non-empty iptal marks a cancelled payment grey before the advance check. Otherwise
        // blue shows that more than 0.004 was moved to advance.
        d.SatirRengi("tahsilat", (k, app) => !k.Bos("iptal") ? "gri"
            : (k.Ondalik("avansa_aktarilan") > 0.004m ? "mavi" : null));

        // ----- kasa-banka -----
        d.Sanal("kasa_banka", "bakiye", (k, app) => Sd.HesapBakiye(app, k.Id, null));
        d.Sanal("kasa_banka", "eslesmemis", (k, app) =>
            app.Db.DegerTam("SELECT COUNT(*) FROM `banka_hareketi` WHERE `hesap_id` = ? AND `eslesme_durumu` IN ('bekliyor','oneri')", k.Id));
        d.KaydetOnce("kasa_banka", (k, eski, app, kalemler) =>
            Sd.Koru(k, eski, new[] { "son_ekstre_tarihi", "sonraki_ekstre" }, "ekstre_aktarim"));
        d.DetayEk("kasa_banka", (k, app) => SdDetay.HesapDetay(k, app));

        // ----- banka hareketi -----
        d.KaydetOnce("banka_hareketi", (k, eski, app, kalemler) => Sd.HareketOnce(app, k, eski));
        d.SilOnce("banka_hareketi", (k, app) =>
        {
            // Refuses deletion while the movement is linked to a payment or an expense; those
            // records must be deleted first, and their own delete hooks reset the link.
            if (!k.Bos("tahsilat_id") || !k.Bos("gider_id"))
                throw new Hata("Bu hareket tahsilata ya da gidere dönüştürülmüş; önce o kaydı silin.");
        });
        d.SatirRengi("banka_hareketi", (k, app) => k.Metin("eslesme_durumu") switch
        {
            "oneri" => "mavi", "bekliyor" => "sari", "yok_sayildi" => "gri", _ => null,
        });

        // ----- gider -----
        d.KaydetOnce("gider", (k, eski, app, kalemler) => Sd.GiderOnce(app, k, eski));
        d.SilOnce("gider", (k, app) =>
        {
            // Deletion is blocked only while the linked accrual is not cancelled. Expenses without
            // an accrual, or whose accrual is iptal, may be removed.
            if (!k.Bos("tahakkuk_id") && app.Db.DegerMetin("SELECT `durum` FROM `tahakkuk` WHERE `id` = ?", k.Tam("tahakkuk_id")) != "iptal")
                throw new Hata("Bu gider dairelere paylaştırılmış (" +
                    app.GorunumAdi("tahakkuk", k.Tam("tahakkuk_id")) + "). Önce tahakkuku iptal edin.");
            // Linked bank movements go back to bekliyor so they can be matched again. Heating
            // periods lose their expense reference.
            app.Db.Sorgu("UPDATE `banka_hareketi` SET `gider_id` = NULL, `eslesme_durumu` = 'bekliyor' WHERE `gider_id` = ?", k.Id);
            app.Db.Sorgu("UPDATE `isinma_donemi` SET `gider_id` = NULL WHERE `gider_id` = ?", k.Id);
        });
        d.DetayEk("gider", (k, app) => SdDetay.GiderDetay(k, app));
        // Slot 0 requires paylastir = 1 and no accrual yet. This is the same test as the blue row
        // colour and the gider scenario query.
        d.IslemKosulu("gider", 0, (k, app) => k.Tam("paylastir") == 1 && k.Bos("tahakkuk_id"));
        // The vade emptiness check comes first because an empty string sorts before any date and
        // would otherwise make every undated payable expense red.
        d.SatirRengi("gider", (k, app) => k.Metin("odeme_durumu") == "odenecek" && !k.Bos("vade") && string.CompareOrdinal(k.Metin("vade"), Bugun) < 0 ? "kirmizi"
            : (k.Tam("paylastir") == 1 && k.Bos("tahakkuk_id") ? "mavi" : null));

        // ----- hesap hareketi -----
        d.KaydetOnce("hesap_hareketi", (k, eski, app, kalemler) => Sd.VirmanOnce(app, k));

        // ----- ısınma -----
        d.KaydetOnce("isinma_donemi", (k, eski, app, kalemler) => Sd.IsinmaOnce(app, k, eski, kalemler));
        d.KaydetSonra("isinma_donemi", (k, eski, app, kalemler) =>
        {
            // While a heating period is not yet tahakkuk_edildi, every save passes its id to
            // Sd.IsinmaKaydet; accrued periods are left untouched.
            if (k.Metin("durum") != "tahakkuk_edildi") Sd.IsinmaKaydet(app, k.Id);
        });
        d.SilOnce("isinma_donemi", (k, app) =>
        {
            if (!k.Bos("tahakkuk_id") && app.Db.DegerMetin("SELECT `durum` FROM `tahakkuk` WHERE `id` = ?", k.Tam("tahakkuk_id")) != "iptal")
                throw new Hata("Bu dönemin yakıt tahakkuku var; önce tahakkuku iptal edin.");
            // Once the guard passes, accruals that refer back to this period have the reference
            // cleared so no dangling id remains.
            app.Db.Sorgu("UPDATE `tahakkuk` SET `isinma_donemi_id` = NULL WHERE `isinma_donemi_id` = ?", k.Id);
        });
        d.DetayEk("isinma_donemi", (k, app) => SdDetay.IsinmaDetay(k, app));

        // ----- talep -----
        d.KaydetOnce("talep", (k, eski, app, kalemler) => Sd.TalepOnce(app, k, eski));
        // Users in the saha role get an extra filter of atanan = ':kullanici'; every other role
        // gets null, which adds no condition.
        d.ListeKosul("talep", app => app.Kimlik.Rol == "saha"
            ? new Kosul { ["atanan"] = ":kullanici" } : null);
        d.SatirRengi("talep", (k, app) =>
        {
            // Cancelled and completed requests are never red. Open ones turn red when hedef_bitis
            // has passed, compared against Tr.Simdi rather than Bugun.
            var durum = k.Metin("durum"); bool bitti = durum == "tamamlandi" || durum == "iptal";
            if (!bitti && !k.Bos("hedef_bitis") && string.CompareOrdinal(k.Metin("hedef_bitis"), Tr.Simdi()) < 0) return "kirmizi";
            // After the overdue check, completed requests are grey and acil ones yellow; a
            // cancelled acil request therefore ends up yellow.
            return durum == "tamamlandi" ? "gri" : (k.Metin("oncelik") == "acil" ? "sari" : null);
        });

        // ----- bakım -----
        d.KaydetOnce("periyodik_bakim", (k, eski, app, kalemler) => Sd.BakimOnce(k));
        // Same role rule as requests, filtering on the sorumlu column instead of atanan.
        d.ListeKosul("periyodik_bakim", app => app.Kimlik.Rol == "saha"
            ? new Kosul { ["sorumlu"] = ":kullanici" } : null);
        // A red elevator label wins even on inactive records. The overdue date check applies only
        // to active maintenance plans with a next date set.
        d.SatirRengi("periyodik_bakim", (k, app) => k.Metin("asansor_etiketi") == "kirmizi"
            || (!k.Bos("aktif") && !k.Bos("sonraki_tarih") && string.CompareOrdinal(k.Metin("sonraki_tarih"), Bugun) < 0) ? "kirmizi"
            : (k.Metin("asansor_etiketi") == "sari" ? "sari" : null));

        // ----- genel kurul -----
        d.KaydetOnce("genel_kurul", (k, eski, app, kalemler) => Sd.KurulOnce(app, k, eski));
        d.KaydetSonra("genel_kurul", (k, eski, app, kalemler) =>
        {
            // Runs after every save of an assembly, calling HazirunTamamla before KurulHesapla on
            // the same id.
            Sd.HazirunTamamla(app, k.Id); Sd.KurulHesapla(app, k.Id);
        });
        d.DetayEk("genel_kurul", (k, app) => SdDetay.KurulDetay(k, app));
        d.KaydetOnce("kurul_karar", (k, eski, app, kalemler) => Sd.KararOnce(app, k));
        d.KaydetSonra("kurul_karar", (k, eski, app, kalemler) => Sd.KararSonra(app, k));
        d.SatirRengi("kurul_karar", (k, app) => k.Metin("sonuc") == "red" ? "gri" : null);

        // ----- duyuru -----
        d.KaydetOnce("duyuru", (k, eski, app, kalemler) => Sd.Koru(k, eski, new[] { "gonderim_notu" }, "duyuru_gonderim"));

        // ----- panolar -----
        d.PanoOzel(6, SdPano.Sakin);
        d.PanoOzel(7, SdPano.Saha);
        d.PanoOzel(8, SdPano.Finans);
        d.PanoOzel(9, SdPano.Takvim);
        d.PanoOzel(11, SdPano.Borclular);

        // ----- raporlar -----
        d.Rapor("borclu-yaslandirma", SdRaporlar.Yaslandirma);
        d.Rapor("tahsilat-performansi", SdRaporlar.Tahsilat);
        d.Rapor("butce-karsilastirma", SdRaporlar.Butce);
        d.Rapor("kasa-banka-ozeti", SdRaporlar.Kasa);
        d.Rapor("yonetici-hesap-raporu", SdRaporlar.Ibra);
        d.Rapor("talep-bakim-performansi", SdRaporlar.Talep);
        d.Rapor("site-karsilastirma", SdRaporlar.Siteler);

        // ----- belgeler -----
        d.BelgeKosulu("makbuz", (k, app) => k.Bos("iptal"));
        d.BelgeYaz("makbuz", SdBelgeler.Makbuz);
        d.BelgeYaz("hesap-ekstresi", SdBelgeler.HesapEkstresi);
        d.BelgeYaz("ihtarname", SdBelgeler.Ihtarname);
        d.BelgeYaz("icra-dokumu", SdBelgeler.IcraDokumu);
        d.BelgeYaz("isletme-projesi", SdBelgeler.IsletmeProjesi);
        d.BelgeYaz("cagri-mektubu", SdBelgeler.CagriMektubu);
        d.BelgeYaz("hazirun-cetveli", SdBelgeler.Hazirun);
        d.BelgeYaz("kurul-tutanagi", SdBelgeler.Tutanak);
        d.BelgeYaz("isinma-dokumu", SdBelgeler.IsinmaDokumu);
        d.BelgeYaz("is-emri", SdBelgeler.IsEmri);
        d.BelgeYaz("duyuru-panosu", SdBelgeler.Duyuru);

        // ----- özel sayfalar -----
        d.Sayfa("toplu-tahakkuk", TopluTahakkukSayfasi.Ciz);
        d.Sayfa("banka-eslestirme", BankaEslestirmeSayfasi.Ciz);
        d.Sayfa("borclu-takip", BorcluTakipSayfasi.Ciz);
        d.Sayfa("ekstre", EkstreSayfasi.Ciz);
        d.Sayfa("isinma-paylastirma", IsinmaPaylastirmaSayfasi.Ciz);
        d.Sayfa("genel-kurul", GenelKurulSayfasi.Ciz);
        d.Sayfa("portal", PortalSayfasi.Ciz);
        d.Sayfa("islem", IslemSayfasi.Ciz);
        d.Sayfa("kiraci-devir", KiraciDevirSayfasi.Ciz);
        d.Sayfa("duyuru-gonder", DuyuruGonderSayfasi.Ciz);

        // Registers the demo loader; SdTestler then adds its own registrations through the same
        // Davranis instance.
        d.Demo(SdDemo.Yukle);
        SdTestler.Kaydet(d);
    }

    /// <summary>
    /// Always passes the record's current unit to Sd.MahsupIste. When an existing record moved
    /// between units, the old unit is passed as well. Example: a payment changed from unit 5 to
    /// unit 8 calls for 8, then for 5. A new record has null eski and triggers one call.
    /// </summary>
    private static void MahsupSonra(Uygulama app, Kayit k, Kayit? eski)
    {
        Sd.MahsupIste(app, k.Tam("bagimsiz_bolum_id"));
        if (eski is not null && eski.Tam("bagimsiz_bolum_id") != k.Tam("bagimsiz_bolum_id"))
            Sd.MahsupIste(app, eski.Tam("bagimsiz_bolum_id"));
    }

    // ----- ekran senaryoları -----
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // Each lookup picks one representative id from live data, and a 0 result means no such
        // row, so that scenario is skipped. Here the chosen account is the one with the most bank
        // movements.
        long hesap = app.Db.DegerTam("SELECT `hesap_id` FROM `banka_hareketi` GROUP BY `hesap_id` ORDER BY COUNT(*) DESC LIMIT 1");
        if (hesap != 0) yield return new EkranSenaryosu("sayfa-banka-eslestirme-hesap", "s:banka-eslestirme", new { hesap = hesap });
        // The statement page opens on the unit with the largest open debt above the 0.004
        // threshold.
        long bolum = app.Db.DegerTam("SELECT `bagimsiz_bolum_id` FROM `borc` WHERE `kalan` > 0.004 GROUP BY `bagimsiz_bolum_id` ORDER BY SUM(`kalan`) DESC LIMIT 1");
        if (bolum != 0) yield return new EkranSenaryosu("sayfa-ekstre-bolum", "s:ekstre", new { bolum = bolum });
        long site = app.Db.DegerTam("SELECT `id` FROM `site` ORDER BY `id` LIMIT 1");
        // The first site by id, opened with a gun parameter of 31.
        if (site != 0) yield return new EkranSenaryosu("sayfa-borclu-takip-site", "s:borclu-takip", new { site = site, gun = 31 });
        // The newest computed heating period, and below, the oldest already accrued one, so both
        // states of the heating page are covered.
        long donem = app.Db.DegerTam("SELECT `id` FROM `isinma_donemi` WHERE `durum` = 'hesaplandi' ORDER BY `id` DESC LIMIT 1");
        if (donem != 0) yield return new EkranSenaryosu("sayfa-isinma-paylastirma-donem", "s:isinma-paylastirma", new { id = donem });
        long donemT = app.Db.DegerTam("SELECT `id` FROM `isinma_donemi` WHERE `durum` = 'tahakkuk_edildi' ORDER BY `id` LIMIT 1");
        if (donemT != 0) yield return new EkranSenaryosu("sayfa-isinma-paylastirma-tahakkuk", "s:isinma-paylastirma", new { id = donemT });
        long kurul = app.Db.DegerTam("SELECT `id` FROM `genel_kurul` WHERE `durum` = 'yapildi' ORDER BY `id` LIMIT 1");
        // A held assembly yields four scenarios, one per wizard step, all on the same id.
        if (kurul != 0)
        {
            yield return new EkranSenaryosu("sayfa-genel-kurul-cagri", "s:genel-kurul", new { id = kurul, adim = "cagri" });
            yield return new EkranSenaryosu("sayfa-genel-kurul-hazirun", "s:genel-kurul", new { id = kurul, adim = "hazirun" });
            yield return new EkranSenaryosu("sayfa-genel-kurul-kararlar", "s:genel-kurul", new { id = kurul, adim = "kararlar" });
            yield return new EkranSenaryosu("sayfa-genel-kurul-tutanak", "s:genel-kurul", new { id = kurul, adim = "tutanak" });
        }
        long kurulP = app.Db.DegerTam("SELECT `id` FROM `genel_kurul` WHERE `durum` = 'planlandi' ORDER BY `id` LIMIT 1");
        if (kurulP != 0) yield return new EkranSenaryosu("sayfa-genel-kurul-planli", "s:genel-kurul", new { id = kurulP });
        // Needs both portal access and a linked portal user for the resident view to have an
        // identity.
        long kisi = app.Db.DegerTam("SELECT `id` FROM `kisi` WHERE `portal_erisimi` = 1 AND `portal_kullanici` IS NOT NULL ORDER BY `id` LIMIT 1");
        if (kisi != 0) yield return new EkranSenaryosu("sayfa-portal-sakin", "s:portal", new { kisi = kisi });
        long tahakkuk = app.Db.DegerTam("SELECT `id` FROM `tahakkuk` WHERE `durum` = 'taslak' ORDER BY `id` LIMIT 1");
        // Opens the generic action page on the oldest draft accrual with the onayla action.
        if (tahakkuk != 0) yield return new EkranSenaryosu("sayfa-islem-tahakkuk-onayi", "s:islem", new { v = "tahakkuk", id = tahakkuk, islem = "onayla" });
        long proje = app.Db.DegerTam("SELECT `id` FROM `isletme_projesi` WHERE `durum` = 'kesinlesti' ORDER BY `id` LIMIT 1");
        if (proje != 0) yield return new EkranSenaryosu("sayfa-toplu-tahakkuk-proje", "s:toplu-tahakkuk", new { v = "isletme_projesi", id = proje });
        long gider = app.Db.DegerTam("SELECT `id` FROM `gider` WHERE `paylastir` = 1 AND `tahakkuk_id` IS NULL ORDER BY `id` LIMIT 1");
        if (gider != 0) yield return new EkranSenaryosu("sayfa-toplu-tahakkuk-gider", "s:toplu-tahakkuk", new { v = "gider", id = gider });
        // The tenant transfer page needs a unit whose occupant and owner are both set and differ.
        long devir = app.Db.DegerTam("SELECT `id` FROM `bagimsiz_bolum` WHERE `oturan_id` IS NOT NULL AND `malik_id` IS NOT NULL AND `oturan_id` <> `malik_id` ORDER BY `id` LIMIT 1");
        if (devir != 0) yield return new EkranSenaryosu("sayfa-kiraci-devir-bolum", "s:kiraci-devir", new { id = devir });
        long duyuru = app.Db.DegerTam("SELECT `id` FROM `duyuru` ORDER BY `yayin_tarihi` DESC, `id` DESC LIMIT 1");
        if (duyuru != 0) yield return new EkranSenaryosu("sayfa-duyuru-gonder-duyuru", "s:duyuru-gonder", new { id = duyuru });
        // These three are yielded unconditionally, without parameters, so they appear even on an
        // empty database.
        yield return new EkranSenaryosu("sayfa-islem", "s:islem");
        yield return new EkranSenaryosu("sayfa-kiraci-devir", "s:kiraci-devir");
        yield return new EkranSenaryosu("sayfa-duyuru-gonder", "s:duyuru-gonder");
    }
}
