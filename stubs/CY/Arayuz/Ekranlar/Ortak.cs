// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz.Ekranlar;

/// <summary>What the content area shows: title, header buttons, body; Kaydir wraps the body in a scroll viewer.</summary>
internal sealed record Ekran(string Baslik, UIElement Icerik, IReadOnlyList<Button> Aksiyonlar, bool Kaydir = true)
{
    /// <summary>A page's or report's result: a SayfaIcerigi (title and buttons) or a bare UIElement.</summary>
    public static Ekran Sayfadan(object? sonuc, string baslik) => sonuc switch
    {
        SayfaIcerigi s => new Ekran(s.Baslik ?? baslik, s.Icerik, s.Aksiyonlar),
        UIElement u => new Ekran(baslik, u, []),
        _ => new Ekran(baslik, Ui.Yazi(Cevir.Metin(sonuc), false, 13, false, true), []),
    };
}

/// <summary>A list row bound by the list screen's DataGrid.</summary>
public sealed class ListeSatiri(long id, string[] hucreler, Brush? arkaplan)
{
    public long Id { get; } = id;
    public string[] Hucreler { get; } = hucreler;
    public Brush? Arkaplan { get; } = arkaplan;
}

/// <summary>Display text of stored values, by the schema's column types.</summary>
internal static class Bicim
{
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");
    public static readonly string[] Cerceve = ["id", "olusturma", "guncelleme", "olusturan_id"];

    /// <summary>Column label; a virtual column without a schema entry gets its name made readable.</summary>
    public static string Etiket(Varlik v, string alan) => v.Alan(alan)?.Etiket
        ?? (alan.Length == 0 ? alan : char.ToUpper(alan[0], TrKultur) + alan[1..].Replace('_', ' '));

    public static bool Sayisal(Alan? a, object? deger) => a is null
        ? deger is long or int or decimal or double
        : a.Tur is "tam" or "ondalik" or "para";

    public static string Metin(Uygulama app, string tablo, string alan, object? deger)
    {
        if (deger is null or "") return "";
        var v = app.Varlik(tablo);
        var a = v.Alan(alan);
        if (a is null) return deger is decimal or double ? Tr.ParaBicim(deger) : Cevir.Metin(deger);
        var ham = Cevir.Metin(deger);
        if (v.Kvkk.Contains(alan)) return app.KvkkMetin(tablo, alan, ham);
        return a.Tur switch
        {
            "secim" or "coklu" or "bool" => app.Goster(tablo, alan, ham),
            "ref" when Cevir.Tam(deger) == 0 => "",
            "ref" => a.Hedef == "kullanici" ? app.KullaniciAdi(Cevir.Tam(deger)) : app.GorunumAdi(a.Hedef!, Cevir.Tam(deger)),
            "tarih" => Tr.TarihBicim(deger),
            "tarihsaat" => Tr.TarihSaatBicim(deger),
            "para" => Tr.ParaBicim(deger),
            "ondalik" => Tr.SayiBicim(deger, 2),
            _ => ham,
        };
    }

    /// <summary>Filter / default text from navigation → a value of the column's type.</summary>
    public static object? Deger(Alan? a, string? metin)
    {
        if (string.IsNullOrEmpty(metin)) return null;
        if (a is null || a.Tur is "tam" or "ref" or "bool") return Cevir.SayisalMi(metin) ? Cevir.Tam(metin) : metin;
        return a.Tur is "ondalik" or "para" && Cevir.SayisalMi(metin) ? Cevir.Ondalik(metin) : metin;
    }
}

/// <summary>Small WPF pieces shared by the windows.</summary>
internal static class Gorunum
{
    /// <summary>Row background for a colour key (yesil, sari, kirmizi, …); null for none.</summary>
    public static Brush? SatirFircasi(string? renk) => renk is null ? null : Tema.Zemin(renk);

    public static Brush MarkaFircasi(string renk)
    {
        try { return (Brush)new BrushConverter().ConvertFromInvariantString(renk)!; }
        catch (Exception e) when (e is FormatException or NotSupportedException) { return Tema.Renk("ana"); }
    }

    /// <summary>A label above its control, with a hidden error line below.</summary>
    public static StackPanel Etiketli(string etiket, UIElement eleman, TextBlock? hata = null)
    {
        var y = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        y.Children.Add(new TextBlock { Text = etiket, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 3) });
        y.Children.Add(eleman);
        if (hata != null) y.Children.Add(hata);
        return y;
    }

    public static TextBlock HataYazisi()
    {
        var t = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 3, 0, 0) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        return t;
    }

    public static void HataGoster(TextBlock t, string? mesaj)
    {
        t.Text = mesaj ?? "";
        t.Visibility = string.IsNullOrEmpty(mesaj) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>A text box with a grey placeholder shown while it is empty.</summary>
    public static Grid IpucluKutu(TextBox kutu, string ipucu)
    {
        var ip = new TextBlock { Text = ipucu, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, Opacity = 0.5 };
        kutu.TextChanged += (_, _) => ip.Visibility = kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        return new Grid { Children = { kutu, ip } };
    }

    public static TextBox Kutu() => new() { Padding = new Thickness(4, 3, 4, 3), MinWidth = 200 };
}
