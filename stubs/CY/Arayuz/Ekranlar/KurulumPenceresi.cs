// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Veri;

namespace CY.Arayuz.Ekranlar;

/// <summary>First run: the management firm and the first manager, or the demo data.</summary>
internal sealed class KurulumPenceresi : Window
{
    private readonly ArayuzSektoru _sektor;
    private readonly Uygulama _app;
    private readonly TextBox _firma = Gorunum.Kutu(), _ad = Gorunum.Kutu(), _eposta = Gorunum.Kutu();
    private readonly PasswordBox _sifre = new() { Padding = new Thickness(4, 3, 4, 3) }, _tekrar = new() { Padding = new Thickness(4, 3, 4, 3) };
    private readonly TextBlock _hata = Gorunum.HataYazisi();

    public KurulumPenceresi(ArayuzSektoru sektor, Uygulama app)
    {
        _sektor = sektor; _app = app;
        var m = sektor.Marka;
        Title = m.Ad + " — ilk kurulum";
        SizeToContent = SizeToContent.Height; Width = 520; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var y = new StackPanel { Margin = new Thickness(28) };
        y.Children.Add(Ui.Yazi(m.Ad, false, 24, true));
        y.Children.Add(Ui.Yazi(m.Sektor + " · ilk kurulum", true, 13, false, true));
        y.Children.Add(Ui.Yazi("Yönetim firmanızı ve ilk yönetici kullanıcıyı tanımlayın; sonra bu kullanıcıyla giriş yaparak diğer kullanıcıları ekleyebilirsiniz.", false, 13, false, true));
        y.Children.Add(new Border { Height = 16 });
        y.Children.Add(Gorunum.Etiketli(sektor.FirmaEtiketi, Gorunum.IpucluKutu(_firma, sektor.FirmaOrnegi)));
        y.Children.Add(Gorunum.Etiketli("Yönetici adı soyadı", _ad));
        y.Children.Add(Gorunum.Etiketli("E-posta", _eposta));
        y.Children.Add(Gorunum.Etiketli("Şifre (en az 6 karakter)", _sifre));
        y.Children.Add(Gorunum.Etiketli("Şifre (tekrar)", _tekrar));
        y.Children.Add(_hata);
        var kur = Ui.Buton("Kurulumu tamamla", "ana", "onay", Kur);
        kur.IsDefault = true; kur.Margin = new Thickness(0, 12, 0, 0); kur.HorizontalAlignment = HorizontalAlignment.Left;
        y.Children.Add(kur);
        y.Children.Add(new Separator { Margin = new Thickness(0, 22, 0, 14) });
        y.Children.Add(Ui.Yazi("Önce denemek mi istiyorsunuz? Örnek verilerle (" + sektor.DemoFirmaAdi +
            ") başlayın. Demo kullanıcıları @demo.local adreslidir, şifreleri Demo1234.", true, 12.5, false, true));
        var demo = Ui.Buton("Demo verisiyle başla", "ikincil", "kitap", DemoIleBasla);
        demo.Margin = new Thickness(0, 8, 0, 0); demo.HorizontalAlignment = HorizontalAlignment.Left;
        y.Children.Add(demo);
        Content = y;
    }

    private void Kur()
    {
        string firma = _firma.Text.Trim(), ad = _ad.Text.Trim(), eposta = _eposta.Text.Trim();
        string? hata = firma.Length == 0 ? _sektor.FirmaEtiketi + " adını yazın."
            : ad.Length == 0 ? "Yöneticinin adını yazın."
            : !eposta.Contains('@') ? "Geçerli bir e-posta adresi yazın."
            : _sifre.Password.Length < 6 ? "Şifre en az 6 karakter olmalı."
            : _sifre.Password != _tekrar.Password ? "Şifreler aynı değil." : null;
        Gorunum.HataGoster(_hata, hata);
        if (hata != null) return;
        try
        {
            long id = _app.Db.Islem(() =>
            {
                _app.AyarYaz("firma_adi", firma);
                return _app.KullaniciOlustur(ad, eposta, _sifre.Password, "yonetici");
            });
            _app.Kimlik.Ata(id);
            DialogResult = true;
        }
        catch (Hata e) { Gorunum.HataGoster(_hata, e.Message); }
    }

    private void DemoIleBasla()
    {
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            Baslat.DemoYukle(_sektor, _app);
            DialogResult = true;
        }
        catch (Exception e) { Gorunum.HataGoster(_hata, "Demo yüklenemedi: " + e.Message); }
        finally { Mouse.OverrideCursor = null; }
    }
}
