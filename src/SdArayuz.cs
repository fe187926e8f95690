/*
 * Builds WPF pieces for list and detail screens: text runs, coloured badges, code labels with copy
 * buttons, button and filter rows, combo boxes, statement tables and summary stat grids. Most
 * methods wrap the `Ui` primitives and set margins, alignment or theme brush references on top.
 * `Dene` runs a data operation and turns validation or application errors into an error
 * notification. `WhatsAppHatirlat` reads the section and person rows and builds the message link
 * first. It then stamps overdue debts, writes a log entry and opens the link. The only shared
 * state is the read-only `Inv` culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using CY.Arayuz;
using CY.Veri;

namespace SiteDefter;

/// <summary>Arayüz yardımcıları: metin parçaları, rozetler, kopyalanabilir kodlar, seçim kutuları,
/// ekstre/özet görünümleri ve WhatsApp hatırlatması.</summary>
public static class SdArayuz
{
    /// <summary>
    /// Invariant culture is used wherever numbers are turned into text or keys here, so digits and
    /// separators do not change with the user's regional settings.
    /// </summary>
    internal static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // ---------- 1) İşlem deneme ----------

    /// <summary>Kayıt/güncelleme/silme dener; doğrulama veya uygulama hatasını kullanıcıya bildirir.</summary>
    public static bool Dene(Uygulama app, Action islem, string onEk = null, int enFazla = 4, bool onEkHepsine = false)
    {
        // The result is true only when `islem` runs to the end; exceptions other than
        // `DogrulamaHatasi` and `Hata` are not caught and reach the caller.
        try
        {
            islem();
            return true;
        }
        catch (DogrulamaHatasi h)
        {
            // Validation errors show at most `enFazla` of the values in `Hatalar`, joined by
            // spaces, so six errors with the default of 4 show the first four. The prefix is
            // always used here.
            app.Bildir("hata", (onEk ?? string.Empty) + string.Join(" ", h.Hatalar.Values.Take(enFazla)));
        }
        catch (Hata h)
        {
            // For other `Hata` errors the prefix is added only when `onEkHepsine` is true;
            // otherwise just the exception message is shown.
            app.Bildir("hata", (onEkHepsine ? onEk ?? string.Empty : string.Empty) + h.Message);
        }
        // Reached only after one of the two caught errors has been reported.
        return false;
    }

    // ---------- 2) Metin parçaları ve satır tasarımları ----------

    public static TextBlock Kalin(string metin, string renkAnahtari = null)
    {
        var t = Ui.Yazi(metin, false, 12.8, true, false);
        // A resource reference rather than a fixed brush, so the colour follows later changes to
        // that resource.
        if (renkAnahtari != null) t.SetResourceReference(TextBlock.ForegroundProperty, renkAnahtari);
        return t;
    }

    /// <summary>İkili satır: üstte değer, altta ince not.</summary>
    public static StackPanel IkiSatir(string ust, string alt, bool kalin = false, string altRengi = null, bool sag = false)
    {
        var yigin = new StackPanel { HorizontalAlignment = sag ? HorizontalAlignment.Right : HorizontalAlignment.Stretch };
        var u = Ui.Yazi(ust, false, 12.8, kalin, false);
        if (sag) u.HorizontalAlignment = HorizontalAlignment.Right;
        yigin.Children.Add(u);
        if (!string.IsNullOrWhiteSpace(alt))
        {
            // The second `Ui.Yazi` argument is true only when no colour key is given; with a key,
            // the referenced resource sets the foreground instead.
            var a = Ui.Yazi(alt, altRengi == null, 11.5, false, true);
            if (altRengi != null) a.SetResourceReference(TextBlock.ForegroundProperty, altRengi);
            // Both the element and its text are right-aligned, so wrapped note lines also line up
            // on the right.
            if (sag) { a.HorizontalAlignment = HorizontalAlignment.Right; a.TextAlignment = TextAlignment.Right; }
            yigin.Children.Add(a);
        }
        return yigin;
    }

    /// <summary>Tıklanabilir bağlantı; alt metin verilirse altına ince not eklenir.</summary>
    public static UIElement Baglanti(string metin, Action tikla, string alt = null, bool kalin = false)
    {
        var d = Ui.Baglanti(metin, tikla);
        d.HorizontalAlignment = HorizontalAlignment.Left;
        if (kalin) d.FontWeight = FontWeights.SemiBold;
        // Without a note the link is returned on its own, with no panel around it.
        if (string.IsNullOrWhiteSpace(alt)) return d;
        var yigin = new StackPanel();
        yigin.Children.Add(d);
        yigin.Children.Add(Ui.Yazi(alt, true, 11.5, false, true));
        return yigin;
    }

    /// <summary>Seçim alanındaki değer için renkli rozet; alanda bu değere renk tanımlı değilse düz yazı.</summary>
    public static UIElement SecimRozeti(Uygulama app, string v, string alan, object deger)
    {
        var af = app.Varlik(v).Alan(alan);
        var ham = Cevir.Metin(deger);
        // An empty raw value shows a dash instead of a badge.
        if (ham.Length == 0) return Ui.Yazi("—", true, 13, false, true);
        var goruntu = app.Goster(v, alan, deger);
        // The colour is looked up by the raw stored value, not the display text. If the field is
        // not found, has no colour map, or has no entry for this value, plain text is shown.
        var renk = af?.Renkler != null && af.Renkler.TryGetValue(ham, out var r) ? r : null;
        return renk != null ? Ui.Rozet(goruntu, renk, true) : Ui.Yazi(goruntu);
    }

    /// <summary>Tahsilat oranı rozeti (%85.3) — yeşil/sarı/kırmızı.</summary>
    public static Border OranRozeti(decimal oran)
        => Ui.Rozet("%" + Tr.SayiKisa(oran, 1), oran >= 85 ? "yesil" : oran >= 60 ? "sari" : "kirmizi", true);

    /// <summary>Gecikme rozeti (224 gün).</summary>
    public static Border GunRozeti(int gun)
        => Ui.Rozet(gun.ToString(Inv) + " gün", gun > 90 ? "kirmizi" : gun > 30 ? "turuncu" : "sari", true);

    // ---------- 3) Kopyalanabilir kod ----------

    /// <summary>Tek bir tanım parçasını sabit yazı tipiyle gösterir.</summary>
    public static TextBlock Kod(string metin, double boyut = 13)
    {
        // A null or empty code shows a dash. The font list lets WPF fall back to the next family
        // if the first is not installed.
        var t = new TextBlock
        {
            Text = string.IsNullOrEmpty(metin) ? "—" : metin,
            FontFamily = new FontFamily("Consolas, Cascadia Mono, Segoe UI"),
            FontWeight = FontWeights.SemiBold,
            FontSize = boyut,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The foreground follows the `TextBrush` resource, so it matches the theme of the
        // surrounding text.
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        return t;
    }

    /// <summary>Metni panoya kopyalayan düğme.</summary>
    public static Button KopyalaDugmesi(string metin, string etiket = "Kopyala")
        => Ui.Buton(etiket, "hayalet", "kopyala", () => Ileti.Kopyala(metin, "Panoya kopyalandı: " + metin), null);

    /// <summary>Etiket + kod + Kopyala düğmesi + ek metin satırı.
    /// <paramref name="kopyaMetni"/> verilirse düğme görünen kod yerine o metni kopyalar.</summary>
    public static WrapPanel KodSatiri(string etiket, string kod, bool kopyala = true, string ek = null, string kopyaMetni = null)
    {
        var p = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        // An empty label adds no label element, so the code starts the row.
        if (etiket.Length > 0)
        {
            var e = Ui.Yazi(etiket, true, 12.5, false, false);
            e.VerticalAlignment = VerticalAlignment.Center;
            e.Margin = new Thickness(0, 0, 8, 0);
            p.Children.Add(e);
        }
        var k = Kod(kod, 13);
        k.Margin = new Thickness(0, 0, 8, 0);
        p.Children.Add(k);
        // The button appears only when the visible code is non-empty, but it copies `kopyaMetni`
        // when one is given. For example, code "1234" with copy text "TR1234" shows 1234 and
        // copies TR1234.
        if (kopyala && !string.IsNullOrEmpty(kod))
        {
            var b = KopyalaDugmesi(kopyaMetni ?? kod);
            b.Margin = new Thickness(0, 0, 12, 0);
            p.Children.Add(b);
        }
        if (!string.IsNullOrEmpty(ek))
        {
            var y = Ui.Yazi(ek, true, 12, false, false);
            y.VerticalAlignment = VerticalAlignment.Center;
            p.Children.Add(y);
        }
        return p;
    }

    /// <summary>
    /// Null entries are skipped. Every `FrameworkElement` gets its margin replaced by the 8px
    /// spacing; other elements are added unchanged.
    /// </summary>
    public static WrapPanel Dugmeler(params UIElement[] ogeler)
    {
        var p = new WrapPanel();
        foreach (var o in ogeler) if (o != null) { if (o is FrameworkElement f) f.Margin = new Thickness(0, 4, 8, 4); p.Children.Add(o); }
        return p;
    }

    /// <summary>Arama/filtre çubuğu: öğeler arasında 10px boşluk, dikeyde ortalı.</summary>
    public static WrapPanel FiltreCubugu(params UIElement[] ogeler)
    {
        // Works like `Dugmeler` but with 10px spacing, and it also centres each element vertically
        // in the row.
        var p = new WrapPanel();
        foreach (var o in ogeler) if (o != null)
        {
            if (o is FrameworkElement f)
            {
                f.Margin = new Thickness(0, 4, 10, 4);
                f.VerticalAlignment = VerticalAlignment.Center;
            }
            p.Children.Add(o);
        }
        return p;
    }

    public static TextBlock Etiket(string metin)
    {
        var t = Ui.Yazi(metin, false, 13, true, false);
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    public static TextBlock Not(string metin) => Ui.Ipucu(metin);

    // ---------- 4) Seçim alanları ----------

    /// <summary>Kimlik sözlüğünden seçenek kaynağı üretir.</summary>
    public static IEnumerable<SecimOgesi> Secenekler(IEnumerable<KeyValuePair<long, string>> s)
        => s.Select(kv => new SecimOgesi(kv.Key.ToString(Inv), kv.Value));

    public static IEnumerable<SecimOgesi> Secenekler(IEnumerable<KeyValuePair<string, string>> s)
        => s.Select(kv => new SecimOgesi(kv.Key, kv.Value));

    /// <summary>
    /// Returns 0 when the selected value is not numeric, such as an empty option, so callers can
    /// treat 0 as no selection.
    /// </summary>
    public static long SeciliId(SecimAlani s) => Cevir.SayisalMi(s.SeciliDeger) ? Cevir.Tam(s.SeciliDeger) : 0;

    /// <summary>"Tümü" kutusu: işaretlenince verilen kutuların hepsini işaretler, kaldırılınca hepsini temizler.</summary>
    public static CheckBox TumuKutusu(IReadOnlyList<CheckBox> kutular)
    {
        // The right margin keeps the "all" box apart from the boxes that follow it in the same
        // row.
        var t = new CheckBox { Content = "Tümü", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        // Setting `IsChecked` on each box raises that box's own `Checked` or `Unchecked` handlers.
        t.Checked += (_, _) => { foreach (var k in kutular) k.IsChecked = true; };
        t.Unchecked += (_, _) => { foreach (var k in kutular) k.IsChecked = false; };
        return t;
    }

    /// <summary>Sağa yaslı sayı giriş kutusu.</summary>
    public static TextBox SayiKutusu(string deger, double genislik = 110)
        => new() { Text = deger, Width = genislik, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(6, 3, 6, 3) };

    /// <summary>Seçeneklerden açılır kutu üretir; bosEtiket verilirse başa değeri boş bir seçenek eklenir.
    /// Seçili değer bulunamazsa ilk seçenek seçilir.</summary>
    public static ComboBox TabloSecimi(IEnumerable<SecimOgesi> secenekler, string secili, string bosEtiket = null, double genislik = 220)
    {
        var kaynak = new List<SecimOgesi>();
        // The blank option has a null value, so `TabloSecimDegeri` returns null when it is chosen.
        if (bosEtiket != null) kaynak.Add(new SecimOgesi(null, bosEtiket));
        kaynak.AddRange(secenekler);
        var kutu = new ComboBox { ItemsSource = kaynak, MinWidth = genislik, MaxWidth = genislik + 120,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        // Options are matched on `Deger`, so a null `secili` with a blank label selects the blank
        // option. With no match the first item is selected, and an empty list leaves nothing
        // selected.
        kutu.SelectedItem = kaynak.FirstOrDefault(o => o.Deger == secili) ?? kaynak.FirstOrDefault();
        return kutu;
    }

    /// <summary>
    /// Gives null when nothing is selected or the selected item is the blank option.
    /// </summary>
    public static string TabloSecimDegeri(ComboBox c) => (c.SelectedItem as SecimOgesi)?.Deger;

    /// <summary>
    /// Parts are joined with no added spaces, so each part must carry its own. For example,
    /// ("Total: ", false) and ("₺100", true) show "Total: " followed by a semibold "₺100".
    /// </summary>
    public static TextBlock Satir(params (string Metin, bool Kalin)[] parcalar)
    {
        var g = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        g.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        foreach (var (metin, kalin) in parcalar)
            g.Inlines.Add(new Run(metin) { FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal });
        return g;
    }

    // ---------- 5) Ekstre ve özet görünümleri ----------

    /// <summary>Ekstre tablosu: hareket satırları; çift tıklanan satırın borç/tahsilat kaydı açılır.</summary>
    public static TabloGorunumu EkstreTablosu(Uygulama app, Sd.EkstreVerisi ekstre)
    {
        // Zero debit or credit amounts become null cells, so only the side with a movement shows a
        // figure. The running balance is always bold.
        var satirlar = ekstre.Satirlar.Select(s => (object[])
        [
            Tr.TarihBicim(s.Tarih), s.Belge, s.Aciklama,
            s.Borc != 0 ? Tr.ParaBicim(s.Borc, "₺") : null,
            s.Alacak != 0 ? Tr.ParaBicim(s.Alacak, "₺") : null,
            Kalin(Tr.ParaBicim(s.Bakiye, "₺"))
        ]).ToList();
        // The double-click handler looks up `ekstre.Satirlar` by row index, so table rows must
        // keep the same order as `Satirlar`. Rows of type "borc" open the debt record; any other
        // type opens the collection record.
        return Ui.Tablo(
            [new("Tarih"), new("Dönem / belge", false, "1.2*"), new("Açıklama", false, "3*"),
             new("Borç", true), new("Alacak", true), new("Bakiye", true)],
            satirlar, null,
            i => { var s = ekstre.Satirlar[i]; Gezgin.Ac(s.Tur == "borc" ? "borc" : "tahsilat", s.Id); },
            "Hareket yok.", true, null, false);
    }

    /// <summary>Bölüm alacak özeti için dört durum kutusu.</summary>
    public static EsitIzgara OzetKutulari(Sd.BolumOzeti o, int sutun = 4, string tazminatAlt = "gün gecikme")
        => Ui.Izgara(
        [
            Ui.Istatistik("Kalan anapara", Tr.ParaBicim(o.Anapara, "₺"), "cuzdan", o.VadesiGecen > 0 ? "kirmizi" : "yesil",
                o.VadesiGecen > 0 ? "Vadesi geçen: " + Tr.ParaBicim(o.VadesiGecen, "₺") : null),
            Ui.Istatistik("İşlemiş tazminat", Tr.ParaBicim(o.Tazminat, "₺"), "yuzde", "turuncu",
                o.GecikmeGun > 0 ? o.GecikmeGun.ToString(Inv) + " " + tazminatAlt : null),
            Ui.Istatistik("Avans", Tr.ParaBicim(o.Avans, "₺"), "para", "mavi"),
            Ui.Istatistik("Ödenecek", Tr.ParaBicim(Math.Max(0, o.Net), "₺"), "hesap", o.Net > 0 ? "kirmizi" : "yesil")
        ], sutun);

    /// <summary>Borçluya WhatsApp hatırlatma mesajını hazırlar, bildirim tarihini işler ve kaydını düşer.</summary>
    public static void WhatsAppHatirlat(Uygulama app, long bolumId, long? kisiId = null)
    {
        // Ends without any notification when the section row is not found.
        var bolum = app.Db.Satir("SELECT * FROM `bagimsiz_bolum` WHERE `id` = ?", new object[] { bolumId });
        if (bolum == null) return;
        // An explicit `kisiId` is used only when it is positive. Otherwise the borrower is taken
        // from the section, and if none is found the lookup runs with 0.
        long kisi = kisiId is > 0 ? kisiId.Value : Sd.BorcluKisi(bolum, "kullanici").GetValueOrDefault();
        var kisiKaydi = app.Db.Satir("SELECT * FROM `kisi` WHERE `id` = ?", new object[] { kisi });
        var ozet = Sd.BolumOzet(app, bolumId, null, null);
        // The link is null when the person row is missing or `WaUrl` returns null. The message
        // text is built from the section summary computed just above.
        var url = kisiKaydi != null ? Sd.WaUrl(kisiKaydi.MetinVeyaNull("telefon"), Sd.BorcMesaji(app, bolum, kisiKaydi, ozet)) : null;
        if (url == null)
        {
            app.Bildir("uyari", "Borçlunun kayıtlı cep telefonu yok; WhatsApp mesajı hazırlanamadı.");
            return;
        }
        // Missing consent only raises a warning; the update, log entry and link below still go
        // ahead.
        if (kisiKaydi.Bos("whatsapp_bildirim"))
            app.Bildir("uyari", kisiKaydi.Metin("ad_soyad") + " WhatsApp bildirimine izin vermemiş görünüyor; mesajı göndermeden önce kontrol edin.");
        // Stamps the current time on this section's open, overdue debts: the remaining amount must
        // be above 0.004, so rounding leftovers such as 0.003 are skipped, and the due date must
        // be before today.
        app.Db.Sorgu("UPDATE `borc` SET `son_bildirim` = ? WHERE `bagimsiz_bolum_id` = ? AND `kalan` > 0.004 AND `vade_tarihi` < ?",
            new object[] { Tr.Simdi(), bolumId, Tr.Bugun() });
        // The log entry records the overdue principal and the accrued compensation from the same
        // summary used in the message.
        app.KayitEkle("bildirim", "bagimsiz_bolum", bolumId,
            "WhatsApp borç hatırlatması: " + kisiKaydi.Metin("ad_soyad") + " · " + Tr.ParaBicim(ozet.VadesiGecen, "₺") + " + tazminat " + Tr.ParaBicim(ozet.Tazminat, "₺"));
        // The link is opened only after the debts are stamped and the log entry is written.
        Ileti.Baglanti(url);
    }

    public static void YetkiYok(Uygulama app) => app.Bildir("hata", "Bu işlem için yetkiniz yok. Yöneticinizle görüşün.");
}
