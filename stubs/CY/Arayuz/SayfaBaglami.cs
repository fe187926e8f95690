// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Globalization;

namespace CY.Arayuz;

/// <summary>Parameters and refresh hook of an open page or report.</summary>
public sealed class SayfaBaglami(Dictionary<string, string?>? p = null)
{
    public Dictionary<string, string?> Parametreler { get; } = p ?? new(StringComparer.Ordinal);

    /// <summary>Set by the host: re-renders the page.</summary>
    public Action? YenileIstegi { get; set; }

    public string? Al(string ad) => Parametreler.TryGetValue(ad, out var v) ? v : null;

    public long AlTam(string ad, long varsayilan = 0) =>
        long.TryParse(Al(ad), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : varsayilan;

    public void Yenile() => YenileIstegi?.Invoke();

    public long? YeniKayit(string tablo, Dictionary<string, object?>? onDeger = null) => Gezgin.YeniKayit(tablo, onDeger);
}
