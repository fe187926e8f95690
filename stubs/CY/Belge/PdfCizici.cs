// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Globalization;
using System.IO;
using CY.Veri;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace CY.Belge;

/// <summary>Belge bloklarını A4 sayfalara yerleştirip PDFsharp ile çizer.</summary>
internal static class PdfCizici
{
    const double SayfaG = 595.28, SayfaY = 841.89, Kenar = 48, Ust = 44, Alt = 58;
    static readonly object Kilit = new();
    static readonly XColor Vurgu = XColor.FromArgb(31, 58, 95), Gri = XColor.FromArgb(85, 85, 85),
        Cizgi = XColor.FromArgb(175, 175, 175), Zemin = XColor.FromArgb(234, 238, 243);
    static readonly Dictionary<(double, bool), XFont> Fontlar = [];
    static XGraphics? olcer;

    static PdfCizici() => GlobalFontSettings.FontResolver ??= new YaziTipleri();

    /// <summary>Ayrılmaz çizim parçası: yükseklik ve (g, x, y) çizimi. Bagli: sonrakiyle aynı sayfada kalır; Tekrar: yeni sayfada önce çizilir.</summary>
    sealed record Parca(double H, Action<XGraphics, double, double> Ciz, bool Bagli = false, Parca? Tekrar = null);
    sealed record Kelime(List<(string T, bool K)> P, double G);
    sealed record Satir(List<Kelime> K, bool Son);

    public static byte[] Ciz(BelgeYazici b)
    {
        lock (Kilit)
        {
            if (!YaziTipleri.Var) throw new Hata("PDF için yazı tipi bulunamadı (Linux'ta fonts-dejavu-core paketi gerekir).");
            olcer ??= XGraphics.CreateMeasureContext(new XSize(SayfaG, SayfaY), XGraphicsUnit.Point, XPageDirection.Downwards, null);
            var w = SayfaG - 2 * Kenar;
            var doc = new PdfDocument();
            (doc.Info.Title, doc.Info.Author, doc.Info.Creator) = (b.Baslik, b.Firma, "SiteDefter");
            XGraphics g = null!;
            double y = 0;
            void YeniSayfa()
            {
                g?.Dispose();
                g = XGraphics.FromPdfPage(doc.AddPage());
                y = Ust;
            }
            YeniSayfa();
            var parcalar = new List<Parca> { Baslik(b, w) };
            parcalar.AddRange(Parcalar(b, w));
            for (var i = 0; i < parcalar.Count; i++)
            {
                var p = parcalar[i];
                var gerek = p.H + (p.Bagli && i + 1 < parcalar.Count ? parcalar[i + 1].H : 0);
                if (y + gerek > SayfaY - Alt && y > Ust)
                {
                    YeniSayfa();
                    if (p.Tekrar is { } t) { t.Ciz(g, Kenar, y); y += t.H; }
                }
                p.Ciz(g, Kenar, y);
                y += p.H;
            }
            g.Dispose();
            for (var i = 0; i < doc.PageCount; i++)
            {
                using var ag = XGraphics.FromPdfPage(doc.Pages[i], XGraphicsPdfPageOptions.Append);
                ag.DrawLine(new XPen(Cizgi, 0.5), Kenar, SayfaY - 42, SayfaG - Kenar, SayfaY - 42);
                Metin(b.Firma + " · " + b.Baslik, w * 0.75, 7.5, renk: Gri).Ciz(ag, Kenar, SayfaY - 38);
                Metin($"Sayfa {i + 1} / {doc.PageCount}", w, 7.5, Hiza.Sag, Gri).Ciz(ag, Kenar, SayfaY - 38);
            }
            using var ms = new MemoryStream();
            doc.Save(ms);
            return ms.ToArray();
        }
    }

    static Parca Baslik(BelgeYazici b, double w)
    {
        var firma = Metin("**" + b.Firma + "**", w * 0.7, 9, renk: Vurgu);
        var tarih = Metin(b.Tarih.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), w, 9, Hiza.Sag, Gri);
        var baslik = Metin("**" + b.Baslik + "**", w, 16);
        var alt = Metin(b.AltBaslik, w, 10.5, renk: Gri);
        var ek = Metin(b.Ek ?? "", w, 9, renk: Gri);
        var altH = (b.AltBaslik.Length > 0 ? alt.H : 0) + (string.IsNullOrEmpty(b.Ek) ? 0 : ek.H);
        return new(firma.H + baslik.H + altH + 22, (g, x, y) =>
        {
            firma.Ciz(g, x, y);
            tarih.Ciz(g, x, y);
            baslik.Ciz(g, x, y += firma.H + 4);
            y += baslik.H;
            if (b.AltBaslik.Length > 0) { alt.Ciz(g, x, y); y += alt.H; }
            if (!string.IsNullOrEmpty(b.Ek)) { ek.Ciz(g, x, y); y += ek.H; }
            g.DrawLine(new XPen(Vurgu, 1.2), x, y + 5, x + w, y + 5);
        });
    }

    static List<Parca> Parcalar(BelgeIcerigi icerik, double w)
    {
        var l = new List<Parca>();
        foreach (var blok in icerik.Bloklar)
            switch (blok)
            {
                case YaziBlok { Baslik: true } y:
                    var bas = Metin("**" + y.Metin + "**", w, y.Boyut, renk: Vurgu);
                    l.Add(new(bas.H + 8 + y.Ara + 2, (g, x, yy) =>
                    {
                        bas.Ciz(g, x, yy + 8);
                        g.DrawLine(new XPen(Vurgu, 0.6), x, yy + 9 + bas.H, x + w, yy + 9 + bas.H);
                    }, true));
                    break;
                case YaziBlok y:
                    var satirlar = Sar(y.Metin, w, y.Boyut);
                    var lh = y.Boyut * 1.32;
                    for (var i = 0; i < satirlar.Count; i++)
                    {
                        var s = satirlar[i];
                        l.Add(new(lh + (i == satirlar.Count - 1 ? y.Ara : 0),
                            (g, x, yy) => SatirCiz(g, s, x, yy, w, y.Boyut, y.Hiza, y.Soluk ? Gri : XColors.Black)));
                    }
                    break;
                case BoslukBlok b: l.Add(new(b.Pt, (_, _, _) => { })); break;
                case TabloBlok t: l.AddRange(Tablo(t, w)); break;
                case CiftBlok c: l.Add(Cift(c, w)); break;
                case SutunBlok s: l.Add(Sutunlar(s, w)); break;
                case ImzaBlok i: l.Add(Imzalar(i, w)); break;
            }
        return l;
    }

    static IEnumerable<Parca> Tablo(TabloBlok t, double w)
    {
        var n = t.Basliklar.Count;
        double boyut = n >= 7 ? 7.8 : 8.5, pad = 3;
        List<string> Tam(IReadOnlyList<string> s) => Enumerable.Range(0, n).Select(i => i < s.Count ? s[i] : "").ToList();
        var satirlar = t.Satirlar.Select(Tam).ToList();
        // A short total row is aligned to the last columns.
        var toplam = t.Toplam is { } tp ? Enumerable.Range(0, n).Select(i => i - (n - tp.Count) is var j && j >= 0 && j < tp.Count ? tp[j] : "").ToList() : null;
        double[] dogal = new double[n], enAz = new double[n];
        foreach (var (s, kalin) in satirlar.Select(r => (r, false)).Append((Tam(t.Basliklar), true)))
            for (var i = 0; i < n; i++)
            {
                var (d, k) = (Duz(s[i]), kalin || s[i].Contains("**"));
                dogal[i] = Math.Max(dogal[i], G(d, boyut, k) + 2 * pad + 1);
                enAz[i] = Math.Max(enAz[i], d.Split(' ').Max(x => G(x, boyut, k)) + 2 * pad + 1);
            }
        // Columns narrower than a fair share keep their natural width; the rest share what is left.
        var (gen, acik, bos) = ((double[])dogal.Clone(), Enumerable.Range(0, n).ToList(), w);
        for (var degisti = dogal.Sum() > w; degisti;)
        {
            var pay = bos / acik.Count;
            var dar = acik.Where(i => dogal[i] <= pay).ToList();
            (degisti, bos) = (dar.Count > 0 && dar.Count < acik.Count, bos - dar.Sum(i => dogal[i]));
            acik.RemoveAll(dar.Contains);
            if (!degisti) acik.ForEach(i => gen[i] = Math.Max(enAz[i], bos * dogal[i] / acik.Sum(j => dogal[j])));
        }
        var olcek = w / gen.Sum();
        for (var i = 0; i < n; i++) gen[i] *= olcek;
        Parca Sira(List<string> h, bool baslik, bool alt)
        {
            var hucre = h.Select((m, i) => Metin(baslik ? "**" + m + "**" : m, gen[i] - 2 * pad, boyut,
                t.Sag.Contains(i) ? Hiza.Sag : Hiza.Sol)).ToList();
            var H = hucre.Max(c => c.H) + 2 * pad;
            return new(H, (g, x, y) =>
            {
                if (baslik || alt) g.DrawRectangle(new XSolidBrush(Zemin), x, y, w, H);
                if (alt) g.DrawLine(new XPen(Vurgu, 0.8), x, y, x + w, y);
                var cx = x;
                for (var i = 0; i < n; i++) { hucre[i].Ciz(g, cx + pad, y + pad); cx += gen[i]; }
                g.DrawLine(new XPen(baslik ? Vurgu : Cizgi, baslik ? 0.8 : 0.4), x, y + H, x + w, y + H);
            }, baslik);
        }
        var ust = Sira(Tam(t.Basliklar), true, false);
        yield return ust;
        foreach (var s in satirlar) yield return Sira(s, false, false) with { Tekrar = ust };
        if (toplam != null) yield return Sira(toplam, false, true) with { Tekrar = ust };
        yield return new(8, (_, _, _) => { });
    }

    static Parca Cift(CiftBlok c, double w)
    {
        const double boyut = 9.5, pad = 2.5;
        double alan = c.Toplam ? Math.Min(w, Math.Max(250, w * 0.55)) : w, ic = c.Toplam ? 5 : 0;
        var adG = Math.Min(c.Satirlar.Select(s => G(Duz(s.Ad), boyut, c.Toplam)).DefaultIfEmpty().Max() + 2 * ic + 10,
                           alan * (c.Toplam ? 0.62 : 0.42));
        var satirlar = c.Satirlar.Select((s, i) =>
        {
            var son = c.Toplam && i == c.Satirlar.Count - 1;
            var k = son ? "**" : "";
            var ad = Metin(k + s.Ad + k, adG - ic - 8, boyut, c.Sag == 0 ? Hiza.Sag : Hiza.Sol, c.Toplam ? XColors.Black : Gri);
            var deger = Metin(k + s.Deger + k, alan - adG - ic, boyut, c.Sag == 1 ? Hiza.Sag : Hiza.Sol);
            return (ad, deger, H: Math.Max(ad.H, deger.H) + 2 * pad, son);
        }).ToList();
        var H = satirlar.Sum(s => s.H);
        return new(H + 8, (g, x, y) =>
        {
            x += w - alan;
            if (c.Toplam) g.DrawRectangle(new XSolidBrush(Zemin), x, y, alan, H);
            foreach (var s in satirlar)
            {
                if (s.son) g.DrawLine(new XPen(Vurgu, 0.8), x, y, x + alan, y);
                s.ad.Ciz(g, x + ic, y + pad);
                s.deger.Ciz(g, x + adG, y + pad);
                y += s.H;
            }
        });
    }

    static Parca Sutunlar(SutunBlok s, double w)
    {
        var n = s.Sutunlar.Count;
        double ara = s.Cerceve ? 10 : 18, ic = s.Cerceve ? 6 : 0, sw = (w - ara * (n - 1)) / n;
        var kolonlar = s.Sutunlar.Select(k => (Baslik: Metin("**" + k.Baslik + "**", sw - 2 * ic, 9, renk: Vurgu), Var: k.Baslik != null,
            P: Parcalar(k.Icerik, sw - 2 * ic))).ToList();
        var baslikH = kolonlar.Max(k => k.Var ? k.Baslik.H + 6 : 0);
        var H = baslikH + kolonlar.Max(k => k.P.Sum(p => p.H)) + 2 * ic;
        return new(H + 8, (g, x, y) =>
        {
            for (var i = 0; i < n; i++)
            {
                var (kx, k) = (x + i * (sw + ara), kolonlar[i]);
                if (s.Cerceve)
                {
                    g.DrawRectangle(new XSolidBrush(Zemin), kx, y, sw, baslikH);
                    g.DrawRectangle(new XPen(Cizgi, 0.6), kx, y, sw, H);
                    if (k.Var) k.Baslik.Ciz(g, kx + ic, y + 3);
                }
                var ky = y + baslikH + ic;
                foreach (var p in k.P) { p.Ciz(g, kx + ic, ky); ky += p.H; }
            }
        });
    }

    static Parca Imzalar(ImzaBlok b, double w)
    {
        var sw = w / Math.Max(1, b.Imzalar.Count);
        var kisiler = b.Imzalar.Select(m => (Unvan: Metin("**" + m.Unvan + "**", sw * 0.8, 9, Hiza.Orta),
            Ad: Metin(m.Ad ?? "", sw * 0.8, 9, Hiza.Orta, Gri))).ToList();
        var yazi = kisiler.Select(k => k.Unvan.H + k.Ad.H).DefaultIfEmpty().Max();
        return new(18 + yazi + 40, (g, x, y) =>
        {
            for (var i = 0; i < kisiler.Count; i++)
            {
                var cx = x + i * sw + sw * 0.1;
                kisiler[i].Unvan.Ciz(g, cx, y + 18);
                kisiler[i].Ad.Ciz(g, cx, y + 18 + kisiler[i].Unvan.H);
                g.DrawLine(new XPen(Gri, 0.6) { DashStyle = XDashStyle.Dot }, cx, y + 18 + yazi + 34, cx + sw * 0.8, y + 18 + yazi + 34);
            }
        });
    }

    static (double H, Action<XGraphics, double, double> Ciz) Metin(string metin, double w, double boyut, Hiza hiza = Hiza.Sol, XColor? renk = null)
    {
        var satirlar = Sar(metin, w, boyut);
        var lh = boyut * 1.32;
        return (satirlar.Count * lh, (g, x, y) =>
        {
            foreach (var s in satirlar) { SatirCiz(g, s, x, y, w, boyut, hiza, renk ?? XColors.Black); y += lh; }
        });
    }

    /// <summary>Metni genişliğe göre satırlara böler; "**" kalını açıp kapar, "\n" satır kırar.</summary>
    static List<Satir> Sar(string metin, double w, double boyut)
    {
        var sonuc = new List<Satir>();
        var (kalin, bosluk) = (false, G(" ", boyut, false));
        foreach (var paragraf in metin.Replace("\r\n", "\n").Split('\n'))
        {
            var (satir, x) = (new List<Kelime>(), 0.0);
            foreach (var ham in paragraf.Split(' '))
            {
                var p = new List<(string, bool)>();
                var dilim = ham.Split("**");
                for (var i = 0; i < dilim.Length; i++)
                {
                    if (i > 0) kalin = !kalin;
                    if (dilim[i].Length > 0) p.Add((dilim[i], kalin));
                }
                foreach (var k in Bol(p, w, boyut))
                {
                    if (satir.Count > 0 && x + bosluk + k.G > w) { sonuc.Add(new(satir, false)); (satir, x) = ([], 0); }
                    x += (satir.Count > 0 ? bosluk : 0) + k.G;
                    satir.Add(k);
                }
            }
            sonuc.Add(new(satir, true));
        }
        return sonuc;
    }

    /// <summary>Satıra sığmayan kelimeyi harf harf böler.</summary>
    static IEnumerable<Kelime> Bol(List<(string T, bool K)> p, double w, double boyut)
    {
        if (p.Count == 0) yield break;
        var toplam = p.Sum(x => G(x.T, boyut, x.K));
        if (toplam <= w) { yield return new(p, toplam); yield break; }
        var (parca, pg) = (new List<(string T, bool K)>(), 0.0);
        foreach (var (t, k) in p)
            foreach (var c in t)
            {
                var cg = G(c.ToString(), boyut, k);
                if (pg + cg > w && pg > 0) { yield return new(parca, pg); (parca, pg) = ([], 0); }
                if (parca.Count > 0 && parca[^1].K == k) parca[^1] = (parca[^1].T + c, k); else parca.Add((c.ToString(), k));
                pg += cg;
            }
        if (parca.Count > 0) yield return new(parca, pg);
    }

    static void SatirCiz(XGraphics g, Satir s, double x, double y, double w, double boyut, Hiza hiza, XColor renk)
    {
        var bosluk = G(" ", boyut, false);
        var dolu = s.K.Sum(k => k.G) + bosluk * Math.Max(0, s.K.Count - 1);
        var ara = hiza == Hiza.Iki && !s.Son && s.K.Count > 1 && (w - dolu) / (s.K.Count - 1) < bosluk * 4 ? bosluk + (w - dolu) / (s.K.Count - 1) : bosluk;
        x += hiza switch { Hiza.Orta => (w - dolu) / 2, Hiza.Sag => w - dolu, _ => 0 };
        var firca = new XSolidBrush(renk);
        foreach (var k in s.K)
        {
            var kx = x;
            foreach (var (t, kalin) in k.P)
            {
                g.DrawString(t, Font(boyut, kalin), firca, kx, y, XStringFormats.TopLeft);
                kx += G(t, boyut, kalin);
            }
            x += k.G + ara;
        }
    }

    static string Duz(string s) => s.Replace("**", "");

    static double G(string t, double boyut, bool kalin) => t.Length == 0 ? 0 : olcer!.MeasureString(t, Font(boyut, kalin)).Width;

    static XFont Font(double boyut, bool kalin) => Fontlar.TryGetValue((boyut, kalin), out var f) ? f
        : Fontlar[(boyut, kalin)] = new XFont(YaziTipleri.Aile, boyut, kalin ? XFontStyleEx.Bold : XFontStyleEx.Regular,
            new XPdfFontOptions(PdfFontEncoding.Unicode));
}

/// <summary>PDFsharp yazı tipi çözücüsü: Windows'ta Arial/Segoe UI, Linux'ta DejaVu Sans.</summary>
internal sealed class YaziTipleri : IFontResolver
{
    public const string Aile = "SdSans";
    static readonly (string Duz, string Kalin)? Dosyalar = Bul();
    public static bool Var => Dosyalar != null;

    static (string, string)? Bul()
    {
        var win = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
        (string, string)[] adaylar = OperatingSystem.IsWindows()
            ? [(Path.Combine(win, "arial.ttf"), Path.Combine(win, "arialbd.ttf")), (Path.Combine(win, "segoeui.ttf"), Path.Combine(win, "segoeuib.ttf"))]
            : [("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf"),
               ("/usr/share/fonts/TTF/DejaVuSans.ttf", "/usr/share/fonts/TTF/DejaVuSans-Bold.ttf"),
               ("/usr/share/fonts/dejavu-sans-fonts/DejaVuSans.ttf", "/usr/share/fonts/dejavu-sans-fonts/DejaVuSans-Bold.ttf")];
        foreach (var a in adaylar)
            if (File.Exists(a.Item1) && File.Exists(a.Item2)) return a;
        return null;
    }

    public FontResolverInfo? ResolveTypeface(string aile, bool kalin, bool egik) => new(kalin ? "sd-kalin" : "sd-duz");

    public byte[]? GetFont(string yuz) => Dosyalar is { } d ? File.ReadAllBytes(yuz == "sd-kalin" ? d.Kalin : d.Duz) : null;
}
