// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Windows;
using System.Windows.Threading;
using CY.Veri;
using Microsoft.Win32;

namespace CY.Arayuz.Ekranlar;

/// <summary>The desktop program: first-run setup or sign-in, then the main window, until the user quits.</summary>
internal static class Masaustu
{
    public static int Calistir(ArayuzSektoru sektor, string dbYolu)
    {
        var uyg = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        uyg.Resources.MergedDictionaries.Add(Tema.Kaynaklar());
        uyg.DispatcherUnhandledException += (_, e) => { HataGoster(sektor, e); e.Handled = true; };
        DisaAktar.KayitYeriSec = (ad, filtre) =>
        {
            var d = new SaveFileDialog { FileName = ad, Filter = filtre };
            return d.ShowDialog() == true ? d.FileName : null;
        };
        Uygulama app;
        try { app = Baslat.UygulamaAc(sektor, dbYolu); }
        catch (Exception e)
        {
            MessageBox.Show("Veritabanı açılamadı: " + e.Message, sektor.Marka.Ad, MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
        if (!app.KullaniciVar && new KurulumPenceresi(sektor, app).ShowDialog() != true) { uyg.Shutdown(); return 0; }
        while (true)
        {
            if (app.Kimlik.Kullanici is null && new GirisPenceresi(sektor, app).ShowDialog() != true) break;
            var ana = new AnaPencere(sektor, app);
            uyg.MainWindow = ana;
            ana.ShowDialog();
            if (!ana.CikisIstendi) break;
            app.Kimlik.Cikis();
        }
        uyg.Shutdown();
        return 0;
    }

    private static void HataGoster(ArayuzSektoru sektor, DispatcherUnhandledExceptionEventArgs e)
    {
        if (e.Exception is Hata h && Gezgin.Hedef is { } g) g.App.Bildir("hata", h.Message);
        else MessageBox.Show(e.Exception.Message, sektor.Marka.Ad, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
