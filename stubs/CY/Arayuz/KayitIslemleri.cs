// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
namespace CY.Arayuz;

public static class KayitIslemleri
{
    /// <summary>Tells open views that records of the table changed (id 0 = any).</summary>
    public static void Duyur(string tablo, long id = 0) => Gezgin.Hedef?.Duyur(tablo, id);
}
