/*
 * Renders the operations page for one accrual (tahakkuk) or operating project (isletme_projesi),
 * or a list of pending items when no record is selected. Ciz reads v, id and islem from the page
 * context, loads the record, and hands it to the approval/cancellation builder or the finalisation
 * builder. Both builders show a summary card and attach buttons whose handlers read the record
 * again, recheck its status, save the new durum, announce the record through KayitIslemleri.Duyur
 * and reopen its detail view through the shared detay callback. The listing's buttons navigate
 * back into this page with v, id and islem set, which starts that flow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using CY.Arayuz;
using CY.Veri;

namespace SiteDefter;

/// <summary>Onay / iptal / kesinleştirme işlem sayfaları (<c>islem</c>): bekleyenler, tahakkuk onayı ve iptali, işletme projesi kesinleştirme.</summary>
public static class IslemSayfasi
{
    /// <summary>
    /// Counts are formatted with the invariant culture, so the number text does not depend on the
    /// machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var v = b.Al("v") ?? string.Empty;
        var id = b.AlTam("id");
        var islem = b.Al("islem") ?? string.Empty;
        // Only these two view names are looked up, and an id of 0 skips the lookup. Any other v, a
        // missing id or a null lookup result shows the pending lists instead.
        var kayit = v is "tahakkuk" or "isletme_projesi" && id != 0 ? app.Bul(v, id) : null;
        if (kayit is null)
            return Bekleyenler(app);
        var ad = app.GorunumAdi(v, kayit);
        // Every handler below returns to this record's detail view through this single callback.
        void Detay() => Gezgin.Ac(v, id);
        // The else branch can only be isletme_projesi, because the check above admits no other
        // view name with a non-null record.
        return v == "tahakkuk"
            ? Tahakkuk(app, kayit, id, islem, ad, Detay)
            : Proje(app, kayit, id, ad, Detay);
    }

    // ------------- bekleyenler -------------

    private static UIElement Bekleyenler(Uygulama app)
    {
        // Read once while rendering. For unauthorised users the last cell of each row is null, so
        // no approve button appears.
        var yetkili = Sd.OnayYetkili(app);
        // Up to 50 draft accruals, earliest due date first.
        var taslaklar = app.Listele("tahakkuk", new Kosul { ["durum"] = "taslak" }, "vade_tarihi ASC", 50)
            .Select(t =>
            {
                // Copied into a local so each row's lambdas capture that row's id.
                var tid = t.Id;
                return new object?[]
                {
                    SdArayuz.Baglanti(t.Metin("tahakkuk_no"), () => Gezgin.Ac("tahakkuk", tid)),
                    app.GorunumAdi("site", t.Tam("site_id")),
                    Sd.DonemAdi(t.Metin("donem")),
                    SdArayuz.SecimRozeti(app, "tahakkuk", "tur", t["tur"]),
                    Tr.ParaBicim(t["toplam_tutar"]),
                    yetkili ? Ui.Buton("Onayla", "basari", "onay", () => Gezgin.Sayfa("islem", new { v = "tahakkuk", id = tid, islem = "onayla" })) : null,
                };
            })
            .ToList();
        var bugun = Tr.Bugun();
        // Up to 50 notified projects, earliest finalisation date first. The buttons open this page
        // with islem set, but Proje takes no islem parameter.
        var projeler = app.Listele("isletme_projesi", new Kosul { ["durum"] = "teblig_edildi" }, "kesinlesme_tarihi ASC", 50)
            .Select(p =>
            {
                var pid = p.Id;
                // Dates are compared as ordinal strings, which only orders correctly if both are
                // in a fixed-width year-month-day form. A finalisation date of today can be
                // finalised, as on the project page (<= 0).
                object? islem = string.CompareOrdinal(p.Metin("kesinlesme_tarihi"), bugun) > 0
                    ? Ui.Rozet("İtiraz süresi sürüyor", "sari", true)
                    : Ui.Buton("Kesinleştir", "basari", "onay", () => Gezgin.Sayfa("islem", new { v = "isletme_projesi", id = pid, islem = "kesinlestir" }));
                return new object?[]
                {
                    SdArayuz.Baglanti(p.Metin("proje_no"), () => Gezgin.Ac("isletme_projesi", pid)),
                    app.GorunumAdi("site", p.Tam("site_id")),
                    Tr.TarihBicim(p["teblig_tarihi"]),
                    Tr.TarihBicim(p["kesinlesme_tarihi"]),
                    islem,
                };
            })
            .ToList();
        // The first table has six columns and the second five, matching the lengths of the row
        // arrays built above. The plain string entry is converted to a column by the type itself.
        return Ui.Dikey(16,
            Ui.Kart(Ui.Tablo(new TabloSutunu[]
            {
                new TabloSutunu("Tahakkuk"),
                new TabloSutunu("Site", false, "1.6*"),
                new TabloSutunu("Dönem", false, "1.2*"),
                new TabloSutunu("Tür"),
                "Toplam:sag",
                new TabloSutunu(string.Empty),
            }, taslaklar, bos: "Onay bekleyen taslak tahakkuk yok."), "Onay bekleyen tahakkuklar"),
            Ui.Kart(Ui.Tablo(new TabloSutunu[]
            {
                new TabloSutunu("Proje"),
                new TabloSutunu("Site", false, "1.6*"),
                new TabloSutunu("Tebliğ"),
                new TabloSutunu("Kesinleşme"),
                new TabloSutunu(string.Empty),
            }, projeler, bos: "Kesinleşme bekleyen işletme projesi yok."), "Kesinleşme bekleyen işletme projeleri"));
    }

    // ------------- tahakkuk onayı / iptali -------------

    private static object Tahakkuk(Uygulama app, Kayit kayit, long id, string islem, string ad, Action detay)
    {
        var durum = kayit.Metin("durum");
        // A missing or unknown islem is taken from the status: taslak gives onayla, and any other
        // status gives iptal. For example, durum "iptal" with no islem gives iptal, which then
        // fails the validity check.
        if (islem is not ("onayla" or "iptal"))
            islem = durum == "taslak" ? "onayla" : "iptal";
        // && binds tighter than ||, so this accepts exactly two pairs: approving a draft, or
        // cancelling an approved accrual.
        var gecerli = islem == "onayla" && durum == "taslak" || islem == "iptal" && durum == "onaylandi";
        // Total already paid on debts created by this accrual, or 0 when there are none. It
        // chooses the cancellation warning and decides whether the confirmation checkbox is shown.
        var tahsilatli = app.Db.DegerOndalik("SELECT COALESCE(SUM(`odenen`),0) FROM `borc` WHERE `tahakkuk_id` = ?", id);
        var yetkili = Sd.OnayYetkili(app);

        // Shared wrapper for both actions. It re-reads the record because the page may be stale,
        // repeats the status check from the render, then checks permission before running eylem.
        void Uygula(Func<string> eylem)
        {
            var guncel = app.Bul("tahakkuk", id);
            var guncelDurum = guncel?.Metin("durum");
            if (guncel is null || !(islem == "onayla" && guncelDurum == "taslak" || islem == "iptal" && guncelDurum == "onaylandi"))
            {
                app.Bildir("uyari", "Tahakkuk bu işlem için uygun durumda değil.");
                detay();
                return;
            }
            // This uses the permission value captured when the page was rendered, not a fresh
            // check.
            if (!yetkili)
            {
                SdArayuz.YetkiYok(app);
                return;
            }
            string? basari = null;
            // basari is set only if eylem completes; Dene reports failures itself, so the success
            // notice appears only on success. The record is announced and the detail view opened
            // either way.
            if (SdArayuz.Dene(app, () => basari = eylem()))
                app.Bildir("basari", basari);
            KayitIslemleri.Duyur("tahakkuk", id);
            detay();
        }

        // An invalid pairing gets only an explanation and a back button. The status text is shown
        // through app.Goster rather than the raw value.
        if (!gecerli)
            return Ui.Kart(Ui.Dikey(12,
                Ui.Uyari($"Bu tahakkuk \"{app.Goster("tahakkuk", "durum", kayit["durum"])}\" durumunda; " +
                         $"{(islem == "onayla" ? "onaylanacak" : "iptal edilecek")} bir işlem yok.", "bilgi"),
                SdArayuz.Dugmeler(Ui.Buton("Tahakkuka dön", "ikincil", "geri", detay))));
        // The line count appears only in the summary and is not checked against the total.
        var satirSayisi = app.Db.DegerTam("SELECT COUNT(*) FROM `tahakkuk_kalem` WHERE `tahakkuk_id` = ?", id);
        var ozet = Ui.TanimListesi(new[]
        {
            new KeyValuePair<string, object?>("Tahakkuk", ad),
            new KeyValuePair<string, object?>("Site", app.GorunumAdi("site", kayit.Tam("site_id"))),
            new KeyValuePair<string, object?>("Dönem", Sd.DonemAdi(kayit.Metin("donem"))),
            new KeyValuePair<string, object?>("Tür", SdArayuz.SecimRozeti(app, "tahakkuk", "tur", kayit["tur"])),
            new KeyValuePair<string, object?>("Satır", satirSayisi.ToString(Inv)),
            new KeyValuePair<string, object?>("Toplam", SdArayuz.Kalin(Tr.ParaBicim(kayit["toplam_tutar"]))),
            new KeyValuePair<string, object?>("Vade", Tr.TarihBicim(kayit["vade_tarihi"])),
        }, 3);
        var yigin = Ui.Dikey(14, ozet);
        if (islem == "onayla")
        {
            // Passing the record's own id keeps it from matching itself. A non-null result shows
            // an error in place of the approve button.
            var mukerrer = Sd.MukerrerTahakkuk(app, kayit.Tam("site_id"), kayit.Metin("donem"), kayit.Metin("tur"), id);
            yigin.Children.Add(mukerrer is not null
                ? Ui.Uyari($"Bu dönem için başka bir aidat tahakkuku var ({mukerrer.Metin("tahakkuk_no")}); onaylanamaz.", "hata")
                : Ui.Uyari("Onayda her satır için bölümün borç kaydı oluşur; bölümde avans (fazla ödeme) varsa otomatik mahsup edilir. Bu işlem işlem kaydına yazılır.", "bilgi"));
            if (!yetkili)
                yigin.Children.Add(Ui.Uyari("Tahakkuk onayı site yöneticisi yetkisindedir.", "uyari"));
            else if (mukerrer is null)
                yigin.Children.Add(SdArayuz.Dugmeler(Ui.Buton("Onayla ve borçlandır", "basari", "onay", () => Uygula(() =>
                {
                    // Only the status is saved here. The debt rows are counted after the save, so
                    // the message reports whatever rows exist for this accrual at that point.
                    app.Kaydet("tahakkuk", new Kayit { ["durum"] = "onaylandi" }, id);
                    var olusan = app.Db.DegerTam("SELECT COUNT(*) FROM `borc` WHERE `tahakkuk_id` = ?", id);
                    return $"Tahakkuk onaylandı; {olusan.ToString(Inv)} borç kaydı oluştu ve varsa avanslar mahsup edildi.";
                }))));
            return new SayfaIcerigi(Ui.Kart(yigin), "Tahakkuk onayı");
        }
        // İptal
        yigin.Children.Add(tahsilatli > 0
            ? Ui.Uyari($"Bu tahakkukun borçlarına {Tr.ParaBicim(tahsilatli)} tahsilat mahsup edilmiş. İptal ederseniz borçlar kaldırılır, ödemeler bölümün diğer açık borçlarına ya da avansına aktarılır; makbuzlar geçerli kalır.", "uyari")
            : Ui.Uyari("Bu tahakkuka bağlı tahsilat yok; iptal edildiğinde borç kayıtları kaldırılır.", "bilgi"));
        if (!yetkili)
            yigin.Children.Add(Ui.Uyari("İptal yetkisi site yöneticisindedir.", "uyari"));
        else
        {
            // The checkbox exists only when payments were found at render time. Otherwise it stays
            // null, and the check in the handler lets the cancellation through.
            var zorla = tahsilatli > 0 ? Ui.OnayKutusu("Ödemelerin avansa / diğer borçlara aktarılmasını onaylıyorum") : null;
            if (zorla is not null)
                yigin.Children.Add(zorla);
            yigin.Children.Add(SdArayuz.Dugmeler(Ui.Buton("Tahakkuku iptal et", "tehlike", "kapat", () =>
            {
                // This matches only a checkbox that exists and is unticked. A null checkbox falls
                // through.
                if (zorla is { Deger: false })
                {
                    app.Bildir("uyari", "Ödemelerin avansa / diğer borçlara aktarılmasını onaylayın.");
                    return;
                }
                // Declining the dialog returns before anything is saved.
                if (!Ileti.Sor("Tahakkuk iptal edilsin mi?", "Tahakkuk iptali", "İptal et", "Vazgeç"))
                    return;
                Uygula(() =>
                {
                    // The amount is read again inside the action, so the message reflects payments
                    // at the moment of cancellation rather than at render time.
                    var tahsilat = app.Db.DegerOndalik("SELECT COALESCE(SUM(`odenen`),0) FROM `borc` WHERE `tahakkuk_id` = ?", id);
                    // With the box ticked, the same save runs inside Sd.Bayrakla under the
                    // "tahakkuk_zorla_iptal" key. Otherwise it is a plain save.
                    if (zorla?.Deger ?? false)
                        Sd.Bayrakla("tahakkuk_zorla_iptal", () => app.Kaydet("tahakkuk", new Kayit { ["durum"] = "iptal" }, id));
                    else
                        app.Kaydet("tahakkuk", new Kayit { ["durum"] = "iptal" }, id);
                    // With tahsilat of 0 the message simply ends after "kaldırıldı.". With any
                    // positive amount it names the transferred payment.
                    return "Tahakkuk iptal edildi; borç kayıtları kaldırıldı" + (tahsilat > 0 ? $", bağlı {Tr.ParaBicim(tahsilat)} ödeme avansa / diğer borçlara aktarıldı." : ".");
                });
            })));
        }
        return new SayfaIcerigi(Ui.Kart(yigin), "Tahakkuk iptali");
    }

    // ------------- işletme projesi kesinleştirme -------------

    private static object Proje(Uygulama app, Kayit kayit, long id, string ad, Action detay)
    {
        // All three conditions must hold: notified status, a non-empty finalisation date, and that
        // date not after today. A date equal to today passes because CompareOrdinal returns 0. The
        // ordering is only correct for fixed-width year-month-day strings.
        var tebligli = kayit.Metin("durum") == "teblig_edildi" && !kayit.Bos("kesinlesme_tarihi")
                       && string.CompareOrdinal(kayit.Metin("kesinlesme_tarihi"), Tr.Bugun()) <= 0;
        var yigin = Ui.Dikey(14,
            Ui.TanimListesi(new[]
            {
                new KeyValuePair<string, object?>("Proje", ad),
                new KeyValuePair<string, object?>("Durum", SdArayuz.SecimRozeti(app, "isletme_projesi", "durum", kayit["durum"])),
                new KeyValuePair<string, object?>("Tebliğ", Tr.TarihBicim(kayit["teblig_tarihi"])),
                new KeyValuePair<string, object?>("Kesinleşme", Tr.TarihBicim(kayit["kesinlesme_tarihi"])),
                new KeyValuePair<string, object?>("İtiraz notu", kayit.Metin("itiraz_notu")),
            }, 3));
        if (tebligli)
        {
            // This notice is informational only. The button below is what performs the change.
            yigin.Children.Add(Ui.Uyari("Tebliğden itibaren 7 gün içinde itiraz edilmeyen işletme projesi kesinleşir (KMK m.37) ve İİK m.68 kapsamında belge niteliği kazanır.", "bilgi"));
            yigin.Children.Add(SdArayuz.Dugmeler(Ui.Buton("Kesinleşti olarak işaretle", "basari", "onay", () =>
            {
                var guncel = app.Bul("isletme_projesi", id);
                // Süre çalışırken hesaplanan tarih geçebilir; güncel bilgi tekrar kontrol edilir.
                if (guncel?.Metin("durum") != "teblig_edildi" || guncel.Bos("kesinlesme_tarihi")
                    || string.CompareOrdinal(guncel.Metin("kesinlesme_tarihi"), Tr.Bugun()) > 0)
                {
                    app.Bildir("uyari", "Proje kesinleştirmeye uygun değil (tebliğ edilmiş ve 7 günlük itiraz süresi dolmuş olmalı).");
                    detay();
                    return;
                }
                // The success notice appears only when Dene reports success. The announcement and
                // the return to detail happen either way.
                if (SdArayuz.Dene(app, () =>
                        app.Kaydet("isletme_projesi", new Kayit { ["durum"] = "kesinlesti" }, id)))
                    app.Bildir("basari", "İşletme projesi kesinleşti. Bu projeye dayanan borçlar icra dökümünde \"kesinleşmiş\" olarak gösterilir.");
                KayitIslemleri.Duyur("isletme_projesi", id);
                detay();
            })));
        }
        else
        {
            // Already-finalised projects get their own message. Every other non-qualifying state
            // shares the generic one.
            yigin.Children.Add(Ui.Uyari(kayit.Metin("durum") == "kesinlesti"
                ? "Proje zaten kesinleşmiş."
                : "Proje kesinleştirmeye uygun değil: tebliğ edilmiş ve itiraz süresi dolmuş olmalı.", "bilgi"));
        }
        return new SayfaIcerigi(Ui.Kart(yigin), "İşletme projesi kesinleştirme");
    }
}
