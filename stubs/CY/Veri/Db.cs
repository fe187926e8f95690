// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>Raw SQL on the SQLite file. `?` placeholders bind in order; results are long, double, string or null.</summary>
public sealed partial class Db
{
    readonly SqliteConnection baglanti;
    readonly Dictionary<string, HashSet<string>> kolonlar = new(StringComparer.Ordinal);
    SqliteTransaction? islem;
    int derinlik;

    internal Db(string yol)
    {
        baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = yol, Pooling = false }.ToString());
        baglanti.Open();
        Sorgu("PRAGMA foreign_keys = OFF"); Sorgu("PRAGMA journal_mode = WAL"); Sorgu("PRAGMA synchronous = NORMAL");
    }

    public Kayit? Satir(string sql, params object?[] p) => Oku(sql, p, 1).FirstOrDefault();
    public List<Kayit> Satirlar(string sql, params object?[] p) => Oku(sql, p, 0);
    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));
    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));
    public string? DegerMetin(string sql, params object?[] p) => Deger(sql, p) is { } v ? Cevir.Metin(v) : null;
    public List<long> KolonTam(string sql, params object?[] p) => Oku(sql, p, 0).Select(k => Cevir.Tam(k.Values.FirstOrDefault())).ToList();
    public int Sorgu(string sql, params object?[] p) { using var c = Komut(sql, p); return c.ExecuteNonQuery(); }

    /// <summary>Raw UPDATE of the given columns that exist in the table (no hooks, no stamps).</summary>
    public int Guncelle(string tablo, IEnumerable<KeyValuePair<string, object?>> degerler, long id)
    {
        var d = Suz(tablo, degerler);
        if (d.Count == 0) return 0;
        return Sorgu($"UPDATE `{tablo}` SET {string.Join(", ", d.Select(kv => $"`{kv.Key}` = ?"))} WHERE `id` = ?", [.. d.Select(kv => kv.Value), id]);
    }

    /// <summary>Raw INSERT of the given columns that exist in the table; returns the new id.</summary>
    public long Ekle(string tablo, IEnumerable<KeyValuePair<string, object?>> satir)
    {
        var d = Suz(tablo, satir);
        Sorgu(d.Count == 0 ? $"INSERT INTO `{tablo}` DEFAULT VALUES"
            : $"INSERT INTO `{tablo}` ({string.Join(", ", d.Select(kv => $"`{kv.Key}`"))}) VALUES ({string.Join(", ", d.Select(_ => "?"))})",
            [.. d.Select(kv => kv.Value)]);
        return DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>Runs f in a transaction; nested calls use a savepoint. Commits, or rolls back and rethrows.</summary>
    public T Islem<T>(Func<T> f)
    {
        var nokta = "n" + derinlik;
        if (islem is null) islem = baglanti.BeginTransaction(); else islem.Save(nokta);
        derinlik++;
        try
        {
            var r = f();
            if (--derinlik == 0) { islem.Commit(); islem.Dispose(); islem = null; } else islem.Release(nokta);
            return r;
        }
        catch
        {
            if (derinlik > 0 && --derinlik == 0) { islem!.Rollback(); islem.Dispose(); islem = null; }
            else { islem?.Rollback(nokta); islem?.Release(nokta); }
            throw;
        }
    }

    public void Islem(Action a) => Islem(() => { a(); return 0; });

    internal HashSet<string> Kolonlar(string tablo)
    {
        if (!kolonlar.TryGetValue(tablo, out var k))
            kolonlar[tablo] = k = Oku($"PRAGMA table_info(`{tablo}`)", [], 0).Select(r => r.Metin("name")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return k;
    }

    internal void OnbellekTemizle() => kolonlar.Clear();

    internal void Kapat() { islem?.Dispose(); islem = null; baglanti.Dispose(); }

    /// <summary>Evaluates a SQLite expression whose @alan names take the record's values.</summary>
    internal object? Ifade(string ifade, Kayit k)
    {
        using var c = Komut("SELECT " + ifade, []);
        foreach (Match m in AdRegex().Matches(ifade))
            if (!c.Parameters.Contains(m.Value)) c.Parameters.AddWithValue(m.Value, Param(k[m.Groups[1].Value]));
        return Sonuc(c.ExecuteScalar());
    }

    object? Deger(string sql, object?[] p) { using var c = Komut(sql, p); return Sonuc(c.ExecuteScalar()); }

    List<Kayit> Oku(string sql, object?[] p, int sinir)
    {
        using var c = Komut(sql, p);
        using var r = c.ExecuteReader();
        var liste = new List<Kayit>();
        while ((sinir == 0 || liste.Count < sinir) && r.Read())
        {
            var k = new Kayit();
            for (int i = 0; i < r.FieldCount; i++) k[r.GetName(i)] = Sonuc(r.GetValue(i));
            liste.Add(k);
        }
        return liste;
    }

    Dictionary<string, object?> Suz(string tablo, IEnumerable<KeyValuePair<string, object?>> d)
    {
        var k = Kolonlar(tablo);
        return d.Where(kv => kv.Key != "id" && k.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    SqliteCommand Komut(string sql, object?[]? p)
    {
        p ??= [null];
        var c = baglanti.CreateCommand();
        c.Transaction = islem;
        var sb = new StringBuilder(sql.Length + 8);
        char tirnak = '\0'; int n = 0;
        for (int i = 0; i < sql.Length; i++)
        {
            char ch = sql[i];
            sb.Append(ch);
            if (tirnak != '\0') { if (ch == tirnak) tirnak = '\0'; }
            else if (ch is '\'' or '"' or '`') tirnak = ch;
            else if (ch == '?' && (i + 1 == sql.Length || !char.IsAsciiDigit(sql[i + 1])))
            {
                sb.Append((++n).ToString(CultureInfo.InvariantCulture));
                c.Parameters.AddWithValue("?" + n, n <= p.Length ? Param(p[n - 1]) : DBNull.Value);
            }
        }
        c.CommandText = sb.ToString();
        return c;
    }

    static object Param(object? v) => v switch
    {
        null => DBNull.Value,
        bool b => b ? 1L : 0L,
        DateTime or DateOnly => Cevir.Metin(v),
        decimal m => (double)m,
        _ => v,
    };

    static object? Sonuc(object? v) => v is DBNull ? null : v;

    [GeneratedRegex(@"@(\w+)")]
    private static partial Regex AdRegex();
}
