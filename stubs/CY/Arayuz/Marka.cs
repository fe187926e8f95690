// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
namespace CY.Arayuz;

/// <summary>Product identity shown on the sign-in and main windows.</summary>
public sealed class Marka
{
    public string Ad { get; set; } = "";
    /// <summary>ASCII name: the data folder under the user's local application data.</summary>
    public string AsciiAd { get; set; } = "";
    public string UrunKodu { get; set; } = "";
    public string Sektor { get; set; } = "";
    public string Slogan { get; set; } = "";
    public string Surum { get; set; } = "";
    /// <summary>Brand colour as "#rrggbb".</summary>
    public string Renk { get; set; } = "#3730a3";
    public string Ikon { get; set; } = "";
    /// <summary>Sign-in bullets, each "ikon|metin".</summary>
    public string[] GirisMaddeleri { get; set; } = [];
}
