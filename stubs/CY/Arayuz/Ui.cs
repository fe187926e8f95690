// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Builders of the program's screens in plain WPF: layout, text, cards, tables, badges, charts;
/// the form fields are in UiAlanlar.cs. Colours and icons come from <see cref="Tema"/>.</summary>
public static partial class Ui
{
    internal static T Firca<T>(T e, DependencyProperty ozellik, string anahtar) where T : FrameworkElement
    {
        e.SetResourceReference(ozellik, anahtar);
        return e;
    }

    internal static TextBlock Simge(string? ad, double boyut, Brush? renk = null)
    {
        var t = new TextBlock { Text = Tema.Simge(ad), FontFamily = Tema.SimgeYazisi, FontSize = boyut, VerticalAlignment = VerticalAlignment.Center };
        if (renk != null) t.Foreground = renk;
        return t;
    }

    static DockPanel Yanyana(UIElement? sol, UIElement govde, UIElement? sag = null)
    {
        var d = new DockPanel();
        if (sol != null) { DockPanel.SetDock(sol, Dock.Left); d.Children.Add(sol); }
        if (sag != null) { DockPanel.SetDock(sag, Dock.Right); d.Children.Add(sag); }
        d.Children.Add(govde);
        return d;
    }

    static Yigin Yig(Orientation yon, double aralik, UIElement?[] ogeler)
    {
        var y = new Yigin { Orientation = yon, Aralik = aralik };
        foreach (var o in ogeler)
            if (o != null) y.Children.Add(o);
        return y;
    }

    /// <summary>Vertical stack; null items are skipped.</summary>
    public static Yigin Dikey(double aralik = 8, params UIElement?[] ogeler) => Yig(Orientation.Vertical, aralik, ogeler);

    public static Yigin Yatay(double aralik = 8, params UIElement?[] ogeler) => Yig(Orientation.Horizontal, aralik, ogeler);

    public static EsitIzgara Izgara(IEnumerable<UIElement> ogeler, int sutun, double aralik = 12, double minGenislik = 0)
    {
        var g = new EsitIzgara { Sutun = Math.Max(1, sutun), Aralik = aralik, MinGenislik = minGenislik };
        foreach (var o in ogeler) g.Children.Add(o);
        return g;
    }

    public static EsitIzgara Izgara(params UIElement[] ogeler) => Izgara(ogeler, Math.Min(4, Math.Max(1, ogeler.Length)), 12, 180);

    /// <summary>A card; <paramref name="eylem"/> sits right of the title, <paramref name="alt"/> (text or element) below the content.</summary>
    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? eylem = null, object? alt = null, Thickness? dolgu = null)
    {
        var y = Dikey(12);
        if (baslik != null || eylem != null)
        {
            if (eylem is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
            y.Children.Add(Yanyana(null, UstBaslik(baslik ?? string.Empty), eylem));
        }
        y.Children.Add(icerik);
        if (alt != null) y.Children.Add(alt as UIElement ?? Ipucu(Convert.ToString(alt, CultureInfo.CurrentCulture) ?? string.Empty));
        var k = new Border { Child = y, Padding = dolgu ?? new Thickness(18, 16, 18, 16), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        Firca(k, Border.BackgroundProperty, "SurfaceBrush");
        return Firca(k, Border.BorderBrushProperty, "LineBrush");
    }

    public static UIElement Bolum(string baslik, UIElement icerik) => Dikey(8, UstBaslik(baslik), icerik);

    public static TextBlock UstBaslik(string metin) => Yazi(metin, false, 15, true, true);

    public static TextBlock Yazi(string metin, bool pasif = false, double boyut = 13, bool kalin = false, bool sar = false)
        => Firca(new TextBlock
        {
            Text = metin, FontSize = boyut, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap, TextTrimming = sar ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        }, TextBlock.ForegroundProperty, pasif ? "MutedBrush" : "TextBrush");

    public static TextBlock Ipucu(string metin) => Yazi(metin, true, 12, false, true);

    /// <summary>A notice box; tur is basari, uyari, hata or bilgi.</summary>
    public static Border Uyari(string metin, string tur = "uyari")
    {
        var simge = Simge(tur, 16, Tema.Renk(tur));
        simge.Margin = new Thickness(0, 1, 10, 0);
        simge.VerticalAlignment = VerticalAlignment.Top;
        return new Border
        {
            Child = Yanyana(simge, Yazi(metin, false, 13, false, true)), Background = Tema.Zemin(tur), BorderBrush = Tema.Renk(tur),
            BorderThickness = new Thickness(4, 0, 0, 0), CornerRadius = new CornerRadius(4), Padding = new Thickness(12, 10, 12, 10),
        };
    }

    /// <summary>Empty state: a large icon, the message and an optional action, centred.</summary>
    public static Border Bos(string mesaj, string ikon, UIElement? eylem = null)
    {
        var metin = Yazi(mesaj, true, 13.5, false, true);
        metin.TextAlignment = TextAlignment.Center;
        var y = Dikey(10, Simge(ikon, 32, Tema.Renk("gri")), metin, eylem);
        foreach (var c in y.Children.OfType<FrameworkElement>()) c.HorizontalAlignment = HorizontalAlignment.Center;
        return new Border { Child = y, Padding = new Thickness(16, 28, 16, 28) };
    }

    /// <summary>A coloured pill; <paramref name="kucuk"/> makes it the compact size used inside table cells.</summary>
    public static Border Rozet(string metin, string renk, bool kucuk = false) => new()
    {
        Child = new TextBlock { Text = metin, FontSize = kucuk ? 11.5 : 12.5, FontWeight = FontWeights.SemiBold, Foreground = Tema.Renk(renk) },
        Background = Tema.Zemin(renk), CornerRadius = new CornerRadius(10), Padding = kucuk ? new Thickness(7, 1, 7, 2) : new Thickness(10, 3, 10, 4),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A figure card: icon, title, value and an optional note; clickable when tiklama is given.</summary>
    public static Border Istatistik(string baslik, string deger, string ikon, string renk, string? alt = null, Action? tiklama = null)
    {
        var simge = new Border
        {
            Width = 38, Height = 38, CornerRadius = new CornerRadius(19), Background = Tema.Zemin(renk), Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Top, Child = Simge(ikon, 17, Tema.Renk(renk)),
        };
        ((TextBlock)simge.Child).HorizontalAlignment = HorizontalAlignment.Center;
        var metin = Dikey(2, Yazi(baslik, true, 12, false, true), Yazi(deger, false, 20, true), alt == null ? null : Yazi(alt, true, 11.5, false, true));
        var k = Kart(Yanyana(simge, metin), dolgu: new Thickness(14, 12, 14, 12));
        if (tiklama != null)
        {
            k.Cursor = Cursors.Hand;
            k.MouseLeftButtonUp += (_, e) => { e.Handled = true; tiklama(); };
        }
        return k;
    }

    /// <summary>A button in one of the Tema styles (ana, ikincil, hayalet, basari, tehlike); etiket is its tooltip.</summary>
    public static Button Buton(string metin, string stil, string? ikon, Action tiklama, string? etiket = null)
    {
        var b = new Button
        {
            Content = Yatay(6, ikon == null ? null : Simge(ikon, 13), new TextBlock { Text = metin, VerticalAlignment = VerticalAlignment.Center }),
            ToolTip = etiket, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Buton." + stil);
        b.Click += (_, _) => tiklama();
        return b;
    }

    public static Button SimgeButon(string ikon, string ipucu, Action tikla)
    {
        var b = new Button { Content = Simge(ikon, 12), ToolTip = ipucu, Padding = new Thickness(7, 4, 7, 4), VerticalAlignment = VerticalAlignment.Center };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Buton.hayalet");
        b.Click += (_, _) => tikla();
        return b;
    }

    /// <summary>A hyperlink-styled text.</summary>
    public static TextBlock Baglanti(string metin, Action tikla)
    {
        var h = new Hyperlink(new Run(metin));
        h.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush");
        h.Click += (_, _) => tikla();
        return new TextBlock(h) { VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>A table. A cell is a string, a UIElement or null; <paramref name="tiklama"/> gets the row index;
    /// <paramref name="satirCizgisi"/> draws lines between rows instead of striping; <paramref name="baslik"/> (text or
    /// element) is shown above the header; <paramref name="kompakt"/> tightens the rows.</summary>
    public static TabloGorunumu Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<object?[]> itemler, object?[]? toplamSatiri = null,
        Action<int>? tiklama = null, string? bos = null, bool satirCizgisi = false, object? baslik = null, bool kompakt = false)
        => new(sutunlar.ToList(), itemler.ToList(), toplamSatiri, tiklama, bos, satirCizgisi, baslik, kompakt);

    /// <summary>A cell or value element: strings become text, elements stay, null and "" give <paramref name="bosMetin"/>.</summary>
    internal static UIElement Hucre(object? deger, bool sag = false, bool sar = false, string bosMetin = "", bool kalin = false)
    {
        if (deger is UIElement e)
        {
            if (e is FrameworkElement f)
            {
                f.VerticalAlignment = VerticalAlignment.Center;
                if (sag) f.HorizontalAlignment = HorizontalAlignment.Right;
            }
            return e;
        }
        var metin = Convert.ToString(deger, CultureInfo.CurrentCulture);
        var t = string.IsNullOrEmpty(metin) ? Yazi(bosMetin, true) : Yazi(metin, false, 13, kalin, sar);
        if (sag) { t.HorizontalAlignment = HorizontalAlignment.Right; t.TextAlignment = TextAlignment.Right; }
        return t;
    }

    /// <summary>Label / value pairs in two columns.</summary>
    public static UIElement TanimListesi(params (string Etiket, string Deger)[] ogeler)
        => TanimListesi(ogeler.Select(o => new KeyValuePair<string, object?>(o.Etiket, o.Deger)), 2);

    /// <summary>Label / value pairs in <paramref name="sutun"/> columns; a value is a string, an element or null (shown as "—").</summary>
    public static UIElement TanimListesi(IEnumerable<KeyValuePair<string, object?>> ogeler, int sutun)
        => Izgara(ogeler.Select(kv => (UIElement)Dikey(3, Yazi(kv.Key, true, 12), Hucre(kv.Value, false, true, "—"))), sutun, 16, 160);

    /// <summary>A bar chart; deger formats the values ("yuzde" scales to 100 and shows %, "para" money), vurgu is the bar colour key.</summary>
    public static UIElement CubukGrafik(IEnumerable<(string Etiket, double Deger)> veri, string deger, double yukseklik, string vurgu)
    {
        var liste = veri.ToList();
        double enBuyuk = Math.Max(deger == "yuzde" ? 100 : 0, liste.Count == 0 ? 0 : liste.Max(v => v.Deger));
        if (enBuyuk <= 0) enBuyuk = 1;
        var g = new Grid();
        for (int i = 0; i < liste.Count; i++)
        {
            var (etiket, v) = liste[i];
            var metin = deger switch
            {
                "yuzde" => "%" + Tr.SayiKisa((decimal)v, 1),
                "para" => Tr.ParaBicim((decimal)v),
                _ => Tr.SayiKisa((decimal)v, 1),
            };
            var alt = Yazi(etiket, true, 11.5);
            var cubuk = new Border
            {
                Height = Math.Max(2, yukseklik * Math.Max(0, v) / enBuyuk), MaxWidth = 48, Background = Tema.Renk(vurgu),
                CornerRadius = new CornerRadius(4, 4, 0, 0), Margin = new Thickness(0, 2, 0, 4), ToolTip = etiket + ": " + metin,
            };
            var ust = Yazi(metin, false, 11.5, true);
            var d = new DockPanel { LastChildFill = false, Height = yukseklik + 44, Margin = new Thickness(4, 0, 4, 0) };
            foreach (var c in new FrameworkElement[] { alt, cubuk, ust })
            {
                c.HorizontalAlignment = HorizontalAlignment.Center;
                DockPanel.SetDock(c, Dock.Bottom);
                d.Children.Add(c);
            }
            cubuk.HorizontalAlignment = HorizontalAlignment.Stretch;
            g.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(d, i);
            g.Children.Add(d);
        }
        return g;
    }

    /// <summary>A list line with a coloured dot; clickable when tikla is given.</summary>
    public static UIElement ListeOgesi(string metin, string? renk = null, Action? tikla = null)
    {
        var nokta = new Ellipse { Width = 8, Height = 8, Fill = Tema.Renk(renk ?? "gri"), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        var k = new Border
        {
            Child = Yanyana(nokta, Yazi(metin, false, 13, false, true)), Padding = new Thickness(10, 8, 10, 8),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0, 0, 0, 1),
        };
        Firca(k, Border.BorderBrushProperty, "LineBrush");
        if (tikla == null) return k;
        k.Cursor = Cursors.Hand;
        k.MouseEnter += (_, _) => k.SetResourceReference(Border.BackgroundProperty, "HoverBrush");
        k.MouseLeave += (_, _) => k.Background = Brushes.Transparent;
        k.MouseLeftButtonUp += (_, _) => tikla();
        return k;
    }

    /// <summary>Fields in rows of 12 columns; a field wraps to the next row when it does not fit.</summary>
    public static UIElement Form(params (UIElement Eleman, AlanGenisligi Genislik)[] alanlar)
    {
        var g = new Grid { Margin = new Thickness(0, 0, -12, -12) };
        for (int i = 0; i < 12; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
        int sutun = 12, satir = -1;
        foreach (var (e, genislik) in alanlar)
        {
            int n = Math.Clamp((int)genislik, 1, 12);
            if (sutun + n > 12) { satir++; sutun = 0; g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); }
            if (e is FrameworkElement f) f.Margin = new Thickness(0, 0, 12, 12);
            Grid.SetRow(e, satir);
            Grid.SetColumn(e, sutun);
            Grid.SetColumnSpan(e, n);
            g.Children.Add(e);
            sutun += n;
        }
        return g;
    }
}
