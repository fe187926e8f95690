// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Globalization;
using System.IO;
using System.Text;
using CY.Veri;

namespace CY.Belge;

public enum Hiza { Sol, Iki, Orta, Sag }

public sealed class KutuIcerigi(string baslik, IEnumerable<string> satirlar)
{
    public string Baslik { get; } = baslik;
    public IReadOnlyList<string> Satirlar { get; } = satirlar.ToList();
}

public sealed class Imza(string unvan, string? ad = null)
{
    public string Unvan { get; } = unvan;
    public string? Ad { get; } = ad;
}

internal abstract record Blok;
internal sealed record YaziBlok(string Metin, Hiza Hiza, double Boyut, double Ara, bool Soluk = false, bool Baslik = false) : Blok;
internal sealed record BoslukBlok(double Pt) : Blok;
internal sealed record TabloBlok(IReadOnlyList<string> Basliklar, IReadOnlyList<IReadOnlyList<string>> Satirlar, IReadOnlyList<int> Sag, IReadOnlyList<string>? Toplam) : Blok;
internal sealed record CiftBlok(IReadOnlyList<(string Ad, string Deger)> Satirlar, bool Toplam, int Sag) : Blok;
internal sealed record SutunBlok(IReadOnlyList<(string? Baslik, BelgeIcerigi Icerik)> Sutunlar, bool Cerceve) : Blok;
internal sealed record ImzaBlok(IReadOnlyList<Imza> Imzalar) : Blok;

/// <summary>Belge içeriği: sırayla yazılan bloklar. Metinde **kalın** işaretlenir.</summary>
public class BelgeIcerigi
{
    internal readonly List<Blok> Bloklar = [];

    public void Bolum(string baslik) => Bloklar.Add(new YaziBlok(baslik, Hiza.Sol, 11.5, 4, Baslik: true));
    public void Not(string metin) => Bloklar.Add(new YaziBlok(metin, Hiza.Sol, 8.5, 5, Soluk: true));
    public void Bosluk(double pt) => Bloklar.Add(new BoslukBlok(pt));
    public void Toplamlar(IEnumerable<(string, string)> satirlar) => Bloklar.Add(new CiftBlok(satirlar.ToList(), true, 1));
    public void Toplamlar(IEnumerable<(string, decimal)> satirlar) => Toplamlar(satirlar.Select(s => (s.Item1, Tr.ParaBicim(s.Item2))));
    /// <summary>Ad–değer satırları; <paramref name="sutun"/> sağa yaslanan sütun (0 ad, 1 değer, -1 yok).</summary>
    public void TanimTablosu(IEnumerable<(string, string)> satirlar, int sutun = -1) => Bloklar.Add(new CiftBlok(satirlar.ToList(), false, sutun));

    /// <summary>Düz metin (kalın işaretleri atılmış); testler ve arama için.</summary>
    public virtual string Metin()
    {
        var sb = new StringBuilder();
        MetinYaz(sb);
        return sb.ToString().Replace("**", "");
    }

    internal void MetinYaz(StringBuilder sb)
    {
        foreach (var b in Bloklar)
            switch (b)
            {
                case YaziBlok y: sb.AppendLine(y.Metin); break;
                case TabloBlok t:
                    foreach (var s in t.Satirlar.Prepend(t.Basliklar).Concat(t.Toplam is { } tp ? [tp] : []))
                        sb.AppendLine(string.Join(" | ", s));
                    break;
                case CiftBlok c: foreach (var (ad, deger) in c.Satirlar) sb.AppendLine(ad + ": " + deger); break;
                case SutunBlok s:
                    foreach (var (baslik, icerik) in s.Sutunlar)
                    {
                        if (baslik != null) sb.AppendLine(baslik);
                        icerik.MetinYaz(sb);
                    }
                    break;
                case ImzaBlok i: foreach (var m in i.Imzalar) sb.AppendLine(m.Unvan + ": " + m.Ad); break;
            }
    }
}

/// <summary>A4 belge: başlık (yönetim adı, belge adı, alt başlık, tarih) ve içerik; PDF olarak çizilir.</summary>
public class BelgeYazici : BelgeIcerigi
{
    internal BelgeYazici(string firma, string baslik, string altBaslik, string? ek, DateTime tarih)
        => (Firma, Baslik, AltBaslik, Ek, Tarih) = (firma, baslik, altBaslik, ek, tarih);

    public string Firma { get; }
    public string Baslik { get; }
    public string AltBaslik { get; }
    public string? Ek { get; }
    public DateTime Tarih { get; }

    public void Paragraf(string metin, Hiza hiza = Hiza.Sol) => Bloklar.Add(new YaziBlok(metin, hiza, 10, 6));
    public void Kutu(string baslik, IEnumerable<string> satirlar) => Kutular(new KutuIcerigi(baslik, satirlar));
    public void Kutu(string baslik, string metin) => Kutu(baslik, [metin]);
    public void Kutu(string baslik, Action<BelgeIcerigi> icerik) => Bloklar.Add(new SutunBlok([(baslik, Alt(icerik))], true));
    public void Kutular(params KutuIcerigi[] kutular) =>
        Bloklar.Add(new SutunBlok(kutular.Select(k => ((string?)k.Baslik, Alt(i => i.Bloklar.AddRange(
            k.Satirlar.Select(s => new YaziBlok(s, Hiza.Sol, 9.5, 1)))))).ToList(), true));
    public void Imzalar(params Imza[] imzalar) => Bloklar.Add(new ImzaBlok(imzalar));
    public void IkiSutun(Action<BelgeIcerigi> sol, Action<BelgeIcerigi> sag) =>
        Bloklar.Add(new SutunBlok([(null, Alt(sol)), (null, Alt(sag))], false));

    static BelgeIcerigi Alt(Action<BelgeIcerigi> doldur)
    {
        var i = new BelgeIcerigi();
        doldur(i);
        return i;
    }

    public override string Metin()
    {
        var ust = string.Join("\n", new[] { Firma, Baslik, AltBaslik, Ek, Tarih.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        return ust + "\n" + base.Metin();
    }

    /// <summary>A4 PDF olarak çizer.</summary>
    public byte[] Pdf() => PdfCizici.Ciz(this);

    public void PdfKaydet(string yol)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(yol))!);
        File.WriteAllBytes(yol, Pdf());
    }
}
