// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.IO;
using System.Text.Json;

namespace CY.Veri;

/// <summary>The schema file (sema.json): tables, pages, reports, dashboards and roles.</summary>
public sealed class Sema
{
    public IReadOnlyDictionary<string, Varlik> Tablolar { get; private init; } = new OrderedDictionary<string, Varlik>();
    public IReadOnlyDictionary<string, MenuOgesi> Sayfalar { get; private init; } = new OrderedDictionary<string, MenuOgesi>();
    public IReadOnlyDictionary<string, MenuOgesi> Raporlar { get; private init; } = new OrderedDictionary<string, MenuOgesi>();
    public IReadOnlyDictionary<int, MenuOgesi> Panolar { get; private init; } = new OrderedDictionary<int, MenuOgesi>();
    public IReadOnlyDictionary<string, RolTanimi> Roller { get; private init; } = new OrderedDictionary<string, RolTanimi>();

    public static Sema Yukle(string yol)
    {
        using var belge = JsonDocument.Parse(File.ReadAllText(yol),
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var kok = belge.RootElement;
        return new Sema
        {
            Tablolar = Sozluk(kok, "tablolar", (ad, e) => new Varlik(ad, e)),
            Sayfalar = Sozluk(kok, "sayfalar", Menu),
            Raporlar = Sozluk(kok, "raporlar", Menu),
            Panolar = new OrderedDictionary<int, MenuOgesi>(Sozluk(kok, "panolar", Menu).Select(kv => KeyValuePair.Create(int.Parse(kv.Key), kv.Value))),
            Roller = Sozluk(kok, "roller", (ad, e) => new RolTanimi(Metin(e, "etiket") ?? ad, Liste(e, "oku"), Liste(e, "yaz"))),
        };
    }

    static MenuOgesi Menu(string ad, JsonElement e) => new(Metin(e, "baslik") ?? ad, Metin(e, "menu"), Liste(e, "roller"));

    internal static OrderedDictionary<string, T> Sozluk<T>(JsonElement e, string ad, Func<string, JsonElement, T> yap)
    {
        var d = new OrderedDictionary<string, T>(StringComparer.Ordinal);
        if (e.TryGetProperty(ad, out var o) && o.ValueKind == JsonValueKind.Object)
            foreach (var p in o.EnumerateObject()) d[p.Name] = yap(p.Name, p.Value);
        return d;
    }

    internal static string? Metin(JsonElement e, string ad) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(ad, out var v) && v.ValueKind != JsonValueKind.Null
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) : null;

    internal static bool Bayrak(JsonElement e, string ad) => e.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.True;

    internal static IReadOnlyList<string> Liste(JsonElement e, string ad) =>
        e.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(x => x.ToString()).ToList() : [];

    internal static OrderedDictionary<string, string>? Metinler(JsonElement e, string ad) =>
        e.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.Object
            ? new(v.EnumerateObject().Select(p => KeyValuePair.Create(p.Name, p.Value.ToString())), StringComparer.Ordinal) : null;
}

public sealed record MenuOgesi(string Baslik, string? Menu, IReadOnlyList<string> Roller);
public sealed record RolTanimi(string Etiket, IReadOnlyList<string> Oku, IReadOnlyList<string> Yaz);
public sealed record KalemTanimi(string Tablo, string Anahtar);
public sealed record IslemTanimi(string Etiket, string Hedef, IReadOnlyDictionary<string, string> Parametreler);
public sealed record BelgeTanimi(string Ad, string Etiket);

/// <summary>A table of the schema.</summary>
public sealed class Varlik
{
    public string Ad { get; }
    public string Baslik { get; }
    public string Tekil { get; }
    public string? Menu { get; }
    public string? Gorunum { get; }
    public string? Siralama { get; }
    public IReadOnlyList<string> Liste { get; }
    public KalemTanimi? Kalem { get; }
    public IReadOnlyList<IslemTanimi> Islemler { get; }
    public IReadOnlyList<BelgeTanimi> Belgeler { get; }
    public IReadOnlyList<string> Kvkk { get; }
    public IReadOnlyDictionary<string, Alan> Alanlar { get; }

    internal Varlik(string ad, JsonElement e)
    {
        Ad = ad;
        Baslik = Sema.Metin(e, "baslik") ?? ad;
        Tekil = Sema.Metin(e, "tekil") ?? Baslik;
        Menu = Sema.Metin(e, "menu");
        Gorunum = Sema.Metin(e, "gorunum");
        Siralama = Sema.Metin(e, "siralama");
        Liste = Sema.Liste(e, "liste");
        Kvkk = Sema.Liste(e, "kvkk");
        if (e.TryGetProperty("kalem", out var k) && Sema.Metin(k, "tablo") is { } kt && Sema.Metin(k, "anahtar") is { } ka)
            Kalem = new KalemTanimi(kt, ka);
        Islemler = Dizi(e, "islemler", x => new IslemTanimi(Sema.Metin(x, "etiket") ?? "", Sema.Metin(x, "hedef") ?? "",
            Sema.Metinler(x, "parametreler") ?? new OrderedDictionary<string, string>()));
        Belgeler = Dizi(e, "belgeler", x => new BelgeTanimi(Sema.Metin(x, "ad") ?? "", Sema.Metin(x, "etiket") ?? Sema.Metin(x, "ad") ?? ""));
        Alanlar = Sema.Sozluk(e, "alanlar", (a, x) => new Alan(a, x));
    }

    static List<T> Dizi<T>(JsonElement e, string ad, Func<JsonElement, T> yap) =>
        e.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(yap).ToList() : [];

    public Alan? Alan(string ad) => Alanlar.GetValueOrDefault(ad);
}

/// <summary>A column of a schema table.</summary>
public partial class Alan
{
    public string Ad { get; }
    public string Tur { get; }
    public string Etiket { get; }
    public bool Zorunlu { get; }
    public bool Numara { get; }
    public bool SaltOkunur { get; }
    public bool Gizli { get; }
    public string? Hedef { get; }
    public string? Hesap { get; }
    public string? Toplam { get; }
    public object? Varsayilan { get; }
    public IEnumerable<KeyValuePair<string, string>>? Secenekler { get; }
    public IReadOnlyDictionary<string, string>? Renkler { get; }

    internal Alan(string ad, JsonElement e)
    {
        Ad = ad;
        Tur = Sema.Metin(e, "tur") ?? "metin";
        Etiket = Sema.Metin(e, "etiket") ?? ad;
        Zorunlu = Sema.Bayrak(e, "zorunlu");
        Numara = Sema.Bayrak(e, "numara");
        SaltOkunur = Sema.Bayrak(e, "salt_okunur");
        Gizli = Sema.Bayrak(e, "gizli");
        Hedef = Sema.Metin(e, "hedef");
        Hesap = Sema.Metin(e, "hesap");
        Toplam = Sema.Metin(e, "toplam");
        Secenekler = Sema.Metinler(e, "secenekler");
        Renkler = Sema.Metinler(e, "renkler");
        if (e.TryGetProperty("varsayilan", out var v))
            Varsayilan = v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Number => v.TryGetInt64(out var l) ? l : v.GetDecimal(),
                JsonValueKind.True => 1L,
                JsonValueKind.False => 0L,
                _ => null,
            };
    }

    /// <summary>SQLite column type.</summary>
    internal string Tip => Tur switch { "tam" or "bool" or "ref" => "INTEGER", "ondalik" or "para" => "REAL", _ => "TEXT" };
}
