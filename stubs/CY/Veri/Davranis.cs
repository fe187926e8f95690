// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using CY.Arayuz;
using CY.Belge;

namespace CY.Veri;

/// <summary>Hook registry filled by the sector's Davranislar; read by Uygulama and the screens.</summary>
public sealed class Davranis
{
    readonly Dictionary<string, Dictionary<string, Func<Kayit, Uygulama, object?>>> sanallar = new();
    readonly Dictionary<string, Dictionary<string, Func<Uygulama, object?>>> varsayilanlar = new();
    internal readonly Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>>> Oncekiler = new();
    internal readonly Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> Sonrakiler = new();
    internal readonly Dictionary<string, List<Action<Kayit, Uygulama>>> SilOncekiler = new(), SilSonrakiler = new();
    readonly Dictionary<string, Func<Kayit, Uygulama, object?>> detayEkleri = new();
    readonly Dictionary<string, Func<Kayit, Uygulama, string?>> satirRenkleri = new();
    readonly Dictionary<(string Tablo, int No), Func<Kayit, Uygulama, bool>> islemKosullari = new();
    readonly Dictionary<string, Func<Uygulama, Kosul?>> listeKosullari = new();
    readonly Dictionary<int, Func<Uygulama, object>> panolar = new();
    readonly Dictionary<string, Func<Uygulama, SayfaBaglami, object>> raporlar = new(), sayfalar = new();
    readonly Dictionary<string, Func<Kayit, Uygulama, bool>> belgeKosullari = new();
    readonly Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> belgeler = new();

    public void Sanal(string tablo, string alan, Func<Kayit, Uygulama, object?> f) => Al(sanallar, tablo)[alan] = f;
    public void KaydetOnce(string tablo, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> f) => Liste(Oncekiler, tablo).Add(f);
    public void KaydetSonra(string tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> f) => Liste(Sonrakiler, tablo).Add(f);
    public void SilOnce(string tablo, Action<Kayit, Uygulama> f) => Liste(SilOncekiler, tablo).Add(f);
    public void SilSonra(string tablo, Action<Kayit, Uygulama> f) => Liste(SilSonrakiler, tablo).Add(f);
    public void DetayEk(string tablo, Func<Kayit, Uygulama, object?> f) => detayEkleri[tablo] = f;
    public void SatirRengi(string tablo, Func<Kayit, Uygulama, string?> f) => satirRenkleri[tablo] = f;
    public void Varsayilan(string tablo, string alan, Func<Uygulama, object?> f) => Al(varsayilanlar, tablo)[alan] = f;
    public void IslemKosulu(string tablo, int no, Func<Kayit, Uygulama, bool> f) => islemKosullari[(tablo, no)] = f;
    public void ListeKosul(string tablo, Func<Uygulama, Kosul?> f) => listeKosullari[tablo] = f;
    public void PanoOzel(int no, Func<Uygulama, object> f) => panolar[no] = f;
    public void Rapor(string anahtar, Func<Uygulama, SayfaBaglami, object> f) => raporlar[anahtar] = f;
    public void Sayfa(string anahtar, Func<Uygulama, SayfaBaglami, object> f) => sayfalar[anahtar] = f;
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> f) => belgeKosullari[belge] = f;
    public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> f) => belgeler[belge] = f;
    public void Demo(Action<Uygulama> f) => DemoYukle = f;
    public void Test(string ad, Action<Uygulama> f) => Testler.Add((ad, f));

    /// <summary>tablo → (alan → virtual column).</summary>
    public IReadOnlyDictionary<string, Dictionary<string, Func<Kayit, Uygulama, object?>>> Sanallar => sanallar;
    /// <summary>tablo → (alan → default on insert).</summary>
    public IReadOnlyDictionary<string, Dictionary<string, Func<Uygulama, object?>>> Varsayilanlar => varsayilanlar;
    public IReadOnlyDictionary<string, Func<Kayit, Uygulama, object?>> DetayEkleri => detayEkleri;
    public IReadOnlyDictionary<int, Func<Uygulama, object>> Panolar => panolar;
    public IReadOnlyDictionary<string, Func<Uygulama, SayfaBaglami, object>> Raporlar => raporlar;
    public IReadOnlyDictionary<string, Func<Uygulama, SayfaBaglami, object>> Sayfalar => sayfalar;
    public IReadOnlyDictionary<string, Action<BelgeYazici, Kayit, Uygulama>> Belgeler => belgeler;
    public Action<Uygulama>? DemoYukle { get; private set; }
    public List<(string Ad, Action<Uygulama> Calistir)> Testler { get; } = new();

    public Kosul? ListeKosulu(string tablo, Uygulama app) => listeKosullari.TryGetValue(tablo, out var f) ? f(app) : null;
    public bool IslemAcik(string tablo, int no, Kayit k, Uygulama app) => !islemKosullari.TryGetValue((tablo, no), out var f) || f(k, app);
    public bool BelgeAcik(string belge, Kayit k, Uygulama app) => !belgeKosullari.TryGetValue(belge, out var f) || f(k, app);
    public string? Renk(string tablo, Kayit k, Uygulama app) => satirRenkleri.TryGetValue(tablo, out var f) ? f(k, app) : null;

    static Dictionary<string, T> Al<T>(Dictionary<string, Dictionary<string, T>> d, string tablo) =>
        d.TryGetValue(tablo, out var x) ? x : d[tablo] = new(StringComparer.Ordinal);
    static List<T> Liste<T>(Dictionary<string, List<T>> d, string tablo) => d.TryGetValue(tablo, out var x) ? x : d[tablo] = [];
}
