// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using CY.Veri;

namespace CY.Arayuz.Ekranlar;

/// <summary><c>--ekran</c>: each scenario's page (or report) drawn offscreen and saved as a PNG.</summary>
internal static class EkranGoruntusu
{
    private const double Genislik = 1280, EnFazlaYukseklik = 8000;

    /// <summary>Runs on an STA thread; returns the number of scenarios that could not be drawn.</summary>
    public static int Kaydet(Uygulama app, IReadOnlyList<EkranSenaryosu> senaryolar, string klasor, TextWriter cikti)
    {
        var uyg = Application.Current ?? new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        uyg.Resources.MergedDictionaries.Add(Tema.Kaynaklar());
        int hata = 0;
        foreach (var s in senaryolar)
        {
            try
            {
                var yol = Path.Combine(klasor, s.Ad + ".png");
                PngYaz(Ciz(app, s), yol);
                cikti.WriteLine("OK " + s.Ad + " → " + yol);
            }
            catch (Exception e)
            {
                hata++;
                cikti.WriteLine("FAIL " + s.Ad + ": " + e.Message);
            }
        }
        cikti.WriteLine($"{senaryolar.Count - hata} saved, {hata} failed");
        return hata;
    }

    /// <summary>The scenario's target ("s:sayfa" / "r:rapor") with its parameters, as the main window shows it.</summary>
    private static FrameworkElement Ciz(Uygulama app, EkranSenaryosu s)
    {
        var d = app.Davranis;
        bool rapor = s.Hedef.StartsWith("r:", StringComparison.Ordinal);
        var ad = s.Hedef.Length > 2 && s.Hedef[1] == ':' ? s.Hedef[2..] : s.Hedef;
        var f = (rapor ? d.Raporlar : d.Sayfalar).GetValueOrDefault(ad) ?? throw new Hata("Kayıtlı değil: " + s.Hedef);
        var menu = rapor ? app.Sema.Raporlar : app.Sema.Sayfalar;
        var e = Ekran.Sayfadan(f(app, new SayfaBaglami(Gezgin.MetinSozlugu(s.Parametreler))), menu.TryGetValue(ad, out var m) ? m.Baslik : ad);
        var baslik = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var aksiyonlar = new WrapPanel();
        foreach (var b in e.Aksiyonlar) { b.Margin = new Thickness(8, 0, 0, 0); aksiyonlar.Children.Add(b); }
        DockPanel.SetDock(aksiyonlar, Dock.Right);
        baslik.Children.Add(aksiyonlar);
        baslik.Children.Add(Ui.Yazi(e.Baslik, false, 21, true));
        var y = new StackPanel();
        y.Children.Add(baslik);
        y.Children.Add(e.Icerik);
        var kok = new Border { Padding = new Thickness(20), Width = Genislik, Child = y };
        kok.SetResourceReference(Border.BackgroundProperty, "BackgroundBrush");
        kok.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
        TextElement.SetFontFamily(kok, new FontFamily("Segoe UI"));
        return kok;
    }

    private static void PngYaz(FrameworkElement kok, string yol)
    {
        kok.Measure(new Size(Genislik, double.PositiveInfinity));
        kok.Arrange(new Rect(new Size(Genislik, Math.Min(kok.DesiredSize.Height, EnFazlaYukseklik))));
        kok.UpdateLayout();
        kok.Dispatcher.Invoke(DispatcherPriority.Loaded, () => { });
        int yukseklik = (int)Math.Ceiling(Math.Max(1, Math.Min(kok.ActualHeight, EnFazlaYukseklik)));
        var resim = new RenderTargetBitmap((int)Genislik, yukseklik, 96, 96, PixelFormats.Pbgra32);
        resim.Render(kok);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(resim));
        using var dosya = File.Create(yol);
        png.Save(dosya);
    }
}
