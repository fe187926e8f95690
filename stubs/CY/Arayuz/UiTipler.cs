// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Windows;
using System.Windows.Controls;

namespace CY.Arayuz;

/// <summary>Form field width in columns of a 12-column form row.</summary>
public enum AlanGenisligi { Uc = 3, Dort = 4, Alti = 6, Yarim = 6, Sekiz = 8, Tam = 12, Tum = 12 }

/// <summary>A choice of a SecimAlani; the combo box shows <see cref="Metin"/>.</summary>
public sealed class SecimOgesi(string? deger, string metin)
{
    public string? Deger { get; } = deger;
    public string Metin { get; } = metin;
    public override string ToString() => Metin;
}

/// <summary>A table column. From a string, a ":sag" suffix makes it right-aligned.</summary>
public sealed class TabloSutunu(string baslik, bool sag = false, string? oran = null, double minGenislik = 0, bool sar = false)
{
    public string Baslik { get; } = baslik;
    public bool Sag { get; } = sag;
    /// <summary>Grid width: "*", "2.4*", "Auto" or pixels; null means Auto when right-aligned, else "*".</summary>
    public string? Oran { get; } = oran;
    public double MinGenislik { get; } = minGenislik;
    public bool Sar { get; } = sar;

    public static implicit operator TabloSutunu(string s)
        => s.EndsWith(":sag", StringComparison.Ordinal) ? new(s[..^4], true) : new(s);

    internal GridLength Genislik()
    {
        var o = (Oran ?? (Sag ? "Auto" : "*")).Trim();
        if (o.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
        if (o.EndsWith('*'))
            return new(o.Length == 1 ? 1 : double.Parse(o[..^1], System.Globalization.CultureInfo.InvariantCulture), GridUnitType.Star);
        return new(double.Parse(o, System.Globalization.CultureInfo.InvariantCulture));
    }
}

/// <summary>A stack panel that leaves <see cref="Aralik"/> between its visible children.</summary>
public class Yigin : StackPanel
{
    public double Aralik { get; set; }

    protected override Size MeasureOverride(Size alan)
    {
        bool dikey = Orientation == Orientation.Vertical;
        var kisit = dikey ? new Size(alan.Width, double.PositiveInfinity) : new Size(double.PositiveInfinity, alan.Height);
        double ana = 0, yan = 0; int n = 0;
        foreach (UIElement c in InternalChildren)
        {
            c.Measure(kisit);
            if (c.Visibility == Visibility.Collapsed) continue;
            var d = c.DesiredSize;
            ana += (dikey ? d.Height : d.Width) + (n++ > 0 ? Aralik : 0);
            yan = Math.Max(yan, dikey ? d.Width : d.Height);
        }
        return dikey ? new Size(yan, ana) : new Size(ana, yan);
    }

    protected override Size ArrangeOverride(Size son)
    {
        bool dikey = Orientation == Orientation.Vertical;
        double konum = 0; int n = 0;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) { c.Arrange(new Rect()); continue; }
            if (n++ > 0) konum += Aralik;
            var d = c.DesiredSize;
            c.Arrange(dikey ? new Rect(0, konum, son.Width, d.Height) : new Rect(konum, 0, d.Width, son.Height));
            konum += dikey ? d.Height : d.Width;
        }
        return son;
    }
}

/// <summary>Equal-width cells in up to <see cref="Sutun"/> columns; fewer columns when a cell would
/// get narrower than <see cref="MinGenislik"/>. Each row is as tall as its tallest cell.</summary>
public class EsitIzgara : Panel
{
    public int Sutun { get; set; } = 4;
    public double Aralik { get; set; } = 12;
    public double MinGenislik { get; set; }

    int Kolon(double genislik)
    {
        int n = Math.Max(1, Math.Min(Sutun, InternalChildren.Count));
        if (MinGenislik > 0 && !double.IsInfinity(genislik))
            n = Math.Max(1, Math.Min(n, (int)((genislik + Aralik) / (MinGenislik + Aralik))));
        return n;
    }

    double Hucre(double genislik, int n)
        => double.IsInfinity(genislik) ? Math.Max(MinGenislik, 200) : Math.Max(0, (genislik - Aralik * (n - 1)) / n);

    List<double> Satirlar(double hucre, int n, bool olc)
    {
        var yuk = new List<double>();
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            var c = InternalChildren[i];
            if (olc) c.Measure(new Size(hucre, double.PositiveInfinity));
            if (i % n == 0) yuk.Add(0);
            yuk[^1] = Math.Max(yuk[^1], c.DesiredSize.Height);
        }
        return yuk;
    }

    protected override Size MeasureOverride(Size alan)
    {
        int n = Kolon(alan.Width);
        double h = Hucre(alan.Width, n);
        var yuk = Satirlar(h, n, true);
        return new Size(double.IsInfinity(alan.Width) ? h * n + Aralik * (n - 1) : alan.Width,
            yuk.Sum() + Aralik * Math.Max(0, yuk.Count - 1));
    }

    protected override Size ArrangeOverride(Size son)
    {
        int n = Kolon(son.Width);
        double h = Hucre(son.Width, n), y = 0;
        var yuk = Satirlar(h, n, false);
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            int r = i / n;
            if (i % n == 0 && r > 0) y += yuk[r - 1] + Aralik;
            InternalChildren[i].Arrange(new Rect(i % n * (h + Aralik), y, h, yuk[r]));
        }
        return son;
    }
}
