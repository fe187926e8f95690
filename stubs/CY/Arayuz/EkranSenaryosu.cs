// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
namespace CY.Arayuz;

/// <summary>A page to render with <c>--ekran</c>: file name, target ("s:sayfa" or "r:rapor") and parameters.</summary>
public sealed class EkranSenaryosu(string ad, string hedef, object? parametreler = null)
{
    public string Ad { get; } = ad;
    public string Hedef { get; } = hedef;
    public object? Parametreler { get; } = parametreler;
}
