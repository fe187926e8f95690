using CY.Arayuz;

namespace SiteDefter.Tests;

public class BaslatTestleri
{
    [Fact]
    public void TestKipi_UygulamaIciTestlerinHepsiGecer()
    {
        var cikti = new StringWriter();
        int hata = Baslat.TestleriCalistir(TestUygulamasi.Sektor, cikti);
        Assert.True(hata == 0, cikti.ToString());
        Assert.Contains("5 passed, 0 failed", cikti.ToString());
    }
}
