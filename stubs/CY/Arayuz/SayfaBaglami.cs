// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
namespace CY.Arayuz;

/// <summary>Parameters and refresh hook of an open page or report (owner F2 fills this in).</summary>
public sealed class SayfaBaglami
{
}
