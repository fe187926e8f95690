/*
 * Checks that the in-app test mode reports a clean run, and that every page, report, dashboard and
 * document the schema declares has a matching registered behaviour.
 */
using CY.Arayuz;

namespace SiteDefter.Tests;

public class BaslatTestleri
{
    [Fact]
    public void TestKipi_UygulamaIciTestlerinHepsiGecer()
    {
        var cikti = new StringWriter();
        int hata = Baslat.TestleriCalistir(TestUygulamasi.Sektor, cikti);
        // The captured output is the failure message, so a failing run shows its own report.
        Assert.True(hata == 0, cikti.ToString());
        Assert.Contains("5 passed, 0 failed", cikti.ToString());
    }

    [Fact]
    public void Menu_SemadakiHerSayfaRaporPanoVeBelgeKayitli()
    {
        using var t = new TestUygulamasi();
        var (s, d) = (t.App.Sema, t.App.Davranis);
        Assert.Equal(s.Sayfalar.Keys.Order(), d.Sayfalar.Keys.Order());
        Assert.Equal(s.Raporlar.Keys.Order(), d.Raporlar.Keys.Order());
        Assert.Equal(s.Panolar.Keys.Order(), d.Panolar.Keys.Order());
        // Documents are declared per table in the schema but registered flat, so they are compared
        // by name.
        Assert.Equal(s.Tablolar.Values.SelectMany(v => v.Belgeler.Select(b => b.Ad)).Order(), d.Belgeler.Keys.Order());
    }
}
