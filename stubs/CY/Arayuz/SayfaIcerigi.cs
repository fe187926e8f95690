// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Windows;
using System.Windows.Controls;

namespace CY.Arayuz;

/// <summary>A page's content with its title and header buttons.</summary>
public sealed class SayfaIcerigi(UIElement icerik, string? baslik)
{
    public UIElement Icerik { get; } = icerik;
    public string? Baslik { get; } = baslik;
    public List<Button> Aksiyonlar { get; } = [];
}
