// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
namespace CY.Veri;

/// <summary>A row: column name → value (long, double, string or null as read; any value when written).</summary>
public class Kayit : Dictionary<string, object?>
{
    public Kayit() : base(StringComparer.Ordinal) { }
    public Kayit(IEnumerable<KeyValuePair<string, object?>> veri) : base(veri, StringComparer.Ordinal) { }

    public new object? this[string alan] { get => TryGetValue(alan, out var v) ? v : null; set => base[alan] = value; }
    public long Id => Tam("id");
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string? MetinVeyaNull(string alan) => this[alan] is { } v ? Cevir.Metin(v) : null;
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public long? TamVeyaNull(string alan) => this[alan] is null or "" ? null : Cevir.Tam(this[alan]);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public bool Bool(string alan) => this[alan] is bool b ? b : Cevir.Tam(this[alan]) != 0;
    public bool Bos(string alan) => this[alan] switch
    {
        bool b => !b,
        long or int or double or decimal or float or short or byte => Cevir.Ondalik(this[alan]) == 0,
        var v => Cevir.Bos(v),
    };
    public bool Var(string alan) => this[alan] is not (null or "");
    public Kayit Kopya() => new(this);
}

/// <summary>List filter: "alan" = value, or "alan op" (=, !=, &lt;, &lt;=, &gt;, &gt;=, like, not like, in, not in).
/// Values ":kullanici" (signed-in user id) and ":+30gun" / ":-7gun" (today ± days).</summary>
public class Kosul : Dictionary<string, object?>
{
    public Kosul() : base(StringComparer.Ordinal) { }
}

public sealed class KaydetSecenek
{
    /// <summary>No Degisti event (no screen refresh or toast).</summary>
    public bool Sessiz { get; set; }
    /// <summary>Write the audit entry (gunluk).</summary>
    public bool Denetim { get; set; } = true;
    public static KaydetSecenek SessizSecenek => new() { Sessiz = true };
}

public class Hata(string mesaj) : Exception(mesaj);

public class DogrulamaHatasi(Dictionary<string, string> hatalar)
    : Hata(string.Join(Environment.NewLine, hatalar.Values))
{
    public Dictionary<string, string> Hatalar { get; } = hatalar;
}

public sealed record PostaSonucu(bool Ok, string? Hata, string Durum);
