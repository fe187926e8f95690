// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CY.Arayuz;

public static class Ileti
{
    /// <summary>Yes/no dialog with the given button texts; true for the first.</summary>
    public static bool Sor(string soru, string baslik, string evet, string hayir)
    {
        var w = new Window { Title = baslik, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
        if (Application.Current?.MainWindow is { IsVisible: true } sahip) { w.Owner = sahip; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Button Dugme(string metin, bool sonuc)
        {
            var b = new Button { Content = metin, MinWidth = 90, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4), IsDefault = sonuc, IsCancel = !sonuc };
            b.Click += (_, _) => w.DialogResult = sonuc;
            return b;
        }
        w.Content = new StackPanel
        {
            Margin = new Thickness(20), MaxWidth = 480,
            Children =
            {
                new TextBlock { Text = soru, TextWrapping = TextWrapping.Wrap },
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0), Children = { Dugme(evet, true), Dugme(hayir, false) } },
            },
        };
        return w.ShowDialog() == true;
    }

    public static void Kopyala(string metin, string bildirim)
    {
        Clipboard.SetText(metin);
        Gezgin.Hedef?.App.Bildir("bilgi", bildirim);
    }

    public static void Baglanti(string url) => KabuklaAc(url);

    /// <summary>Opens a file or URL with the program the system associates with it.</summary>
    public static void KabuklaAc(string yol) => Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true })?.Dispose();

    public static string? DosyaSec(string filtre)
    {
        var d = new OpenFileDialog { Filter = filtre };
        return d.ShowDialog() == true ? d.FileName : null;
    }
}
