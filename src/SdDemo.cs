/*
 * Fills an empty application with one connected set of sample records for two managed buildings.
 * It covers sites, users, people and units, budgets and a general meeting, six months of expenses
 * and heating periods, and the accruals, collections and bank statement import that follow from
 * them. It also writes account transfers, notices, service requests, maintenance and
 * announcements. Yukle does everything in one pass. It keeps the ids it creates in local variables
 * and dictionaries (kisiler, bid, profil, siteKasa, siteBanka) that later steps look up, so the
 * order of the steps matters. Local functions at the end of Yukle do the inserts and sums, while
 * the static methods below only return fixed tuple tables that Yukle turns into rows. Dates travel
 * as yyyy-MM-dd strings relative to today and are compared ordinally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Veri;

namespace SiteDefter
{
    /// <summary>Örnek veri kurulumu.</summary>
    public static class SdDemo
    {
        /// <summary>
        /// Invariant culture for every date parse and format here, so the yyyy-MM-dd and yyyy-MM
        /// strings do not depend on the machine's culture and compare correctly as plain text.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Last day of a yyyy-MM period: parse the first day, add one month, step back one day, so
        /// February gives day 28 or 29 and other months 30 or 31. ParseExact throws FormatException
        /// when donem is not exactly in yyyy-MM form.
        /// </summary>
        static string AySon(string donem)
        { var ilkGun = DateTime.ParseExact(donem + "-01", "yyyy-MM-dd", Inv);
          return ilkGun.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd", Inv); }
        /// <summary>
        /// Period key in yyyy-MM form; aylar, buAy, yakitAyi and sonrakiAy all come from it, and it
        /// equals the first seven characters of any yyyy-MM-dd date in that month, which Ode relies
        /// on.
        /// </summary>
        static string Ay(DateTime t) { return t.ToString("yyyy-MM", Inv); }

        /// <summary>Ekstre tarih sütunu için tarihi kullanıcıya gösterilen biçime çevirir.</summary>
        static string EkstreTarihi(string tarih) { return Tr.TarihBicim(tarih); }

        /// <summary>
        /// Runs once, top to bottom; nothing in it looks for rows that already exist before
        /// inserting.
        /// </summary>
        public static void Yukle(Uygulama app)
        {
            // Demo is seeded here, ahead of the first Demo call, so every generated IBAN, tax
            // number, phone, amount and date offset below is drawn after the seed.
            Demo.Tohum(42);
            var db = app.Db;
            // bugun is the cut-off for the whole run: rows dated after it are skipped and payment
            // dates are clamped to it, while simdi feeds the fields that carry a time of day.
            string bugun = Tr.Bugun();
            var simdi = Saat.Simdi;

            app.AyarYaz("firma_adi", "Nilüfer Profesyonel Site Yönetimi");
            // Kullanıcılar
            long uYon    = app.KullaniciOlustur("Murat Kaya", "yonetim@demo.local", "Demo1234", "site_yoneticisi", "0532 412 18 40");
            long uMuh    = app.KullaniciOlustur("Elif Şahin", "muhasebe@demo.local", "Demo1234", "muhasebe");
            long uDen    = app.KullaniciOlustur("Nermin Aksoy", "denetim@demo.local", "Demo1234", "denetci");
            long uSaha   = app.KullaniciOlustur("Ramazan Aydın", "saha@demo.local", "Demo1234", "saha", "0535 771 20 14");
            long uSaha2  = app.KullaniciOlustur("Kemal Yurt", "teknik@demo.local", "Demo1234", "saha", "0542 318 66 09");
            // This is the only user id linked to a person record, through the portal_kullanici
            // entry in kisiEk.
            long uSakin  = app.KullaniciOlustur("Zeynep Arslan", "sakin@demo.local", "Demo1234", "sakin");
            // Steps back Day-1 days, so on day 17 this adds -16 and on day 1 it adds nothing.
            DateTime ayBasi = Saat.Bugun.AddDays(1 - Saat.Bugun.Day);   // ayın ilk günü
            string buAy = Ay(Saat.Bugun);
            var aylar = new List<string>();
            // Six periods, oldest first: i runs from 5 down to 0, so aylar[0] is five months back
            // and aylar[5] equals buAy; later code indexes up to aylar[5], so the count must stay
            // at six or more.
            for (int i = 5; i >= 0; i--) aylar.Add(Ay(ayBasi.AddMonths(-i)));
            // The budget year starts on the first day of the oldest period.
            string gulBas = aylar[0] + "-01";
            // One year forward and then one day back from gulBas, so the budget covers exactly
            // twelve months.
            string gulBit = Tr.TarihEkle(Tr.TarihEkle(gulBas, 1, "year"), -1, "day");
            // The ordinary meeting is twelve days before the budget start; its year-later date
            // becomes the manager's term end.
            string olagan = Tr.TarihEkle(gulBas, -12, "day");
            // The fuel month is the month before the budget start. The first heating period and
            // its gas bill (gYakitAyi) belong to it.
            string yakitAyi = Ay(DateTime.ParseExact(gulBas, "yyyy-MM-dd", Inv).AddMonths(-1));
            // Month after buAy; it gets an aidat accrual in advance and is the due month of the
            // second heating period.
            string sonrakiAy = Ay(ayBasi.AddMonths(1));

            // Each IBAN is used twice: once as a site's tahsilat_iban and once as the iban of that
            // site's bank account record.
            var iban1 = Demo.Iban();
            var iban2 = Demo.Iban();

            // arsa_payi_payda 1250 equals the sum of this site's arsa_payi values in Plan: 600 in
            // block A, 600 in block B and 50 for the shop. olagan.Substring(5,2) takes the MM part
            // of the yyyy-MM-dd meeting date.
            long gulId = Ekle("site", new Kayit { ["ad"]="Gül Bahçesi Sitesi", ["kod"]="GUL", ["tur"]="site", ["il"]="Bursa",
                ["ilce"]="Nilüfer", ["vkn"]=Demo.Vkn(), ["adres"]="Ataevler Mah. Gülbahçe Cad. No: 14, 16140 Nilüfer / Bursa",
                ["yonetici_adi"]="Nilüfer Profesyonel Site Yönetimi (Murat Kaya)", ["yonetici_telefon"]="0532 412 18 40",
                ["yonetici_gorev_bitis"]=Tr.TarihEkle(olagan, 1, "year"), ["denetim_kurulu"]="Nermin Aksoy (A4), İbrahim Kılıç (B3)",
                ["olagan_kurul_ayi"]=olagan.Substring(5,2), ["arsa_payi_payda"]=1250, ["aidat_vade_gunu"]=10,
                ["merkezi_isitma"]=1, ["gecikme_orani"]=5, ["gecikme_esasi"]="gunluk_basit", ["mahsup_sirasi"]="once_tazminat",
                ["tahsilat_iban"]=iban1, ["banka_adi"]="Ziraat Bankası Nilüfer Şubesi", ["hesap_sahibi"]="Gül Bahçesi Sitesi Yönetimi", ["aktif"]=1 });
            // The second site's payda 1000 matches its Plan shares (two at 90, four at 100, four
            // at 105); it differs from the first site in having no central heating, a tam_ay
            // late-fee basis and principal-first offsetting.
            long yldId = Ekle("site", new Kayit { ["ad"]="Yıldız Apartmanı", ["kod"]="YLD", ["tur"]="apartman", ["il"]="Bursa",
                ["ilce"]="Osmangazi", ["vkn"]=Demo.Vkn(), ["adres"]="Çekirge Mah. Yıldız Sok. No: 7, 16080 Osmangazi / Bursa",
                ["yonetici_adi"]="Nilüfer Profesyonel Site Yönetimi (Murat Kaya)", ["yonetici_telefon"]="0532 412 18 40",
                ["yonetici_gorev_bitis"]=Gun(22), ["denetim_kurulu"]="Hatice Çakır (D4)", ["olagan_kurul_ayi"]=olagan.Substring(5,2),
                ["arsa_payi_payda"]=1000, ["aidat_vade_gunu"]=5, ["merkezi_isitma"]=0, ["gecikme_orani"]=5, ["gecikme_esasi"]="tam_ay",
                ["mahsup_sirasi"]="once_anapara", ["tahsilat_iban"]=iban2, ["banka_adi"]="Türkiye İş Bankası Çekirge Şubesi",
                ["hesap_sahibi"]="Yıldız Apartmanı Yöneticiliği", ["aktif"]=1 });
            // The sites are read back after saving, so Sd.Vade and the kod lookups work from the
            // stored rows, not from the literals above.
            var siteler = new Dictionary<long, Kayit> { [gulId]=app.Bul("site",gulId), [yldId]=app.Bul("site",yldId) };
            // Opening balances are dated the day before the budget start, ahead of every generated
            // movement.
            string acilisTarihi = Tr.TarihEkle(gulBas, -1, "day");
            // The POS account opens at zero; card collections at the GUL site are booked to it and
            // swept to the bank account month by month.
            long hGul  = Ekle("kasa_banka", new Kayit { ["site_id"]=gulId, ["ad"]="Gül Bahçesi nakit kasası", ["tur"]="kasa", ["acilis_bakiye"]=4500, ["acilis_tarihi"]=acilisTarihi, ["aktif"]=1 });
            long hGulB = Ekle("kasa_banka", new Kayit { ["site_id"]=gulId, ["ad"]="Ziraat Bankası aidat hesabı", ["tur"]="banka", ["banka_adi"]="Ziraat Bankası", ["iban"]=iban1, ["acilis_bakiye"]=185000, ["acilis_tarihi"]=acilisTarihi, ["aktif"]=1 });
            long hGulPos = Ekle("kasa_banka", new Kayit { ["site_id"]=gulId, ["ad"]="Sanal POS (kredi kartı)", ["tur"]="pos", ["banka_adi"]="Ziraat Bankası", ["acilis_bakiye"]=0, ["acilis_tarihi"]=acilisTarihi, ["aktif"]=1 });
            long hYld  = Ekle("kasa_banka", new Kayit { ["site_id"]=yldId, ["ad"]="Yıldız Apt. nakit kasası", ["tur"]="kasa", ["acilis_bakiye"]=1200, ["acilis_tarihi"]=acilisTarihi, ["aktif"]=1 });
            long hYldB = Ekle("kasa_banka", new Kayit { ["site_id"]=yldId, ["ad"]="İş Bankası aidat hesabı", ["tur"]="banka", ["banka_adi"]="Türkiye İş Bankası", ["iban"]=iban2, ["acilis_bakiye"]=42000, ["acilis_tarihi"]=acilisTarihi, ["aktif"]=1 });
            // Cash and bank account ids per site: Gider defaults paid expenses to siteBanka, and
            // the monthly movement loop moves cash from siteKasa into siteBanka.
            var siteKasa = new Dictionary<long, long>{ {gulId,hGul}, {yldId,hYld} };
            var siteBanka = new Dictionary<long, long>{ {gulId,hGulB}, {yldId,hYldB} };

            // Extra person fields keyed by exact name; Kisi merges them with its generated fields,
            // and these values take precedence.
            var kisiEk = new Dictionary<string, Kayit>(StringComparer.Ordinal) {
                ["Zeynep Arslan"]=new Kayit{ ["eposta"]="sakin@demo.local", ["portal_erisimi"]=1, ["portal_kullanici"]=uSakin, ["kvkk_aydinlatma"]=1, ["arac_plaka"]="16 ZA 482" },
                ["Selin Erdem"]=new Kayit{ ["kayitli_ibanlar"]=Demo.Iban() },
                ["Mustafa Aydoğan"]=new Kayit{ ["kayitli_ibanlar"]=Demo.Iban() },
                ["Pınar Tunç"]=new Kayit{ ["kayitli_ibanlar"]=Demo.Iban() },
                ["Onur Yavuz"]=new Kayit{ ["kayitli_ibanlar"]=Demo.Iban() },
                ["Demir Yapı İnşaat Ltd. Şti."]=new Kayit{ ["eposta"]="muhasebe@insaat-firmasi.example", ["tebligat_adresi"]="FSM Bulvarı No: 112 Kat: 3, Nilüfer / Bursa", ["kayitli_ibanlar"]=Demo.Iban() },
                ["Recep Aksu"]=new Kayit{ ["tebligat_adresi"]="Çekirge Mah. Yıldız Sok. No: 7 D: 1, Osmangazi / Bursa" } };
            // Name to person id cache filled by Kisi; the proxy check and the request reporters
            // later look names up here, so those names must have gone through Kisi first.
            var kisiler = new Dictionary<string, long>(StringComparer.Ordinal);

            // ---------- Bağımsız bölümler ----------
            var plan = Plan(gulId, yldId);
            // Payment profile per unit id, read by the collection step in Tahakkuklar.
            var profil = new Dictionary<long, string>();
            // Unit ids keyed by site code, block and door joined with dashes; a unit without a
            // block gets an empty middle part, as in YLD--5 or GUL--1.
            var bid = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var r in plan)
            {
                // The site code (GUL or YLD) is the first part of the bid key.
                string kod = siteler[r.Site].Metin("kod");
                // An owner who appears on several Plan rows resolves to one person through the
                // kisiler cache.
                long malik = Kisi(r.Malik, "malik", r.Site);
                // Oturan decides the occupant: the literal bos leaves the unit empty (null), null
                // means the owner lives there, and any other name creates or reuses a tenant.
                long? oturan = r.Oturan == "bos" ? null : (r.Oturan != null ? Kisi(r.Oturan, "kiraci", r.Site) : malik);
                // Heated area is 86% of gross, rounded to 2 places: 95 m² gives 81.70 and 145 m²
                // gives 124.70. kiraci_giris gets a random past date only when a tenant is named.
                var veri = new Kayit {
                    ["site_id"]=r.Site, ["blok"]=r.Blok, ["kapi_no"]=r.Kapi, ["kat"]=r.Kat, ["tip"]=r.Tip,
                    ["brut_m2"]=r.Brut, ["isinma_m2"]=Sd.Yuvarla(r.Brut*0.86m,2), ["aidat_katsayi"]=1,
                    ["arsa_payi"]=r.Pay, ["malik_id"]=malik, ["oturan_id"]=oturan,
                    ["kiraci_giris"]=r.Oturan != null && r.Oturan != "bos" ? Demo.Tarih(-900,-200) : null, ["aktif"]=1 };
                // Fields from the plan row's Ek win: veri only fills keys that Ek lacks, so the
                // shop's aidat_katsayi 0.5 replaces the default 1 and A-4 keeps its muaf_oran.
                var bolum = r.Ek?.Kopya() ?? new Kayit();
                foreach (var kv in veri) if (!bolum.ContainsKey(kv.Key)) bolum[kv.Key]=kv.Value;
                long id = Ekle("bagimsiz_bolum", bolum);
                profil[id] = r.Profil;
                // The key format must match the lookups made later by IhtarGonder, the
                // son_bildirim update, the requests and the cancelled A-1 collection.
                bid[kod + "-" + (r.Blok ?? "") + "-" + r.Kapi] = id;
            }
            // Bir aile üyesi ve tüzel kişi malik adına vekil
            Ekle("kisi", new Kayit { ["ad_soyad"]="Ece Yılmaz", ["tur"]="aile_uyesi", ["site_id"]=gulId, ["telefon"]=Demo.Telefon(),
                ["notlar"]="A1 — Ahmet Yılmaz'ın eşi; acil durumda aranır.", ["kvkk_aydinlatma"]=1 });
            // These two people are inserted directly rather than through Kisi, so they never enter
            // kisiler and cannot be looked up by name later.
            Ekle("kisi", new Kayit { ["ad_soyad"]="Av. Seda Karaman", ["tur"]="vekil", ["site_id"]=gulId, ["telefon"]=Demo.SabitTelefon("224"), ["eposta"]="vekil@hukuk-burosu.example",
                ["notlar"]="Demir Yapı İnşaat Ltd. Şti. adına kurullarda vekil.", ["kvkk_aydinlatma"]=1 });

            // ---------- İşletme projeleri ----------
            long gulProje = Ekle("isletme_projesi", new Kayit { ["site_id"]=gulId, ["baslangic"]=gulBas, ["bitis"]=gulBit, ["durum"]="taslak",
                ["aciklama"]="Kapıcı, bahçıvan ve bekçi giderleri eşit (KMK m.20), diğer kalemler arsa payı oranında. Demirbaş fonu malike yazılır." }, GulProjeKalemleri());
            // Both projects use the GUL budget period gulBas..gulBit, and their line items are
            // saved as child rows through Ekle's kalemler argument.
            long yldProje = Ekle("isletme_projesi", new Kayit { ["site_id"]=yldId, ["baslangic"]=gulBas, ["bitis"]=gulBit, ["durum"]="taslak",
                ["aciklama"]="Kombili apartman; yakıt bölümlere ait. Bakım-onarım fonu malike yazılır." }, YldProjeKalemleri());

            // ---------- Olağan kat malikleri kurulu + kararlar ----------
            var katilimlar = Katilimlar();
            // One attendance row per GUL unit; units absent from Katilimlar count as katilmadi.
            var katilimci = new List<Kayit>();
            foreach (var bb in Sd.Bolumler(app, gulId, true))
            {
                // The key is block-door; the shop has no block, so its key is -1, which matches
                // the entry in Katilimlar.
                string yoklama = katilimlar.TryGetValue(bb.Metin("blok") + "-" + bb.Metin("kapi_no"), out var y) ? y : "katilmadi";
                // The proxy name depends on the owner: units of the corporate owner get the
                // lawyer, any other proxied unit gets the tenant proxy text. The lookup needs that
                // owner in kisiler, which the Plan loop guarantees.
                katilimci.Add(new Kayit {
                    ["bagimsiz_bolum_id"]=bb.Id, ["kisi_id"]=bb["malik_id"], ["katilim"]=yoklama,
                    ["vekil_adi"]=yoklama=="vekaleten" ? (bb.Tam("malik_id")==kisiler["Demir Yapı İnşaat Ltd. Şti."] ? "Av. Seda Karaman" : "Emre Polat (kiracı, vekâletname ile)") : null,
                    ["arsa_orani"]=bb.Ondalik("arsa_orani")});
            }

            // Saved with the attendance rows as children; the call is 20 days before the meeting
            // and the second session 7 days after it, both given as offsets from olagan.
            long toplanti = Ekle("genel_kurul", new Kayit { ["site_id"]=gulId, ["tur"]="olagan", ["durum"]="yapildi",
                ["toplanti_tarihi"]=olagan+" 19:30:00", ["ikinci_toplanti_tarihi"]=Tr.TarihEkle(olagan,7,"day")+" 19:30:00",
                ["yer"]="Site sosyal tesis toplantı salonu", ["gundem"]="Açılış ve divan kurulu seçimi\nYönetici faaliyet ve hesap raporunun okunması, denetim raporu\nYönetimin ibrası\nYeni dönem işletme projesinin görüşülmesi ve onayı\nYönetici ve denetim kurulunun seçimi\nÇatı yalıtımı (faydalı yenilik) yapılması\nDilek ve temenniler",
                ["cagri_tarihi"]=Tr.TarihEkle(olagan,-20,"day"), ["cagri_yontemi"]="imza_karsiligi", ["oturum"]="birinci",
                ["divan_baskani"]="Selin Erdem", ["yazman"]="İbrahim Kılıç"}, katilimci);
            // In every decision the yes, no and abstain votes add up to 13, the number of units
            // marked asaleten or vekaleten in Katilimlar (10 in person, 3 by proxy).
            var kararlar = Kararlar(gulProje);
            // Decision book pages run on consecutively from 24, one page per decision.
            for (int i=0;i<kararlar.Length;i++)
            { var k=kararlar[i];
              Ekle("kurul_karar", new Kayit { ["genel_kurul_id"]=toplanti, ["gundem_no"]=k.No, ["konu"]=k.Konu, ["gereken_cogunluk"]=k.Gereken,
                  ["kabul_sayi"]=k.Kabul, ["red_sayi"]=k.Red, ["cekimser_sayi"]=k.Cekimser, ["kabul_arsa_orani"]=k.Oran, ["karar_metni"]=k.Metin,
                  ["isletme_projesi_id"]=k.Proje, ["karar_defteri_sayfa"]=24+i }); }
            // Projeyi tebliğ edildi durumuna taşı.
            app.Kaydet("isletme_projesi", new Kayit{ ["durum"]="teblig_edildi", ["teblig_tarihi"]=Tr.TarihEkle(olagan,3,"day"), ["teblig_yontemi"]="imza_karsiligi" }, gulProje, null, KaydetSecenek.SessizSecenek);
            // Yıldız Apt. projesi de tebliğ edilmiş olsun
            app.Kaydet("isletme_projesi", new Kayit{ ["durum"]="teblig_edildi", ["teblig_tarihi"]=Tr.TarihEkle(gulBas,-8,"day"), ["teblig_yontemi"]="taahhutlu_posta" }, yldProje, null, KaydetSecenek.SessizSecenek);

            // Yıldız Apt. için planlanan olağanüstü kurul
            Ekle("genel_kurul", new Kayit { ["site_id"]=yldId, ["tur"]="olaganustu", ["durum"]="planlandi",
                ["toplanti_tarihi"]=Gun(20)+" 20:00:00", ["ikinci_toplanti_tarihi"]=Gun(27)+" 20:00:00",
                ["yer"]="Apartman giriş holü", ["gundem"]="Açılış ve divan kurulu seçimi\nDış cephe mantolama ve çatı onarımı tekliflerinin görüşülmesi\nOnarım için ek bütçe ve taksitlendirme\nDilek ve temenniler" });

            // ---------- Aylık giderler ----------
            var giderPlani = GiderPlani(gulId, yldId);
            // Supplier name to tax number, so every invoice from one supplier carries the same
            // generated number across months and sites; Gider fills it on first use.
            var tedarikciVkn = new Dictionary<string,string>(StringComparer.Ordinal);
            foreach (var kv in giderPlani)
            {
                long sid = kv.Key; var kalemler = kv.Value;
                // k walks aylar oldest first; only the last index is the current month.
                for (int k=0;k<aylar.Count;k++)
                {
                    string donem = aylar[k];
                    bool buAyMi = k==aylar.Count-1;
                    foreach (var kalem in kalemler)
                    {
                        // Salary-type items (son) fall on the period's last day and invoices on a
                        // random day from 5 to 20, padded to two digits so the result stays in
                        // yyyy-MM-dd form.
                        string tarih = kalem.Gun=="son" ? AySon(donem) : donem+"-"+Demo.Sayi(5,20).ToString("00",Inv);
                        // Dates after today are skipped, and ordinal comparison suffices because
                        // both sides are yyyy-MM-dd; in the current month this drops the month-end
                        // items unless today is the last day.
                        if (string.CompareOrdinal(tarih,bugun)>0) continue;
                        // Every item dated in the current month stays unpaid, and so does the
                        // previous month's elevator invoice at the YLD site; all other items are
                        // paid.
                        bool odenmemis = buAyMi || (!buAyMi && k==aylar.Count-2 && sid==yldId && kalem.Gider=="asansor");
                        // The amount varies by a random factor from -6% to +9% (three decimals)
                        // and is then rounded, so a 28,000 base with +0.035 becomes 28,980.00. The
                        // due date is 26 days out for sgk_vergi and 12 days out for the rest.
                        var gider = new Kayit { ["tarih"]=tarih, ["gider_kalemi"]=kalem.Gider, ["tedarikci"]=kalem.Tedarikci, ["aciklama"]=kalem.Aciklama+" — "+Sd.DonemAdi(donem),
                            ["tutar"]=Sd.Yuvarla(kalem.Tutar*(1+Demo.Ondalik(-0.06m,0.09m,3)),2), ["kdv_orani"]=kalem.Kdv,
                            ["odeme_durumu"]= odenmemis ? "odenecek" : "odendi",
                            ["vade"]= Tr.TarihEkle(tarih, kalem.Gider=="sgk_vergi"?26:12, "day") };
                        // Unpaid expenses get an explicit null payment date.
                        if (odenmemis) gider["odeme_tarihi"] = null;
                        else
                        {
                            // Payment falls 1 to 9 days after the invoice date but is clamped to
                            // today, so no paid expense carries a future payment date.
                            string odeme = Tr.TarihEkle(tarih,(int)Demo.Sayi(1,9),"day");
                            gider["odeme_tarihi"] = string.CompareOrdinal(bugun, odeme) < 0 ? bugun : odeme;
                        }
                        Gider(sid, gider);
                    }
                }
            }
            // This yearly insurance cost of 16,400 is the same figure as the insurance entry's
            // cost in Bakimlar.
            Gider(gulId, new Kayit { ["tarih"]=aylar[0]+"-04", ["gider_kalemi"]="sigorta", ["tedarikci"]="Anadolu Sigorta", ["aciklama"]="Bina ve ortak alan sigortası poliçesi (1 yıl)", ["tutar"]=16400, ["kdv_orani"]=0, ["odeme_durumu"]="odendi", ["odeme_tarihi"]=aylar[0]+"-06" });
            // One-off roof repair at the YLD site in aylar[3], paid four days after the invoice.
            Gider(yldId, new Kayit { ["tarih"]=aylar[3]+"-14", ["gider_kalemi"]="onarim", ["tedarikci"]="Usta Yapı Çatı ve İzolasyon", ["aciklama"]="Çatı kiremit aktarma ve baca onarımı (fondan)", ["tutar"]=9000, ["kdv_orani"]=20, ["odeme_durumu"]="odendi", ["odeme_tarihi"]=aylar[3]+"-18" });
            // The fuel-month gas bill is dated 3 days after that month ends and paid 12 days
            // after. The first heating period points to it through gYakitAyi.
            long gYakitAyi = Gider(gulId, new Kayit { ["tarih"]=Tr.TarihEkle(AySon(yakitAyi),3,"day"), ["gider_kalemi"]="dogalgaz", ["tedarikci"]="Bursagaz", ["aciklama"]=Sd.DonemAdi(yakitAyi)+" merkezi kazan doğalgaz faturası", ["tutar"]=80000, ["kdv_orani"]=20, ["odeme_durumu"]="odendi", ["odeme_tarihi"]=Tr.TarihEkle(AySon(yakitAyi),12,"day") });
            // Current-month gas bill, left unpaid: 32,000 plus 20% VAT is 38,400, the yakit_tutari
            // of the second heating period, which points to it through gBuAy.
            long gBuAy = Gider(gulId, new Kayit { ["tarih"]=Gun(-2), ["gider_kalemi"]="dogalgaz", ["tedarikci"]="Bursagaz", ["aciklama"]=Sd.DonemAdi(buAy)+" ilk yarı doğalgaz faturası", ["tutar"]=32000, ["kdv_orani"]=20, ["odeme_durumu"]="odenecek", ["vade"]=Gun(2) });
            // Flagged for distribution by arsa payı to owners; Tahakkuklar later spreads this
            // expense's stored toplam over the GUL units.
            long hidrofor = Gider(gulId, new Kayit { ["tarih"]=aylar[2]+"-21", ["gider_kalemi"]="demirbas", ["tedarikci"]="Bursa Pompa Teknik", ["aciklama"]="Hidrofor pompası değişimi (2 adet, kurul kararı)", ["tutar"]=20000, ["kdv_orani"]=20, ["odeme_durumu"]="odendi", ["odeme_tarihi"]=aylar[2]+"-25", ["paylastir"]=1, ["dagitim"]="arsa_payi", ["borclu_tipi"]="malik" });
            // Carries the same owner distribution flags as the pump expense, but Tahakkuklar
            // creates no accrual for it.
            Gider(gulId, new Kayit { ["tarih"]=Gun(-6), ["gider_kalemi"]="onarim", ["tedarikci"]="Uzman Çatı İzolasyon", ["aciklama"]="A blok çatı oluğu ve dere onarımı", ["tutar"]=12500, ["kdv_orani"]=20, ["odeme_durumu"]="odenecek", ["vade"]=Gun(12), ["paylastir"]=1, ["dagitim"]="arsa_payi", ["borclu_tipi"]="malik" });

            // ---------- Isınma dönemi + ölçüm okumaları ----------
            var gulBolumler = Sd.Bolumler(app, gulId, true);
            // Unit rows by id, which Tahakkuklar uses to map each stored reading back to its unit.
            var bolumIndex = gulBolumler.ToDictionary(b => b.Id);
            // yakit_tutari 96,000 is the 80,000 fuel-month bill plus 20% VAT; ortak_oran 30 is the
            // common part of the 70/30 split, and the readings range from 650 to 2300.
            var isinma1 = Ekle("isinma_donemi", new Kayit { ["site_id"]=gulId, ["donem_adi"]=Sd.DonemAdi(yakitAyi)+" yakıtı",
                ["baslangic"]=yakitAyi+"-01", ["bitis"]=AySon(yakitAyi), ["gider_id"]=gYakitAyi,
                ["yakit_tutari"]=96000, ["ortak_oran"]=30, ["okunamayan_katsayi"]=1, ["vade_tarihi"]=Sd.Vade(siteler[gulId], aylar[0]) },
                Okumalar(650m, 2300m));
            // The second period runs from the month start to three days ago with readings from 120
            // to 520; no accrual is made for it here.
            Ekle("isinma_donemi", new Kayit { ["site_id"]=gulId, ["donem_adi"]=Sd.DonemAdi(buAy)+" yakıtı (ilk yarı)",
                ["baslangic"]=buAy+"-01", ["bitis"]=Gun(-3), ["gider_id"]=gBuAy, ["yakit_tutari"]=38400, ["ortak_oran"]=30,
                ["okunamayan_katsayi"]=1, ["vade_tarihi"]=Sd.Vade(siteler[gulId], sonrakiAy) },
                Okumalar(120m, 520m));

            // ---------- Tahakkuk, tahsilat ve banka ekstresi içe aktarımı ----------
            var ekstre = new List<string[]>();
            // Accruals and collections run inside Sd.TopluMahsup. Tahakkuklar also appends
            // current-month GUL transfers to ekstre, so the list must exist before this call and
            // is only sorted and imported afterwards.
            Sd.TopluMahsup(app, Tahakkuklar);
            // Sd.SablonTahmin uses these header names to choose the import template.
            var baslik = new[]{ "İşlem Tarihi", "Açıklama", "Tutar", "Karşı Taraf", "Karşı IBAN", "Dekont No" };
            // Four fixed statement lines: a 9,000 rent credit dated four days ago (also booked as
            // income in the monthly loop), an AIDAT credit with no matching unit text, and two
            // debits written with a leading minus.
            ekstre.Add(new[]{ EkstreTarihi(Gun(-4)), "TURKCELL ILETISIM BAZ ISTASYONU KIRA BEDELI",Sd.Tutar(9000m), "TURKCELL ILETISIM HIZMETLERI AS",Demo.Iban(),"DK"+Demo.Sayi(1000000,9999999).ToString(Inv) });
            ekstre.Add(new[]{ EkstreTarihi(Gun(-3)), "AIDAT",Sd.Tutar(2500m), "SERDAR KAYA", Demo.Iban(),"DK"+Demo.Sayi(1000000,9999999).ToString(Inv) });
            ekstre.Add(new[]{ EkstreTarihi(Gun(-5)), "UEDAS OTOMATIK FATURA ODEMESI","-"+Sd.Tutar(5712.4m), "ULUDAG ELEKTRIK DAGITIM AS","","DK"+Demo.Sayi(1000000,9999999).ToString(Inv) });
            ekstre.Add(new[]{ EkstreTarihi(Gun(-1)), "HESAP ISLETIM UCRETI","-"+Sd.Tutar(125m),"","","DK"+Demo.Sayi(1000000,9999999).ToString(Inv) });
            // EkstreTarihi produces display dates that do not sort as text; SiralamaTarihi
            // reverses their dotted parts so an ordinal sort runs by year, then month, then day.
            var siraliEkstre=ekstre.OrderBy(s=>SiralamaTarihi(s[0]), StringComparer.Ordinal).ToList();
            // The header row goes first, followed by the sorted lines.
            var satirlar=new List<IReadOnlyList<string>>{ baslik }; satirlar.AddRange(siraliEkstre);
            // All lines are imported into the GUL bank account.
            Sd.EkstreAktar(app, hGulB, satirlar, Sd.SablonTahmin(baslik));
            // Eşik ve üzeri puanla eşleşen öneriler tahsil edilmiş olsun (banka hareketi üzerinden)
            long otoEsik = app.SektorAyarTam("eslesme_oto_esik", 80);
            // The threshold comes from the sector setting, with 80 passed as the fallback;
            // suggestions scoring at or above it become collections in date order, then id order.
            foreach (var h in db.Satirlar("SELECT * FROM `banka_hareketi` WHERE `eslesme_durumu` = 'oneri' AND `eslesme_puani` >= ? ORDER BY `tarih`, `id`", otoEsik))
                Sd.HareketiTahsilEt(app, h.Id, h.Tam("eslesen_bolum_id"));
            // The rent line is set aside because the same rent is recorded as diger_gelir in the
            // monthly movement loop, so it is not also taken as a collection.
            db.Sorgu("UPDATE `banka_hareketi` SET `eslesme_durumu` = 'yok_sayildi', `eslesme_nedeni` = 'Baz istasyonu kirası: diğer gelir olarak işlendi' WHERE `aciklama` LIKE ?","%BAZ ISTASYONU%");
            // Only the YLD bank account gets statement dates: the last statement 12 days ago and
            // the next one 5 days ago.
            db.Guncelle("kasa_banka", new Kayit{ ["son_ekstre_tarihi"]=Gun(-12), ["sonraki_ekstre"]=Gun(-5)}, hYldB);

            // ---------- Hesap hareketleri (bankaya yatırma, POS aktarımı, banka ücreti, kira geliri) ----------
            foreach (var ay in aylar)
            {
                foreach (long sid in new[]{gulId,yldId})
                {
                    // Deposits are dated on the month's last day and skipped while that day is
                    // still ahead, so the current month normally gets none.
                    string yatirim = AySon(ay);
                    if (string.CompareOrdinal(yatirim,bugun)>0) continue;
                    long nakitHesap = siteKasa[sid];
                    // Sums the month's non-cancelled collections booked to this site's cash
                    // account.
                    var toplam = db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `hesap_id` = ? AND `iptal` = 0 AND `tarih` >= ? AND `tarih` <= ?", nakitHesap, ay+"-01", yatirim);
                    // Only whole hundreds go to the bank: 12,345.67 in cash gives a 12,300 deposit
                    // and leaves 45.67 in the till.
                    decimal tut = Math.Floor(toplam/100m)*100m;
                    if (tut>0m) Ekle("hesap_hareketi", new Kayit{ ["tarih"]=yatirim, ["tur"]="virman", ["tutar"]=tut, ["kaynak_hesap_id"]=nakitHesap,
                        ["hedef_hesap_id"]=siteBanka[sid], ["aciklama"]=Sd.DonemAdi(ay)+" nakit tahsilatlarının bankaya yatırılması", ["belge_no"]="YTR-"+ay.Replace("-","") });
                    if (sid==gulId)
                    {
                        // Card collections at GUL sit in the POS account, and the month's full
                        // total, rounded to 2 places, is swept into the bank account.
                        var pos = db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `hesap_id` = ? AND `iptal` = 0 AND `tarih` >= ? AND `tarih` <= ?", hGulPos, ay+"-01", yatirim);
                        if (pos>0m) Ekle("hesap_hareketi", new Kayit{ ["tarih"]=yatirim, ["tur"]="virman", ["tutar"]=Sd.Yuvarla(pos,2), ["kaynak_hesap_id"]=hGulPos,
                            ["hedef_hesap_id"]=hGulB, ["aciklama"]=Sd.DonemAdi(ay)+" sanal POS tahsilatlarının hesaba aktarılması", ["belge_no"]="POS-"+ay.Replace("-","") });
                    }
                    // Monthly account fee on the same month-end date: 125 at GUL and 95 at YLD.
                    Ekle("hesap_hareketi", new Kayit{ ["tarih"]=yatirim, ["tur"]="diger_cikis", ["tutar"]=sid==gulId?125:95, ["kaynak_hesap_id"]=siteBanka[sid], ["aciklama"]="Banka hesap işletim ücreti — "+Sd.DonemAdi(ay) });
                }
                // Çatı baz istasyonu kirası
                string kiraTarih = ay==buAy ? Gun(-4) : ay+"-05";
                // This continue only skips a rent dated in the future; both sites' movements for
                // the month have already been written.
                if (string.CompareOrdinal(kiraTarih,bugun)>0) continue;
                // The current month's rent is dated four days ago with 9,000, the same date and
                // amount as the fixed statement line.
                Ekle("hesap_hareketi", new Kayit{ ["tarih"]=kiraTarih, ["tur"]="diger_gelir", ["tutar"]=9000, ["hedef_hesap_id"]=hGulB, ["aciklama"]="Çatı baz istasyonu kira geliri (Turkcell) — "+Sd.DonemAdi(ay), ["belge_no"]="KRA-"+ay.Replace("-","") });
            }

            // ---------- İhtarlar ve son bildirimler ----------
            Sd.TopluMahsup(app, IhtarGonder);
            // Open, overdue debts of the two units with the borclu profile (GUL-B-5 and YLD--5)
            // get a last-notice time five days back. kalan above 0.004 treats any remainder under
            // half a kuruş as settled.
            db.Sorgu("UPDATE `borc` SET `son_bildirim` = ? WHERE `bagimsiz_bolum_id` IN (?, ?) AND `kalan` > 0.004 AND `vade_tarihi` < ?",
                simdi.AddDays(-5).ToString("yyyy-MM-dd HH:mm:ss", Inv), bid["GUL-B-5"], bid["YLD--5"], bugun);

            // ---------- Talepler, bakım takvimi ve duyurular ----------
            foreach (var t in Talepler(gulId, yldId, uSaha, uSaha2))
            {
                // Acilis counts hours before now.
                string acilis = SaatOnce(t.Acilis);
                string kapanis = null;
                // Completed requests close 6 to 60 hours after opening, but h is capped at
                // Acilis-1, so closing is never later than one hour ago; a request opened 130
                // hours ago closes at most 129 hours after opening.
                if (t.Durum=="tamamlandi") { double h = Math.Min(t.Acilis-1, Demo.Sayi(6,60)); kapanis = DateTime.ParseExact(acilis,"yyyy-MM-dd HH:mm:ss",Inv).AddSeconds((long)(h*3600)).ToString("yyyy-MM-dd HH:mm:ss",Inv); }
                // Blok holds a full bid key such as GUL-A-8 and Bildiren a person name; the
                // dictionary lookups throw if either is missing.
                Ekle("talep", new Kayit { ["site_id"]=t.Site, ["acilis"]=acilis, ["kaynak"]=t.Kaynak,
                    ["bagimsiz_bolum_id"]=t.Blok!=null ? bid[t.Blok] : null, ["kisi_id"]=t.Bildiren!=null ? kisiler[t.Bildiren] : null,
                    ["konum"]=t.Konum, ["kategori"]=t.Kategori, ["oncelik"]=t.Oncelik, ["aciklama"]=t.Aciklama, ["atanan"]=t.Atanan,
                    ["durum"]=t.Durum, ["kapanis"]=kapanis, ["maliyet"]=t.Maliyet, ["memnuniyet"]=t.Memnuniyet, ["cozum_notu"]=t.Sonuc });
            }
            // GunOnce is a negative day offset, so son_yapilma always lies in the past; Gun is
            // passed in so the tuples can build contract end dates.
            foreach (var b in Bakimlar(gulId, yldId, uSaha, uSaha2, Gun))
                Ekle("periyodik_bakim", new Kayit { ["site_id"]=b.Site, ["ekipman_turu"]=b.Tur, ["ekipman_adi"]=b.Adi, ["firma"]=b.Firma, ["firma_telefon"]=Demo.SabitTelefon("224"), ["sorumlu"]=b.Sorumlu,
                    ["son_yapilma"]=Gun(b.GunOnce), ["periyot_gun"]=b.Periyot, ["asansor_etiketi"]=b.Etiket, ["sozlesme_bitis"]=b.Bitis,
                    ["maliyet"]=b.Maliyet, ["sonuc_notu"]=b.Not, ["aktif"]=1 });
            // YayinGun and BitisGun are day offsets from today; the water-outage notice ends five
            // days ago and is already expired.
            foreach (var d in Duyurular(gulId, yldId, Gun))
                Ekle("duyuru", new Kayit { ["site_id"]=d.Site, ["baslik"]=d.Baslik, ["metin"]=d.Metin, ["yayin_tarihi"]=Gun(d.YayinGun), ["bitis_tarihi"]=Gun(d.BitisGun), ["sabitle"]=d.Sabit, ["hedef"]=d.Hedef, ["hedef_blok"]=d.HedefBlok, ["kanal"]=d.Kanal });

            // ===================== Yardımcılar =====================

            string Gun(int n) => Tr.TarihEkle(bugun, n, "day");

            // Converts hours to whole seconds, rounding halves away from zero: 2.5 hours gives
            // 9000 seconds before simdi.
            string SaatOnce(double saat) =>
                simdi.AddSeconds(-(long)Math.Round(saat * 3600d, MidpointRounding.AwayFromZero)).ToString("yyyy-MM-dd HH:mm:ss", Inv);

            // Every insert here passes a null id and the silent option, with child rows turned
            // into a list (null when there are none). Local functions may be called above their
            // declaration, but each variable they capture must be definitely assigned at the call;
            // moving Gider above tedarikciVkn, for example, does not compile.
            long Ekle(string tablo, Kayit veri, IEnumerable<Kayit> kalemler = null) =>
                app.Kaydet(tablo, veri, null, kalemler != null ? kalemler.ToList() : null, KaydetSecenek.SessizSecenek);

            // Returns the cached id for a name already seen, so repeated owners and later lookups
            // by name map to one record; the tur and siteId of the first call stick.
            long Kisi(string ad, string tur, long siteId)
            {
                if (kisiler.TryGetValue(ad, out long varOlan)) return varOlan;
                // Names containing Ltd. or Market count as legal entities and get no tckn.
                bool tuzel = ad.Contains("Ltd.", StringComparison.Ordinal) || ad.Contains("Market", StringComparison.Ordinal);
                var p = new Kayit { ["ad_soyad"]=ad, ["tur"]=tur, ["site_id"]=siteId };
                p["tckn"] = tuzel ? null : Demo.Tckn();
                p["telefon"] = Demo.Telefon();
                p["eposta"] = Demo.Eposta(ad);
                // Consent, portal and plate fields are random per person; kisiEk entries override
                // them.
                p["kvkk_aydinlatma"] = Demo.Olasilik(85) ? 1 : 0;
                p["whatsapp_bildirim"] = 1;
                p["ticari_ileti_onay"] = Demo.Olasilik(30) ? 1 : 0;
                p["portal_erisimi"] = Demo.Olasilik(40) ? 1 : 0;
                p["arac_plaka"] = Demo.Olasilik(60) ? Demo.Plaka("16") : null;
                // kisiEk fields take precedence: the generated values fill only keys the extra
                // record lacks.
                var kisiVeri = kisiEk.TryGetValue(ad, out var ek) ? ek.Kopya() : new Kayit();
                foreach (var kv in p) if (!kisiVeri.ContainsKey(kv.Key)) kisiVeri[kv.Key] = kv.Value;
                // The assignment caches the new id and returns it in one step.
                return kisiler[ad] = Ekle("kisi", kisiVeri);
            }

            long Gider(long siteId, Kayit veri)
            {
                string tedarikci = veri.Metin("tedarikci");
                // Supplier tax numbers are skipped for names containing '(' and for the exact name
                // SGK; a tedarikci_vkn already on the record is kept.
                if (!tedarikci.Contains('(', StringComparison.Ordinal) && tedarikci != "SGK")
                {
                    // A supplier's first invoice draws its number, and later invoices reuse it.
                    if (!tedarikciVkn.ContainsKey(tedarikci)) tedarikciVkn[tedarikci] = Demo.Vkn();
                    if (!veri.Var("tedarikci_vkn")) veri["tedarikci_vkn"] = tedarikciVkn[tedarikci];
                }
                // Paid expenses with no account are charged to the site's bank account.
                if (veri.Metin("odeme_durumu") == "odendi" && !veri.Var("hesap_id")) veri["hesap_id"] = siteBanka[siteId];
                // belge_no defaults to GIB, then the current year, then a nine-digit random
                // number; site_id and belge_no are only filled when absent.
                var varsayilan = new Kayit { ["site_id"]=siteId,
                    ["belge_no"]="GIB" + Saat.Simdi.Year.ToString(Inv) + Demo.Sayi(100000000,999999999).ToString(Inv) };
                foreach (var kv in varsayilan) if (!veri.ContainsKey(kv.Key)) veri[kv.Key] = kv.Value;
                return Ekle("gider", veri);
            }

            // One reading per GUL unit, in gulBolumler order.
            List<Kayit> Okumalar(decimal alt, decimal ust)
            {
                var liste = new List<Kayit>();
                foreach (var bolum in gulBolumler)
                {
                    // Unit A-5 is flagged unreadable and, like empty units, gets 0; every other
                    // unit gets a random value between alt and ust with one decimal.
                    bool okunamadi = bolum.Metin("blok") == "A" && bolum.Metin("kapi_no") == "5";
                    bool bos = bolum.Bos("oturan_id");
                    liste.Add(new Kayit { ["bagimsiz_bolum_id"]=bolum.Id, ["isinma_m2"]=bolum.Ondalik("isinma_m2"),
                        ["birim"]=okunamadi || bos ? 0m : Demo.Ondalik(alt, ust, 1), ["okunamadi"]=okunamadi ? 1 : 0 });
                }
                return liste;
            }

            // Sums tutar, not the remaining balance, of a unit's debts whose due date falls
            // between bas and bit, rounded to 2 places.
            decimal BorcToplam(long bolumId, string bas, string bit, long? kisiId)
            {
                string sql = "SELECT COALESCE(SUM(`tutar`),0) FROM `borc` WHERE `bagimsiz_bolum_id` = ? AND `vade_tarihi` >= ? AND `vade_tarihi` <= ?";
                var parametreler = new List<object>{ bolumId, bas, bit };
                // The person filter applies only for a positive id; a null kisiId makes the lifted
                // comparison false, so the filter is left out.
                if (kisiId > 0) { sql += " AND `kisi_id` = ?"; parametreler.Add(kisiId.Value); }
                return Sd.Yuvarla(db.DegerOndalik(sql, parametreler.ToArray()), 2);
            }

            void IhtarGonder()
            {
                // Targets unit GUL-A-5 only: its debts still open and due more than 60 days ago
                // are marked as warned, with a warning date 15 days ago.
                foreach (long borcId in db.KolonTam("SELECT `id` FROM `borc` WHERE `bagimsiz_bolum_id` = ? AND `kalan` > 0.004 AND `vade_tarihi` < ?", bid["GUL-A-5"], Gun(-60)))
                    app.Kaydet("borc", new Kayit{ ["icra_durumu"]="ihtar_gonderildi", ["ihtar_tarihi"]=Gun(-15) }, borcId, null, KaydetSecenek.SessizSecenek);
            }

            // Runs inside Sd.TopluMahsup; the order inside matters, because the collection step
            // sums debts created by the accruals above it.
            void Tahakkuklar()
            {
                // Isınma payları
                var isinmaDonemi = db.Satir("SELECT * FROM `isinma_donemi` WHERE `id` = ?", isinma1);
                // toplam_pay, ortak_pay and tuketim_pay are read back from the stored readings
                // rather than computed here.
                var isinmaSatirlari = new List<Sd.TahakkukSatiri>();
                foreach (var okuma in db.Satirlar("SELECT * FROM `isinma_okuma` WHERE `isinma_donemi_id` = ? ORDER BY `id`", isinma1))
                {
                    var bolum = bolumIndex[okuma.Tam("bagimsiz_bolum_id")];
                    // PayOrani is the unit's share of the fuel total in percent, to 4 places:
                    // 4,800 of 96,000 gives 5.0000.
                    isinmaSatirlari.Add(new Sd.TahakkukSatiri {
                        Anahtar = bolum.Id.ToString(Inv) + "_kullanici", Bolum = bolum, BorcluTipi = "kullanici",
                        KisiId = Sd.BorcluKisi(bolum, "kullanici"),
                        PayOrani = Sd.Yuvarla(okuma.Ondalik("toplam_pay") / isinmaDonemi.Ondalik("yakit_tutari") * 100m, 4),
                        Tutar = okuma.Ondalik("toplam_pay"),
                        Aciklama = isinmaDonemi.Metin("donem_adi") + " ısınma payı (ortak " + Sd.Tutar(okuma.Ondalik("ortak_pay")) + " + tüketim " + Sd.Tutar(okuma.Ondalik("tuketim_pay")) + ")" });
                }
                // donem is the first seven characters of the period end, that is, the fuel month
                // in yyyy-MM form.
                Sd.TahakkukOlustur(app, new Kayit { ["site_id"]=gulId, ["donem"]=Sd.Gun10(isinmaDonemi.Metin("bitis")).Substring(0,7), ["tur"]="yakit",
                    ["aciklama"]=isinmaDonemi.Metin("donem_adi")+" ısınma gideri (70/30)", ["vade_tarihi"]=isinmaDonemi["vade_tarihi"], ["dagitim"]="isinma",
                    ["borclu_tipi"]="kullanici", ["kaynak"]="isinma_donemi", ["isinma_donemi_id"]=isinma1 }, isinmaSatirlari, true);

                // Aylık aidatlar
                foreach (var (siteId, projeId) in new[]{ (gulId, gulProje), (yldId, yldProje) })
                {
                    // Projects are read back here, so SatirlarProjeden sees their stored state
                    // after delivery.
                    var proje = app.Bul("isletme_projesi", projeId);
                    var bolumler = Sd.Bolumler(app, siteId, true);
                    foreach (string ay in aylar)
                        Sd.TahakkukOlustur(app, new Kayit { ["site_id"]=siteId, ["donem"]=ay, ["tur"]="aidat", ["aciklama"]=Sd.DonemAdi(ay)+" aidatı",
                            ["vade_tarihi"]=Sd.Vade(siteler[siteId], ay), ["dagitim"]="proje", ["borclu_tipi"]="karisik", ["kaynak"]="isletme_projesi", ["isletme_projesi_id"]=projeId },
                            Sd.SatirlarProjeden(app, proje, bolumler, ay), true);
                }
                var gulProjeKaydi = app.Bul("isletme_projesi", gulProje);
                // Next month's GUL aidat is accrued in advance; it is the only accrual in this
                // method passed false as the last argument.
                Sd.TahakkukOlustur(app, new Kayit { ["site_id"]=gulId, ["donem"]=sonrakiAy, ["tur"]="aidat", ["aciklama"]=Sd.DonemAdi(sonrakiAy)+" aidatı",
                    ["vade_tarihi"]=Sd.Vade(siteler[gulId], sonrakiAy), ["dagitim"]="proje", ["borclu_tipi"]="karisik", ["kaynak"]="isletme_projesi", ["isletme_projesi_id"]=gulProje },
                    Sd.SatirlarProjeden(app, gulProjeKaydi, Sd.Bolumler(app, gulId, true), sonrakiAy), false);

                // Hidrofor gideri malik payı
                var hidroforGider = app.Bul("gider", hidrofor);
                // The pump expense's owner share is accrued in aylar[3] from the expense's stored
                // toplam, spread by arsa_payi to owners and run inside Sd.Bayrakla under the
                // gider_tahakkuk key.
                Sd.Bayrakla<long>("gider_tahakkuk", () => Sd.TahakkukOlustur(app, new Kayit { ["site_id"]=gulId, ["donem"]=aylar[3], ["tur"]="demirbas",
                    ["aciklama"]="Hidrofor pompası değişimi (malik payı)", ["vade_tarihi"]=Sd.Vade(siteler[gulId], aylar[3]), ["dagitim"]="arsa_payi",
                    ["borclu_tipi"]="malik", ["kaynak"]="gider", ["gider_id"]=hidrofor },
                    Sd.SatirlarDagitarak(Sd.Bolumler(app, gulId, true), hidroforGider.Ondalik("toplam"), "arsa_payi", "malik", "Hidrofor pompası değişimi (malik payı)"), true));
                // A one-off 350 charge on GUL-B-7 is written straight into borc, outside
                // TahakkukOlustur.
                Ekle("borc", new Kayit { ["bagimsiz_bolum_id"]=bid["GUL-B-7"], ["borclu_tipi"]="kullanici", ["tur"]="diger",
                    ["aciklama"]="Kayıp otopark / kartlı geçiş kartı bedeli", ["tutar"]=350, ["vade_tarihi"]=Gun(-12) });

                // Ödeme profillerine göre tahsilatlar
                int sayac = 0;
                // Last aylar index, used to clamp the three-month advance window.
                int sonAy = aylar.Count - 1;
                // Units in id order, which is the Plan insertion order.
                foreach (var b in db.Satirlar("SELECT * FROM `bagimsiz_bolum` ORDER BY `id`"))
                {
                    long bolumId = b.Id;
                    var site = siteler[b.Tam("site_id")];
                    // Every Plan unit has a profile; duzenli is only the fallback.
                    string tip = profil.TryGetValue(bolumId, out var pr) ? pr : "duzenli";
                    // kullanim is read from the stored unit: when it is kiracida, the tenant pays
                    // per person; otherwise the owner pays for the unit.
                    bool kiracida = b.Metin("kullanim") == "kiracida";
                    long odeyen = kiracida ? b.Tam("oturan_id") : b.Tam("malik_id");
                    string kapsam = kiracida ? "kisi" : "bolum";
                    for (int i = 0; i < aylar.Count; i++)
                    {
                        string ay = aylar[i];
                        string vade = Sd.Vade(site, ay);
                        string donemAdi = Sd.DonemAdi(ay);
                        // The month's total covers debts due inside that month; for tenant-paid
                        // units only the tenant's debts count, leaving owner-share debts to the
                        // separate owner payments below.
                        decimal borc = BorcToplam(bolumId, ay + "-01", AySon(ay), kiracida ? odeyen : null);
                        // Each case ends in continue, which moves the for loop to the next month
                        // and skips the regular payment after the switch.
                        switch (tip)
                        {
                            // Late payers pay the full month 22 to 38 days after the due date; Ode
                            // drops those that would fall after today.
                            case "gec":
                                Ode(b, odeyen, kapsam, Tr.TarihEkle(vade, (int)Demo.Sayi(22,38), "day"), borc, donemAdi + " aidatı (gecikmeli)");
                                continue;
                            // Debtors pay only months 0 and 1 and then stop, leaving four months
                            // open.
                            case "borclu":
                                if (i >= 2) continue;
                                Ode(b, odeyen, kapsam, Tr.TarihEkle(vade, (int)Demo.Sayi(-3,9), "day"), borc, donemAdi + " aidatı");
                                continue;
                            // Advance payers pay at i=0 and i=3, each time covering that month and
                            // the next two, clamped to sonAy. The second time 1,500 is added and
                            // the sum rounded up to a thousand, so 12,300 becomes 14,000.
                            case "avans":
                                if (i != 0 && i != 3) continue;
                                decimal ucAy = BorcToplam(bolumId, ay + "-01", AySon(aylar[Math.Min(sonAy, i + 2)]), kiracida ? odeyen : null);
                                decimal pesin = i == 3 ? Math.Ceiling((ucAy + 1500m) / 1000m) * 1000m : ucAy;
                                Ode(b, odeyen, kapsam, Tr.TarihEkle(vade, -(int)Demo.Sayi(5,9), "day"), pesin, "3 aylık peşin aidat (" + donemAdi + " ve sonrası)");
                                continue;
                            // Partial payers pay the month's total rounded down to a multiple of
                            // 500 but never less than 500: 1,749 gives 1,500 and 300 gives 500.
                            case "kismi":
                                Ode(b, odeyen, kapsam, Tr.TarihEkle(vade, (int)Demo.Sayi(-3,0), "day"), Math.Max(500m, Math.Floor(borc / 500m) * 500m), donemAdi + " aidatı (kısmi)");
                                continue;
                        }
                        // duzenli and any unlisted profile pay the full month up to a week before
                        // the due date.
                        Ode(b, odeyen, kapsam, Tr.TarihEkle(vade, (int)Demo.Sayi(-7,0), "day"), borc, donemAdi + " aidatı");
                    }
                    // Owners of rented units settle their own share twice, at aylar[2] and
                    // aylar[5]; each sum spans that month and the two before it, so months 0–2 and
                    // 3–5 are each paid once.
                    if (kiracida && !b.Bos("malik_id"))
                        foreach (int ayNo in new[]{ 2, 5 })
                        {
                            decimal malikPayi = BorcToplam(bolumId, aylar[ayNo - 2] + "-01", AySon(aylar[ayNo]), b.Tam("malik_id"));
                            Ode(b, b.Tam("malik_id"), "kisi", Tr.TarihEkle(Sd.Vade(site, aylar[ayNo]), (int)Demo.Sayi(-4,6), "day"), malikPayi, "Malik payı (demirbaş / onarım fonu)");
                        }
                }
                // A cancelled cash collection for GUL-A-1; iptal = 1 keeps it out of the monthly
                // cash sums.
                Ekle("tahsilat", new Kayit { ["tarih"]=Sd.Vade(siteler[gulId], aylar[1]), ["bagimsiz_bolum_id"]=bid["GUL-A-1"], ["tutar"]=4200, ["odeme_yolu"]="nakit",
                    ["kapsam"]="bolum", ["aciklama"]=Sd.DonemAdi(aylar[1])+" aidatı", ["iptal"]=1, ["iptal_nedeni"]="Mükerrer giriş: aynı ödeme havaleyle de gelmiş." });

                // Bu ayın Gül Bahçesi havaleleri tahsilat yerine banka ekstresine yazılır
                void Ode(Kayit b, long? kisiId, string kapsam, string tarih, decimal tutar, string aciklama)
                {
                    // Drops payments dated after today and amounts under 0.01, such as a month
                    // with no debt.
                    if (string.CompareOrdinal(tarih, bugun) > 0 || tutar < 0.01m) return;
                    // Olasilik(65) picks transfer; if that fails, Olasilik(55) picks cash,
                    // otherwise card.
                    string yol = Demo.Olasilik(65) ? "havale_eft" : Demo.Olasilik(55) ? "nakit" : "kredi_karti";
                    // Only GUL transfers dated in the current month are redirected; the first
                    // seven characters of tarih give its yyyy-MM period.
                    if (b.Tam("site_id") == gulId && yol == "havale_eft" && tarih.Substring(0, 7) == buAy)
                    {
                        // kisiId may be null, in which case GetValueOrDefault queries id 0; a
                        // missing row falls back to an empty name and IBAN.
                        var kisi = db.Satir("SELECT `ad_soyad`, `kayitli_ibanlar` FROM `kisi` WHERE `id` = ?", kisiId.GetValueOrDefault());
                        if (kisi is null) kisi = new Kayit { ["ad_soyad"]="", ["kayitli_ibanlar"]="" };
                        string gonderen = Sd.AsciiBuyuk(kisi.Metin("ad_soyad"));
                        string ayAdi = Sd.AsciiBuyuk(Sd.DonemAdi(buAy));
                        // Only the first line of kayitli_ibanlar is used, and an empty value draws
                        // a fresh IBAN.
                        string iban = kisi.Metin("kayitli_ibanlar").Split('\n')[0].Trim();
                        if (iban.Length == 0) iban = Demo.Iban();
                        string metin;
                        // sayac rotates four description styles across the redirected transfers:
                        // payment code with month, block and door with month, a generic text, and
                        // FAST with the code.
                        switch (sayac++ % 4)
                        {
                            case 0: metin = b.Metin("odeme_kodu") + " " + ayAdi + " AIDAT"; break;
                            case 1: metin = (!b.Bos("blok") ? b.Metin("blok") + " BLOK " : "") + "DAIRE " + b.Metin("kapi_no") + " " + ayAdi + " AIDATI"; break;
                            case 2: metin = "AIDAT ODEMESI"; break;
                            default: metin = "FAST " + b.Metin("odeme_kodu"); break;
                        }
                        // No tahsilat is written for this payment; it becomes a collection only if
                        // the import suggests a match and the threshold step above accepts it.
                        ekstre.Add(new[]{ EkstreTarihi(tarih), metin, Sd.Tutar(tutar), gonderen, iban, "DK"+Demo.Sayi(1000000,9999999).ToString(Inv) });
                        return;
                    }
                    // The amount is rounded to 2 places here.
                    var tahsilat = new Kayit { ["tarih"]=tarih, ["bagimsiz_bolum_id"]=b.Id, ["kisi_id"]=kisiId, ["tutar"]=Sd.Yuvarla(tutar,2),
                        ["odeme_yolu"]=yol, ["kapsam"]=kapsam, ["aciklama"]=aciklama };
                    // Card payments at GUL go to the POS account; other payments get no hesap_id
                    // from this code.
                    if (yol == "kredi_karti" && b.Tam("site_id") == gulId) tahsilat["hesap_id"] = hGulPos;
                    Ekle("tahsilat", tahsilat);
                }
            }
        }

        // ===================== Planlar =====================

        static List<(long Site,string Blok,string Kapi,int Kat,string Tip,int Brut,int Pay,string Malik,string Oturan,string Profil,Kayit Ek)> Plan(long gulId, long yldId)
        {
            // Tuple fields: site, block, door, floor, type, gross m², arsa payı, owner, occupant
            // (null if the owner lives there, bos if empty), payment profile and extra unit
            // fields. GUL shares total 1250 and YLD shares 1000, matching each site's
            // arsa_payi_payda.
            var liste = new List<(long,string,string,int,string,int,int,string,string,string,Kayit)>{
                (gulId,"A","1",1,"daire",95,60,"Ahmet Yılmaz",null,"duzenli",null),
                (gulId,"A","2",1,"daire",95,60,"Zeynep Arslan",null,"gec",null),
                (gulId,"A","3",2,"daire",120,75,"Mehmet Demir","Burak Çelik","duzenli",null),
                (gulId,"A","4",2,"daire",120,75,"Nermin Aksoy",null,"duzenli",new Kayit{["muaf_oran"]=50,["notlar"]="Denetim kurulu üyesi; kat malikleri kurulu kararıyla %50 aidat muafiyeti."}),
                (gulId,"A","5",3,"daire",120,75,"Hüseyin Koç",null,"borclu",null),
                (gulId,"A","6",3,"daire",120,75,"Fatma Kurt","Emre Polat","kismi",null),
                (gulId,"A","7",4,"daire",145,90,"Ali Rıza Şen",null,"avans",null),
                (gulId,"A","8",4,"daire",145,90,"Selin Erdem",null,"duzenli",null),
                (gulId,"B","1",1,"daire",95,60,"Mustafa Aydoğan",null,"duzenli",null),
                (gulId,"B","2",1,"daire",95,60,"Gülay Tekin","Onur Yavuz","gec",null),
                (gulId,"B","3",2,"daire",120,75,"İbrahim Kılıç",null,"duzenli",null),
                (gulId,"B","4",2,"daire",120,75,"Ayten Güneş",null,"duzenli",null),
                (gulId,"B","5",3,"daire",120,75,"Serkan Uçar","Deniz Acar","borclu",null),
                (gulId,"B","6",3,"daire",120,75,"Canan Özkan",null,"duzenli",null),
                (gulId,"B","7",4,"daire",145,90,"Levent Bulut","Pınar Tunç","duzenli",null),
                (gulId,"B","8",4,"daire",145,90,"Demir Yapı İnşaat Ltd. Şti.","bos","gec",new Kayit{["notlar"]="Müteahhit payı; satışta. Boş bölüm: borçlar malike yazılır."}),
                (gulId,null,"1",0,"dukkan",80,50,"Demir Yapı İnşaat Ltd. Şti.","Doğa Market (Kadir Er)","duzenli",new Kayit{["aidat_katsayi"]=0.5m})
            };
            // YLD units have no block, so their bid keys read YLD--1 to YLD--10; the same owner
            // holds door 1 and the empty door 10.
            liste.Add((yldId,null,"1",0,"daire",90,90,"Recep Aksu",null,"duzenli",null));
            liste.Add((yldId,null,"2",0,"daire",90,90,"Sevgi Yıldırım","Tolga Bayram","duzenli",null));
            liste.Add((yldId,null,"3",1,"daire",100,100,"Kemal Önal",null,"gec",null));
            liste.Add((yldId,null,"4",1,"daire",100,100,"Hatice Çakır",null,"duzenli",null));
            liste.Add((yldId,null,"5",2,"daire",100,100,"Orhan Doğru","Merve Karaca","borclu",null));
            liste.Add((yldId,null,"6",2,"daire",100,100,"Nurten Aslan",null,"duzenli",null));
            liste.Add((yldId,null,"7",3,"daire",105,105,"Yusuf Toprak",null,"avans",null));
            liste.Add((yldId,null,"8",3,"daire",105,105,"Esra Kocaman",null,"duzenli",null));
            liste.Add((yldId,null,"9",4,"daire",105,105,"Bülent Sarı","Cem Altun","kismi",null));
            liste.Add((yldId,null,"10",4,"daire",105,105,"Recep Aksu","bos","gec",null));
            return liste;
        }

        /// <summary>
        /// Monthly expense templates per site: kind, supplier, text, base amount, VAT rate and day
        /// rule, where son means month end and fatura a random day.
        /// </summary>
        static Dictionary<long, (string Gider,string Tedarikci,string Aciklama,decimal Tutar,int Kdv,string Gun)[]> GiderPlani(long gulId, long yldId)
        {
            var plan = new Dictionary<long, (string,string,string,decimal,int,string)[]>();
            // GUL monthly bases; the monthly loop applies the random variation to each of them.
            plan[gulId] = new[]{
                ("kapici","Hasan Yıldız (kapıcı)","Kapıcı net ücreti",28000m,0,"son"),
                ("sgk_vergi","SGK","Kapıcı SGK primi",9800m,0,"son"),
                ("bahcivan","Ahmet Er (bahçıvan)","Bahçıvan ücreti",8000m,0,"son"),
                ("elektrik","Uludağ Elektrik (UEDAŞ)","Ortak alan elektriği",4800m,20,"fatura"),
                ("su","BUSKİ","Bahçe ve ortak alan suyu",1650m,1,"fatura"),
                ("asansor","Kone Asansör","A ve B blok asansör aylık bakımı",4100m,20,"fatura"),
                ("temizlik","Bursa Kimya Temizlik Ürünleri","Temizlik malzemesi",1550m,20,"fatura"),
                ("yonetim_hizmeti","Nilüfer Profesyonel Site Yönetimi","Aylık yönetim hizmeti",7500m,20,"fatura")
            };
            plan[yldId] = new[]{
                ("temizlik","Pırıl Temizlik Hizmetleri","Merdiven ve ortak alan temizliği",5000m,20,"fatura"),
                ("elektrik","Uludağ Elektrik (UEDAŞ)","Ortak alan elektriği",2050m,20,"fatura"),
                ("su","BUSKİ","Ortak su",780m,1,"fatura"),
                ("asansor","Schindler Asansör","Asansör aylık bakımı",2050m,20,"fatura"),
                ("yonetici_ucreti","Nilüfer Profesyonel Site Yönetimi","Yönetici ücreti",2500m,20,"fatura")
            };
            return plan;
        }

        /// <summary>
        /// Request tuples: Blok is a bid key, Bildiren a name that went through Kisi, Atanan a user
        /// id and Acilis hours before now (2.5 for the newest).
        /// </summary>
        static List<(long Site,string Blok,string Bildiren,string Kategori,string Oncelik,string Aciklama,long? Atanan,string Durum,double Acilis,decimal? Maliyet,string Memnuniyet,string Sonuc,string Kaynak,string Konum)> Talepler(long gulId, long yldId, long uSaha, long uSaha2) => new()
        {
            (gulId,null,null,"asansor","acil","B blok asansörü 3. katta kapı kapanmıyor, kabin hareket etmiyor.",uSaha,"islemde",26d,null,null,null,"telefon","ortak_alan"),
            (gulId,null,null,"elektrik","normal","Kapalı otoparkta 4 armatür yanmıyor.",uSaha,"tamamlandi",130d,1250m,"iyi","LED armatürler değiştirildi.","saha","ortak_alan"),
            (gulId,"GUL-A-8","Selin Erdem","su_tesisat","normal","Çatı oluğundan sızan su A8 salon tavanında leke yaptı.",uSaha2,"beklemede",210d,null,null,"Çatı firması keşfe geldi, onarım teklifi bekleniyor.","sakin_portali","daire_ici"),
            (gulId,null,null,"peyzaj","dusuk","Ön bahçe damla sulama hattında kaçak var.",uSaha,"atandi",70d,null,null,null,"yonetim","ortak_alan"),
            (gulId,"GUL-B-6","Canan Özkan","gurultu_sikayet","dusuk","Üst kattan gece geç saatlere kadar gürültü geliyor.",null,"yeni",40d,null,null,null,"sakin_portali","ortak_alan"),
            (gulId,null,null,"isitma","acil","Kazan dairesinde basınç düşük, B blok üst katlarda kaloriferler ısınmıyor.",null,"yeni",2.5,null,null,null,"telefon","ortak_alan"),
            (gulId,null,null,"guvenlik","normal","Site giriş kapısı kartlı geçiş okuyucusu arızalı.",uSaha2,"tamamlandi",290d,3800m,"cok_iyi","Okuyucu kartı yenilendi, garanti kapsamında.","yonetim","ortak_alan"),
            (gulId,null,null,"diger","normal","Çocuk parkında salıncak zinciri kopmuş.",uSaha,"tamamlandi",480d,450m,"orta","Zincir ve kelepçeler değiştirildi.","sakin_portali","ortak_alan"),
            (yldId,null,null,"elektrik","normal","3. kat merdiven otomatiği çalışmıyor.",uSaha2,"atandi",20d,null,null,null,"telefon","ortak_alan"),
            (yldId,null,"Hatice Çakır","su_tesisat","normal","Hidrofor sık sık devreye girip çıkıyor, gece ses yapıyor.",uSaha2,"islemde",150d,null,null,"Basınç tankı membranı sipariş edildi.","telefon","ortak_alan"),
            (yldId,null,"Yusuf Toprak","oneri","dusuk","Apartman girişine bisiklet park yeri yapılmasını öneriyorum.",null,"iptal",360d,null,null,"Olağanüstü kurul gündemine alındı.","sakin_portali","ortak_alan"),
            (yldId,null,null,"asansor","normal","Asansör kabininde aydınlatma arızası.",uSaha,"tamamlandi",720d,900m,"iyi","Kabin aydınlatma trafosu değiştirildi.","yonetim","ortak_alan")
        };

        /// <summary>
        /// Maintenance tuples: GunOnce is days back from today, Periyot the days between jobs and
        /// Bitis a contract end already built with Gun.
        /// </summary>
        static List<(long Site,string Tur,string Adi,string Firma,long? Sorumlu,int GunOnce,int Periyot,string Etiket,string Bitis,decimal Maliyet,string Not)> Bakimlar(long gulId, long yldId, long uSaha, long uSaha2, Func<int,string> Gun) => new()
        {
            (gulId,"asansor_periyodik","A Blok asansör yıllık periyodik kontrolü","TSE Muayene Hizmetleri (A tipi muayene)",uSaha,-340,365,"yesil",null,2400m,"Güvenli (yeşil etiket)."),
            (gulId,"asansor_periyodik","B Blok asansör yıllık periyodik kontrolü","TSE Muayene Hizmetleri (A tipi muayene)",uSaha,-372,365,"sari",null,2400m,"Sarı etiket: kabin kapı kilidi ve acil durum aydınlatması kusurlu; 60 gün içinde giderilmeli."),
            (gulId,"asansor_bakim","Asansörler aylık bakım (A ve B blok)","Kone Asansör",uSaha,-21,30,"yok",Gun(160),4100m,null),
            (gulId,"yangin_tupu","Yangın söndürme tüpleri (14 adet) dolum ve kontrol","Bursa Yangın Güvenlik",uSaha2,-205,365,"yok",null,3150m,null),
            (gulId,"jenerator","Jeneratör bakımı","Aksa Jeneratör Servis",uSaha2,-110,180,"yok",null,2800m,null),
            (gulId,"hidrofor","Hidrofor ve basınç tankı kontrolü","Bursa Pompa Teknik",uSaha2,-95,180,"yok",null,900m,null),
            (gulId,"su_deposu","Su deposu temizliği ve dezenfeksiyon","Hijyen Su Deposu Temizlik",uSaha,-192,180,"yok",null,3500m,null),
            (gulId,"sigorta","Bina ve ortak alan sigortası poliçesi","Anadolu Sigorta",null,-340,365,"yok",Gun(25),16400m,null),
            (gulId,"kazan_baca","Kazan dairesi ve baca temizliği (sezon öncesi)","Bursagaz yetkili servisi",uSaha2,-25,365,"yok",null,1800m,null),
            (yldId,"asansor_periyodik","Asansör yıllık periyodik kontrolü","TÜV Austria Türk",uSaha,-150,365,"yesil",null,2200m,"Güvenli (yeşil etiket)."),
            (yldId,"yangin_tupu","Yangın söndürme tüpleri (5 adet)","Bursa Yangın Güvenlik",uSaha2,-350,365,"yok",null,1100m,null),
            (yldId,"ilaclama","Bodrum ve ortak alan haşere ilaçlaması","Doğa İlaçlama",uSaha,-84,90,"yok",null,1500m,null)
        };

        /// <summary>
        /// Announcement tuples with day offsets; the YLD meeting text embeds the same Gun(20) and
        /// Gun(27) dates as the planned extraordinary meeting.
        /// </summary>
        static List<(long Site,string Baslik,string Metin,int YayinGun,int BitisGun,int Sabit,string Hedef,string HedefBlok,string Kanal)> Duyurular(long gulId, long yldId, Func<int,string> Gun) => new()
        {
            (gulId,"Isınma sezonu başladı","Merkezi kazanımız devreye alınmıştır. Isınma giderleri 70/30 esasıyla (ısıtılan m² ve pay ölçer okumalarına göre) paylaştırılacaktır. Pay ölçerlerin önünü kapatmamanızı rica ederiz.",-16,30,1,"tum_sakinler",null,"portal,pano,whatsapp"),
            (gulId,"B blok asansörü bakımda","B blok asansöründe kapı arızası nedeniyle firma çalışması sürmektedir. Anlayışınız için teşekkür ederiz.",-1,3,0,"blok","B","portal,whatsapp"),
            (gulId,"BUSKİ planlı su kesintisi","BUSKİ tarafından şebeke çalışması nedeniyle Perşembe günü 09.00–15.00 arasında su kesintisi yapılacaktır. Depomuz dolu olduğundan kısa süreli kesintiler hissedilmeyebilir.",-9,-5,0,"tum_sakinler",null,"portal,pano"),
            (gulId,"Geciken aidatlar hakkında","Vadesi geçmiş aidat borcu bulunan kat maliklerimiz ve kiracılarımızın borçlarını en kısa sürede ödemelerini rica ederiz. KMK m.20 gereği gecikme tazminatı uygulanmaktadır.",-6,20,0,"borclular",null,"portal,e_posta,whatsapp"),
            (yldId,"Olağanüstü kat malikleri kurulu çağrısı","Dış cephe mantolama ve çatı onarımı tekliflerini görüşmek üzere olağanüstü kat malikleri kurulu "+Tr.TarihBicim(Gun(20))+" günü saat 20.00'de apartman giriş holünde toplanacaktır. Çoğunluk sağlanamazsa ikinci toplantı "+Tr.TarihBicim(Gun(27))+" günü aynı saatte yapılacaktır.",-2,20,1,"malikler",null,"portal,e_posta,pano"),
            (yldId,"Bodrum katı ortak alan düzenlemesi","Bodrum katı ortak alanında bırakılan eşyaların hafta sonuna kadar kaldırılması gerekmektedir.",-12,2,0,"tum_sakinler",null,"pano")
        };

        /// <summary>
        /// Turns (kind, text, yearly amount) triples into project line rows, with both distribution
        /// and debtor type set to otomatik.
        /// </summary>
        static List<Kayit> ProjeKalem(params (string Gider,string A,decimal Tutar)[] liste)
        {
            return liste.Select(r => new Kayit{ ["gider_kalemi"]=r.Gider, ["aciklama"]=r.A, ["yillik_tutar"]=r.Tutar, ["dagitim"]="otomatik", ["borclu_tipi"]="otomatik" }).ToList();
        }

        /// <summary>
        /// GUL lines total 936,000, the budget quoted in decision 3, which is 78,000 a month.
        /// </summary>
        static List<Kayit> GulProjeKalemleri() => ProjeKalem(
            ("kapici","Kapıcı net ücreti (12 ay + ikramiye)",360000m),("sgk_vergi","Kapıcı SGK primi ve muhtasar",120000m),
            ("bahcivan","Bahçıvan ücreti",96000m),("elektrik","Ortak alan elektriği (UEDAŞ)",72000m),
            ("su","Ortak alan ve bahçe suyu (BUSKİ)",24000m),("asansor","2 asansör aylık bakım + yıllık periyodik kontrol",60000m),
            ("temizlik","Temizlik malzemesi",24000m),("sigorta","Bina ve ortak alan sigortası",18000m),
            ("yonetim_hizmeti","Profesyonel yönetim hizmeti",108000m),("banka_kirtasiye","Banka, kırtasiye, posta",6000m),
            ("demirbas","Demirbaş ve yenileme fonu",48000m));

        /// <summary>
        /// YLD lines total 213,000 a year.
        /// </summary>
        static List<Kayit> YldProjeKalemleri() => ProjeKalem(
            ("temizlik","Merdiven ve ortak alan temizliği",72000m),("elektrik","Ortak alan elektriği",30000m),
            ("su","Ortak su",9600m),("asansor","Asansör bakım ve periyodik kontrol",30000m),
            ("yonetici_ucreti","Yönetici ücreti",36000m),("sigorta","Bina sigortası",9000m),
            ("banka_kirtasiye","Banka ve kırtasiye",2400m),("onarim","Bakım-onarım fonu",24000m));

        /// <summary>Olağan kurul yoklaması: "blok-kapı" anahtarına göre katılım biçimi.</summary>
        static Dictionary<string,string> Katilimlar() => new(StringComparer.Ordinal)
        {
            ["A-1"]="asaleten",["A-2"]="asaleten",["A-3"]="katilmadi",["A-4"]="asaleten",["A-5"]="katilmadi",
            ["A-6"]="vekaleten",["A-7"]="asaleten",["A-8"]="asaleten",
            ["B-1"]="asaleten",["B-2"]="katilmadi",["B-3"]="asaleten",["B-4"]="asaleten",["B-5"]="asaleten",
            ["B-6"]="asaleten",["B-7"]="katilmadi",["B-8"]="vekaleten", ["-1"]="vekaleten"};

        /// <summary>
        /// Decision tuples: number, topic, required majority, yes, no and abstain counts, an
        /// optional share percentage, text and linked project; only decision 3 links the project.
        /// </summary>
        static (int No,string Konu,string Gereken,int Kabul,int Red,int Cekimser,decimal? Oran,string Metin,long? Proje)[] Kararlar(long gulProje) => new (int No,string Konu,string Gereken,int Kabul,int Red,int Cekimser,decimal? Oran,string Metin,long? Proje)[]{
            (1,"Divan kurulunun oluşturulması","oy_coklugu",13,0,0,null,"Divan başkanlığına Selin Erdem, yazmanlığa İbrahim Kılıç oybirliğiyle seçildi.",null),
            (2,"Yönetimin ibrası","oy_coklugu",11,1,1,null,"Yönetici hesap raporu ve denetim kurulu raporu okundu; yönetim oy çokluğuyla ibra edildi.",null),
            (3,"Yeni dönem işletme projesinin onayı","oy_coklugu",10,2,1,null,"Tahmini bütçe "+Tr.SayiBicim(936000m,0)+" ₺ (aylık 78.000 ₺) olarak kabul edildi; kapıcı ve bahçıvan giderleri eşit, diğer giderler arsa payına göre paylaştırılacaktır.",gulProje),
            (4,"Yönetici ve denetim kurulunun seçimi","oy_coklugu",12,1,0,null,"Yöneticiliğe Nilüfer Profesyonel Site Yönetimi, denetim kuruluna Nermin Aksoy ve İbrahim Kılıç seçildi.",null),
            (5,"Çatı yalıtımı yapılması (KMK m.42, faydalı yenilik)","nitelikli_2_3",9,3,1,52.4m,"Sayı ve arsa payı bakımından üçte iki çoğunluk sağlanamadığından teklif reddedildi.",null)
        };
        /// <summary>Noktalı tarihin parçalarını ters sırayla tireyle birleştirir ("gg.aa.yyyy" → "yyyy-aa-gg").</summary>
        internal static string SiralamaTarihi(string tarih) { var p = tarih.Split('.'); Array.Reverse(p); return string.Join("-", p); }
    }
}
