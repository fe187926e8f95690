// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>Colours, brushes, button styles and icon glyphs of the UI. The GUI merges
/// <see cref="Kaynaklar"/> into the Application resources; Ui elements refer to the brush keys.</summary>
public static class Tema
{
    static readonly Dictionary<string, string> Renkler = new(StringComparer.Ordinal)
    {
        ["yesil"] = "#16A34A", ["sari"] = "#CA8A04", ["kirmizi"] = "#DC2626", ["turuncu"] = "#EA580C",
        ["mavi"] = "#2563EB", ["mor"] = "#7C3AED", ["gri"] = "#6B7280", ["ana"] = "#2563EB",
        ["basari"] = "#16A34A", ["uyari"] = "#CA8A04", ["hata"] = "#DC2626", ["bilgi"] = "#2563EB",
    };

    /// <summary>Brush keys: TextBrush, MutedBrush, AccentBrush, LineBrush, OkBrush, DangerBrush, WarnBrush,
    /// SurfaceBrush (cards), BackgroundBrush (window), HoverBrush (row hover), ZebraBrush (row stripes).</summary>
    static readonly (string Anahtar, string Renk)[] Fircalar =
    [
        ("TextBrush", "#1F2937"), ("MutedBrush", "#6B7280"), ("AccentBrush", "#2563EB"), ("LineBrush", "#E5E7EB"),
        ("OkBrush", "#15803D"), ("DangerBrush", "#DC2626"), ("WarnBrush", "#B45309"), ("SurfaceBrush", "#FFFFFF"),
        ("BackgroundBrush", "#F4F6F9"), ("HoverBrush", "#EEF2F7"), ("ZebraBrush", "#F9FAFB"),
    ];

    /// <summary>Button styles by Ui.Buton's stil: background, text, border.</summary>
    static readonly Dictionary<string, (string Zemin, string Yazi, string Cizgi)> Stiller = new(StringComparer.Ordinal)
    {
        ["ana"] = ("#2563EB", "#FFFFFF", "#2563EB"), ["ikincil"] = ("#FFFFFF", "#1D4ED8", "#93B4F5"),
        ["hayalet"] = ("#00FFFFFF", "#374151", "#D1D5DB"), ["basari"] = ("#16A34A", "#FFFFFF", "#16A34A"),
        ["tehlike"] = ("#DC2626", "#FFFFFF", "#DC2626"),
    };

    /// <summary>Icon names → Segoe MDL2 Assets code points; plain characters fall back to Segoe UI Symbol.</summary>
    static readonly Dictionary<string, string> Simgeler = new(StringComparer.Ordinal)
    {
        ["onay"] = "\uE73E", ["yazdir"] = "\uE749", ["ekle"] = "\uE710", ["hesap"] = "\uE8EF", ["yukle"] = "\uE898",
        ["indir"] = "\uE896", ["terazi"] = "\u2696", ["liste"] = "\uE8FD", ["kaydet"] = "\uE74E", ["geri"] = "\uE72B",
        ["kapat"] = "\uE711", ["whatsapp"] = "\uE717", ["yenile"] = "\uE72C", ["anahtar"] = "\uE8D7", ["posta"] = "\uE715",
        ["zil"] = "\uEA8F", ["alev"] = "\U0001F525", ["para"] = "\u20BA", ["belge"] = "\uE8A5", ["filtre"] = "\uE71C",
        ["mesaj"] = "\uE8BD", ["ileri"] = "\uE72A", ["kitap"] = "\uE736", ["kopyala"] = "\uE8C8", ["gonder"] = "\uE724",
        ["klasor"] = "\uE8B7", ["fis"] = "\uE7C3", ["cuzdan"] = "\uE825", ["yuzde"] = "%", ["pasta"] = "\u25D4",
        ["kullanicilar"] = "\uE716", ["kullanici"] = "\uE77B", ["uyari"] = "\uE7BA", ["artis"] = "\U0001F4C8",
        ["takvim"] = "\uE787", ["olcu"] = "\U0001F4CF", ["kart"] = "\uE8C7", ["kalkan"] = "\uEA18", ["bina"] = "\uE80F",
        ["hata"] = "\uE783", ["bilgi"] = "\uE946", ["basari"] = "\uE73E",
    };

    public static readonly FontFamily SimgeYazisi = new("Segoe MDL2 Assets, Segoe UI Symbol, Segoe UI Emoji");

    /// <summary>The glyph of an icon name; an unknown or empty name gives a dot.</summary>
    public static string Simge(string? ad) => ad != null && Simgeler.TryGetValue(ad, out var g) ? g : "\u2022";

    static Color Cevir(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    static SolidColorBrush Firca(Color c) { var f = new SolidColorBrush(c); f.Freeze(); return f; }

    static Color RenkKodu(string? anahtar) => Cevir(anahtar != null && Renkler.TryGetValue(anahtar, out var h) ? h : Renkler["gri"]);

    /// <summary>The brush of a colour key (yesil, sari, kirmizi, turuncu, mavi, mor, gri; also ana and the
    /// notice types); unknown keys give grey.</summary>
    public static Brush Renk(string? anahtar) => Firca(RenkKodu(anahtar));

    /// <summary>A pale tint of the colour key, for badge and notice backgrounds.</summary>
    public static Brush Zemin(string? anahtar) { var c = RenkKodu(anahtar); return Firca(Color.FromArgb(0x24, c.R, c.G, c.B)); }

    /// <summary>Brushes under the keys above and a button style per stil under "Buton.&lt;stil&gt;".</summary>
    public static ResourceDictionary Kaynaklar()
    {
        var r = new ResourceDictionary();
        foreach (var (anahtar, renk) in Fircalar) r[anahtar] = Firca(Cevir(renk));
        foreach (var (ad, (zemin, yazi, cizgi)) in Stiller) r["Buton." + ad] = ButonStili(zemin, yazi, cizgi);
        return r;
    }

    static Style ButonStili(string zemin, string yazi, string cizgi)
    {
        var kenar = new FrameworkElementFactory(typeof(Border));
        kenar.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        foreach (var (ozellik, kaynak) in new (DependencyProperty, DependencyProperty)[] { (Border.BackgroundProperty, Control.BackgroundProperty),
            (Border.BorderBrushProperty, Control.BorderBrushProperty), (Border.BorderThicknessProperty, Control.BorderThicknessProperty),
            (Border.PaddingProperty, Control.PaddingProperty) })
            kenar.SetValue(ozellik, new TemplateBindingExtension(kaynak));
        var icerik = new FrameworkElementFactory(typeof(ContentPresenter));
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        icerik.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        kenar.AppendChild(icerik);
        var s = new Style(typeof(Button));
        s.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = kenar }));
        s.Setters.Add(new Setter(Control.BackgroundProperty, Firca(Cevir(zemin))));
        s.Setters.Add(new Setter(Control.ForegroundProperty, Firca(Cevir(yazi))));
        s.Setters.Add(new Setter(Control.BorderBrushProperty, Firca(Cevir(cizgi))));
        s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 6, 12, 6)));
        s.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        s.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        var ustunde = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        ustunde.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
        var pasif = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        pasif.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        s.Triggers.Add(ustunde);
        s.Triggers.Add(pasif);
        return s;
    }
}
