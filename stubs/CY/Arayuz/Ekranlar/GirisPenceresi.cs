// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz.Ekranlar;

/// <summary>Sign-in: the brand panel (name, slogan, heading, bullets) beside e-mail and password.</summary>
internal sealed class GirisPenceresi : Window
{
    private readonly Uygulama _app;
    private readonly TextBox _eposta = Gorunum.Kutu();
    private readonly PasswordBox _sifre = new() { Padding = new Thickness(4, 3, 4, 3) };
    private readonly TextBlock _hata = Gorunum.HataYazisi();

    public GirisPenceresi(ArayuzSektoru sektor, Uygulama app)
    {
        _app = app;
        var m = sektor.Marka;
        Title = m.Ad + " — giriş";
        Width = 900; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var marka = new StackPanel { Margin = new Thickness(32) };
        TextBlock Beyaz(string metin, double boyut, bool kalin = false) => new()
        {
            Text = metin, FontSize = boyut, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap,
            FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, 0, 0, 8),
        };
        var baslik = new StackPanel { Orientation = Orientation.Horizontal };
        baslik.Children.Add(Simge(m.Ikon, 30));
        baslik.Children.Add(Beyaz(m.Ad, 30, true));
        marka.Children.Add(baslik);
        marka.Children.Add(Beyaz(m.Sektor, 14));
        marka.Children.Add(Beyaz(m.Slogan, 13));
        marka.Children.Add(new Border { Height = 14 });
        marka.Children.Add(Beyaz(sektor.GirisBasligi, 19, true));
        foreach (var madde in m.GirisMaddeleri)
        {
            var (ikon, metin) = madde.IndexOf('|') is int i and >= 0 ? (madde[..i], madde[(i + 1)..]) : ("", madde);
            var satir = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var s = Simge(ikon, 16);
            DockPanel.SetDock(s, Dock.Left);
            satir.Children.Add(s);
            satir.Children.Add(Beyaz(metin, 13));
            marka.Children.Add(satir);
        }
        marka.Children.Add(Beyaz(m.UrunKodu + " · sürüm " + m.Surum, 11));

        var form = new StackPanel { Margin = new Thickness(36), VerticalAlignment = VerticalAlignment.Center };
        form.Children.Add(Ui.Yazi("Giriş yap", false, 22, true));
        form.Children.Add(Ui.Yazi(app.Ayar("firma_adi", sektor.FirmaEtiketi) ?? "", true, 13, false, true));
        form.Children.Add(new Border { Height = 14 });
        form.Children.Add(Gorunum.Etiketli("E-posta", _eposta));
        form.Children.Add(Gorunum.Etiketli("Şifre", _sifre));
        form.Children.Add(_hata);
        var gir = Ui.Buton("Giriş yap", "ana", "ileri", Gir);
        gir.IsDefault = true; gir.Margin = new Thickness(0, 10, 0, 0); gir.HorizontalAlignment = HorizontalAlignment.Left;
        form.Children.Add(gir);
        var demolar = app.Db.Satirlar("SELECT `eposta` FROM `kullanici` WHERE COALESCE(`aktif`, 1) <> 0 AND `eposta` LIKE ? ORDER BY `id`", "%@demo.local");
        if (demolar.Count > 0)
            form.Children.Add(Ui.Ipucu("Demo hesapları: " + string.Join(", ", demolar.Select(k => k.Metin("eposta"))) + " (şifre Demo1234)"));

        var kok = new Grid();
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420) });
        kok.ColumnDefinitions.Add(new ColumnDefinition());
        var sol = new Border { Background = Gorunum.MarkaFircasi(m.Renk), Child = marka, MinHeight = 460 };
        Grid.SetColumn(form, 1);
        kok.Children.Add(sol);
        kok.Children.Add(form);
        Content = kok;
        Loaded += (_, _) => { if (_eposta.Text.Length > 0) _sifre.Focus(); else _eposta.Focus(); };
    }

    private static UIElement Simge(string ad, double boyut)
    {
        var t = Ui.Simge(ad, boyut, Brushes.White);
        t.Margin = new Thickness(0, 2, 10, 0);
        t.VerticalAlignment = VerticalAlignment.Top;
        return t;
    }

    private void Gir()
    {
        var eposta = _eposta.Text.Trim();
        if (_app.Kimlik.Giris(eposta, _sifre.Password)) DialogResult = true;
        else
        {
            Gorunum.HataGoster(_hata, "E-posta ya da şifre yanlış, veya kullanıcı pasif.");
            _sifre.Clear(); _sifre.Focus();
        }
    }
}
