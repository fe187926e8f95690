// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>A table drawn as a Grid: optional title, header row, data rows (striped, or separated by lines),
/// an empty-list message and a bold totals row. Built by <see cref="Ui.Tablo"/>.</summary>
public sealed class TabloGorunumu : Grid
{
    internal TabloGorunumu(IReadOnlyList<TabloSutunu> sutunlar, IReadOnlyList<object?[]> satirlar, object?[]? toplam, Action<int>? tiklama,
        string? bos, bool satirCizgisi, object? baslik, bool kompakt)
    {
        int n = Math.Max(1, sutunlar.Count);
        var dolgu = kompakt ? new Thickness(6, 3, 6, 3) : new Thickness(8, 7, 8, 7);
        foreach (var s in sutunlar) ColumnDefinitions.Add(new ColumnDefinition { Width = s.Genislik(), MinWidth = s.MinGenislik });

        if (baslik != null)
        {
            var u = baslik as UIElement ?? Ui.Yazi(Convert.ToString(baslik, CultureInfo.CurrentCulture) ?? string.Empty, false, 14, true);
            if (u is FrameworkElement f) f.Margin = new Thickness(0, 0, 0, 8);
            Koy(u, Satir(), 0, n);
        }

        int r = Satir();
        Koy(Zemin(new Thickness(0, 0, 0, 1), null), r, 0, n);
        for (int c = 0; c < sutunlar.Count; c++)
        {
            var t = (FrameworkElement)Ui.Hucre(sutunlar[c].Baslik, sutunlar[c].Sag);
            ((TextBlock)t).FontWeight = FontWeights.SemiBold;
            t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            t.Margin = dolgu;
            Koy(t, r, c, 1);
        }

        if (satirlar.Count == 0)
        {
            var t = Ui.Yazi(bos ?? "Kayıt yok.", true, 13, false, true);
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.Margin = new Thickness(8, 16, 8, 16);
            Koy(t, Satir(), 0, n);
        }

        var veriSatiri = new Dictionary<int, int>();
        for (int i = 0; i < satirlar.Count; i++)
        {
            r = Satir();
            veriSatiri[r] = i;
            var serit = !satirCizgisi && i % 2 == 1 ? "ZebraBrush" : null;
            var zemin = Zemin(new Thickness(0, 0, 0, satirCizgisi ? 1 : 0), serit);
            var hucreler = new List<FrameworkElement> { zemin };
            for (int c = 0; c < sutunlar.Count; c++)
            {
                var h = (FrameworkElement)Ui.Hucre(c < satirlar[i].Length ? satirlar[i][c] : null, sutunlar[c].Sag, sutunlar[c].Sar);
                h.Margin = dolgu;
                hucreler.Add(h);
            }
            for (int k = 0; k < hucreler.Count; k++)
            {
                var h = hucreler[k];
                Koy(h, r, Math.Max(0, k - 1), k == 0 ? n : 1);
                if (tiklama == null) continue;
                if (h is not Control) h.Cursor = Cursors.Hand;
                h.MouseEnter += (_, _) => zemin.SetResourceReference(Border.BackgroundProperty, "HoverBrush");
                h.MouseLeave += (_, _) => { if (serit == null) zemin.Background = Brushes.Transparent; else zemin.SetResourceReference(Border.BackgroundProperty, serit); };
            }
        }
        // A click anywhere in a data row opens it, unless a control in the cell (button, check box, list) handled it.
        if (tiklama != null)
            MouseLeftButtonUp += (_, e) =>
            {
                var d = e.OriginalSource as DependencyObject;
                while (d != null && Ust(d) != this) d = Ust(d);
                if (d is UIElement u && veriSatiri.TryGetValue(GetRow(u), out var no)) { e.Handled = true; tiklama(no); }
            };

        if (toplam == null) return;
        r = Satir();
        Koy(Zemin(new Thickness(0, 1, 0, 0), null), r, 0, n);
        for (int c = 0; c < sutunlar.Count && c < toplam.Length; c++)
        {
            var h = (FrameworkElement)Ui.Hucre(toplam[c], sutunlar[c].Sag, false, string.Empty, true);
            h.Margin = dolgu;
            Koy(h, r, c, 1);
        }
    }

    int Satir()
    {
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        return RowDefinitions.Count - 1;
    }

    void Koy(UIElement e, int satir, int sutun, int genislik)
    {
        SetRow(e, satir);
        SetColumn(e, sutun);
        SetColumnSpan(e, genislik);
        Children.Add(e);
    }

    static DependencyObject? Ust(DependencyObject d) => d is Visual ? VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);

    static Border Zemin(Thickness cizgi, string? zeminAnahtari)
    {
        var b = new Border { BorderThickness = cizgi, Background = Brushes.Transparent };
        b.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        if (zeminAnahtari != null) b.SetResourceReference(Border.BackgroundProperty, zeminAnahtari);
        return b;
    }
}
