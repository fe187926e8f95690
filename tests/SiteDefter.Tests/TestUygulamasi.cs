using CY.Arayuz;
using CY.Veri;

namespace SiteDefter.Tests;

/// <summary>A fresh temporary database opened as the launcher opens it: the schema and the sector's own registration.</summary>
public sealed class TestUygulamasi : IDisposable
{
    public static readonly SiteDefterSektoru Sektor = new();
    readonly string yol = Baslat.GeciciYol();
    public Uygulama App { get; }

    public TestUygulamasi() => App = Baslat.UygulamaAc(Sektor, yol);

    public void Dispose() { App.Dispose(); Baslat.Temizle(yol); }
}

/// <summary>One demo database shared by a test class (d.Demo through the launcher).</summary>
public sealed class DemoUygulamasi : IDisposable
{
    readonly TestUygulamasi t = new();
    public Uygulama App => t.App;

    public DemoUygulamasi() => Baslat.DemoYukle(TestUygulamasi.Sektor, App);

    public void Dispose() => t.Dispose();
}
