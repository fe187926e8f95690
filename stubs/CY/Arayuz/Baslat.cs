// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.IO;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// The program's start. No option: the GUI. <c>--test</c>: the in-app tests. <c>--ekran DIR</c>: PNGs of the
/// screen scenarios. Every method here except the two hand-offs to <see cref="Ekranlar"/> is free of WPF types,
/// so the headless paths run where WPF does not.
/// </summary>
public static class Baslat
{
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        if (args.Contains("--test")) return TestleriCalistir(sektor, Console.Out);
        int i = Array.IndexOf(args, "--ekran");
        if (i >= 0)
        {
            if (i + 1 >= args.Length) { Console.Error.WriteLine("--ekran: klasör verilmedi."); return 2; }
            return EkranlariKaydet(sektor, args[i + 1], Console.Out);
        }
        return Ekranlar.Masaustu.Calistir(sektor, VeriYolu(sektor));
    }

    /// <summary>The schema file copied next to the executable.</summary>
    public static string SemaYolu() => Path.Combine(AppContext.BaseDirectory, "sema.json");

    /// <summary>The installation's database: local application data / brand / veri.db.</summary>
    public static string VeriYolu(ArayuzSektoru sektor) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sektor.Marka.AsciiAd, "veri.db");

    /// <summary>Opens (creating if needed) the database with the schema and registers the sector's behaviours.</summary>
    public static Uygulama UygulamaAc(ArayuzSektoru sektor, string dbYolu)
    {
        var app = new Uygulama(dbYolu, Sema.Yukle(SemaYolu()));
        sektor.Davranislar(app.Davranis);
        return app;
    }

    /// <summary>A database path in a new temporary folder (removed again by <see cref="Temizle"/>).</summary>
    public static string GeciciYol() => Path.Combine(Path.GetTempPath(), "cy-" + Guid.NewGuid().ToString("N"), "veri.db");

    /// <summary>Loads the sector's demo (d.Demo) into an empty database, under the demo firm name.</summary>
    public static void DemoYukle(ArayuzSektoru sektor, Uygulama app)
    {
        var yukle = app.Davranis.DemoYukle ?? throw new Hata("Bu uygulamanın demo verisi yok.");
        app.AyarYaz("firma_adi", sektor.DemoFirmaAdi);
        app.Db.Islem(() => yukle(app));
    }

    /// <summary>
    /// Runs every d.Test on its own fresh database; a test fails on app.Dogrula(false, …) or an escaping
    /// exception. Writes one line per test and a summary; returns the number of failed tests.
    /// </summary>
    public static int TestleriCalistir(ArayuzSektoru sektor, TextWriter cikti)
    {
        int gecen = 0, kalan = 0;
        for (int i = 0, n = 1; i < n; i++)
        {
            var yol = GeciciYol();
            var app = UygulamaAc(sektor, yol);
            var testler = app.Davranis.Testler;
            if (i >= (n = testler.Count)) { app.Dispose(); Temizle(yol); break; }
            var (ad, calistir) = testler[i];
            var hatalar = new List<string>();
            try { calistir(app); }
            catch (Exception e) { hatalar.Add(e.GetType().Name + ": " + e.Message); }
            hatalar.InsertRange(0, app.TestHatalari);
            if (hatalar.Count == 0) { gecen++; cikti.WriteLine("PASS " + ad); }
            else { kalan++; cikti.WriteLine("FAIL " + ad + ": " + string.Join(" | ", hatalar)); }
            app.Dispose();
            Temizle(yol);
        }
        cikti.WriteLine($"{gecen} passed, {kalan} failed");
        return kalan;
    }

    /// <summary>Loads the demo into a fresh database and saves a PNG of each screen scenario into the folder.</summary>
    public static int EkranlariKaydet(ArayuzSektoru sektor, string klasor, TextWriter cikti)
    {
        var yol = GeciciYol();
        Uygulama? app = null;
        try
        {
            app = UygulamaAc(sektor, yol);
            DemoYukle(sektor, app);
            var senaryolar = sektor.EkranSenaryolari(app).ToList();
            Directory.CreateDirectory(klasor);
            int hata = 0;
            Exception? kacan = null;
            var cizim = new Thread(() =>
            {
                try { hata = Ekranlar.EkranGoruntusu.Kaydet(app, senaryolar, klasor, cikti); }
                catch (Exception e) { kacan = e; }
            });
            cizim.SetApartmentState(ApartmentState.STA);
            cizim.Start();
            cizim.Join();
            return kacan is null ? hata : throw kacan;
        }
        catch (Exception e)
        {
            cikti.WriteLine("HATA: " + e.Message);
            return 1;
        }
        finally { app?.Dispose(); Temizle(yol); }
    }

    /// <summary>Removes a temporary database's folder (best effort).</summary>
    public static void Temizle(string geciciYol)
    {
        try { Directory.Delete(Path.GetDirectoryName(geciciYol)!, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
