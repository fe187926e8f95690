// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz.Ekranlar;

/// <summary>
/// The main window: menu from the schema by role, the content area with a back history, toasts from Bildir.
/// It is the navigation target of <see cref="Gezgin"/>.
/// </summary>
internal sealed partial class AnaPencere : Window, IGezginHedef
{
    private readonly ArayuzSektoru _sektor;
    private readonly StackPanel _menu = new() { Margin = new Thickness(10) };
    private readonly TextBlock _baslik = new() { FontSize = 21, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly WrapPanel _aksiyonlar = new() { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl _icerik = new();
    private readonly StackPanel _bildirimler = new() { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(16), Width = 360 };
    private readonly Button _geri;
    private readonly Stack<Func<Ekran>> _gecmis = new();
    private Func<Ekran>? _acik;
    private bool _yenilemeBekliyor;

    public Uygulama App { get; }
    public bool CikisIstendi { get; private set; }
    private Davranis D => App.Davranis;
    private string Rol => App.Kimlik.Rol;

    public AnaPencere(ArayuzSektoru sektor, Uygulama app)
    {
        _sektor = sektor; App = app;
        var firma = app.Ayar("firma_adi", sektor.FirmaEtiketi) ?? "";
        Title = sektor.Marka.Ad + " — " + firma;
        Width = 1360; Height = 860; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowState = WindowState.Maximized;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        var ust = new DockPanel { Margin = new Thickness(16, 10, 16, 10) };
        var kullanici = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var rolAdi = app.Sema.Roller.TryGetValue(Rol, out var r) ? r.Etiket : Rol;
        kullanici.Children.Add(Ui.Yazi(app.Kimlik.KullaniciAdSoyad + " · " + rolAdi, true, 13));
        var cikis = Ui.Buton("Çıkış", "hayalet", "kapat", () => { CikisIstendi = true; Close(); });
        cikis.Margin = new Thickness(12, 0, 0, 0);
        kullanici.Children.Add(cikis);
        DockPanel.SetDock(kullanici, Dock.Right);
        ust.Children.Add(kullanici);
        var marka = new StackPanel { Orientation = Orientation.Horizontal };
        var markaFircasi = Gorunum.MarkaFircasi(sektor.Marka.Renk);
        var simge = Ui.Simge(sektor.Marka.Ikon, 20, markaFircasi);
        simge.Margin = new Thickness(0, 0, 8, 0);
        marka.Children.Add(simge);
        marka.Children.Add(new TextBlock { Text = sektor.Marka.Ad, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = markaFircasi, VerticalAlignment = VerticalAlignment.Center });
        marka.Children.Add(Ui.Yazi("  " + firma, true, 13));
        ust.Children.Add(marka);

        _geri = Ui.Buton("Geri", "hayalet", "geri", Geri);
        _geri.Margin = new Thickness(0, 0, 10, 0);
        var baslikSatiri = new DockPanel { Margin = new Thickness(20, 14, 20, 10) };
        DockPanel.SetDock(_geri, Dock.Left);
        DockPanel.SetDock(_aksiyonlar, Dock.Right);
        baslikSatiri.Children.Add(_geri);
        baslikSatiri.Children.Add(_aksiyonlar);
        baslikSatiri.Children.Add(_baslik);

        var govde = new DockPanel();
        DockPanel.SetDock(baslikSatiri, Dock.Top);
        govde.Children.Add(baslikSatiri);
        govde.Children.Add(_icerik);
        var sag = new Grid { Children = { govde, _bildirimler } };

        var menu = new Border
        {
            Width = 240, BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new ScrollViewer { Content = _menu, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        menu.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        menu.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        var ustCizgi = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Child = ust };
        ustCizgi.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        ustCizgi.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        var kok = new DockPanel();
        DockPanel.SetDock(ustCizgi, Dock.Top);
        DockPanel.SetDock(menu, Dock.Left);
        kok.Children.Add(ustCizgi);
        kok.Children.Add(menu);
        kok.Children.Add(sag);
        Content = kok;

        App.Bildirildi += Bildirim;
        App.Degisti += Degisti;
        Closed += (_, _) => { App.Bildirildi -= Bildirim; App.Degisti -= Degisti; if (ReferenceEquals(Gezgin.Hedef, this)) Gezgin.Hedef = null; };
        Gezgin.Hedef = this;
        MenuKur();
        Goster(AnaSayfa, true);
    }

    // ---------- menu and home ----------

    /// <summary>Pages, reports and dashboards by the roles the schema gives them.</summary>
    private bool Gorur(MenuOgesi m) => m.Roller.Count == 0 || m.Roller.Contains(Rol);

    private void MenuKur()
    {
        var gruplar = new OrderedDictionary<string, List<(string Baslik, Action Ac)>>(StringComparer.Ordinal);
        void Ekle(string? grup, string baslik, Action ac)
        {
            if (grup is null) return;
            if (!gruplar.TryGetValue(grup, out var l)) gruplar[grup] = l = [];
            l.Add((baslik, ac));
        }
        foreach (var v in App.Sema.Tablolar.Values)
            if (App.Kimlik.Izin(v.Ad, "oku")) Ekle(v.Menu, v.Baslik, () => Goster(() => ListeEkrani(v.Ad, new()), true));
        foreach (var (ad, m) in App.Sema.Sayfalar)
            if (Gorur(m) && D.Sayfalar.ContainsKey(ad)) Ekle(m.Menu, m.Baslik, () => SayfaAc(ad, new(), true));
        foreach (var (ad, m) in App.Sema.Raporlar)
            if (Gorur(m) && D.Raporlar.ContainsKey(ad)) Ekle(m.Menu ?? "Raporlar", m.Baslik, () => RaporAc(ad, new(), true));
        if (Rol is "yonetici" or "site_yoneticisi") Ekle("Yönetim", "Kullanıcılar", () => Goster(KullaniciEkrani, true));

        _menu.Children.Add(MenuDugmesi("Ana sayfa", () => Goster(AnaSayfa, true)));
        foreach (var (grup, ogeler) in gruplar)
        {
            _menu.Children.Add(new TextBlock { Text = grup.ToUpper(Bicim.TrKultur), FontSize = 11, FontWeight = FontWeights.SemiBold, Opacity = 0.6, Margin = new Thickness(8, 14, 0, 4) });
            foreach (var (baslik, ac) in ogeler) _menu.Children.Add(MenuDugmesi(baslik, ac));
        }
    }

    private static Button MenuDugmesi(string metin, Action ac)
    {
        var b = new Button
        {
            Content = metin, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 6, 10, 6),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
        };
        b.Click += (_, _) => ac();
        return b;
    }

    /// <summary>Home: the dashboards whose roles include the user's, in number order.</summary>
    private Ekran AnaSayfa()
    {
        var y = new StackPanel { Margin = new Thickness(20, 0, 20, 20) };
        y.Children.Add(Ui.Yazi("Hoş geldiniz, " + App.Kimlik.KullaniciAdSoyad + ". Bugün " + Tr.TarihUzun(Tr.Bugun(), true) + ".", true, 13.5));
        int n = 0;
        foreach (var (no, m) in App.Sema.Panolar.OrderBy(p => p.Key))
        {
            if (!Gorur(m) || !D.Panolar.TryGetValue(no, out var f)) continue;
            var kart = Ui.Kart(Guvenli(() => f(App)), m.Baslik);
            kart.Margin = new Thickness(0, 14, 0, 0);
            y.Children.Add(kart);
            n++;
        }
        if (n == 0) y.Children.Add(Ui.Bos("Bu rol için pano yok; soldaki menüden bir ekran seçin.", _sektor.Marka.Ikon));
        return new Ekran("Ana sayfa", y, []);
    }

    private static UIElement Guvenli(Func<object?> f)
    {
        try { return f() is UIElement u ? u : Ui.Yazi("—", true); }
        catch (Exception e) { return Ui.Uyari(e.Message, "hata"); }
    }

    // ---------- content area ----------

    private void Goster(Func<Ekran> ekran, bool kok = false)
    {
        if (kok) _gecmis.Clear();
        else if (_acik != null) _gecmis.Push(_acik);
        _acik = ekran;
        Ciz();
    }

    private void Geri()
    {
        if (_gecmis.Count == 0) return;
        _acik = _gecmis.Pop();
        Ciz();
    }

    private void Ciz()
    {
        if (_acik is null) return;
        Ekran e;
        try { e = _acik(); }
        catch (Exception ex) { e = new Ekran("Hata", Ui.Uyari(ex.Message, "hata"), []); }
        _baslik.Text = e.Baslik;
        _aksiyonlar.Children.Clear();
        foreach (var b in e.Aksiyonlar)
        {
            if (b.Parent is Panel p) p.Children.Remove(b);
            b.Margin = new Thickness(8, 0, 0, 0);
            _aksiyonlar.Children.Add(b);
        }
        _icerik.Content = e.Kaydir
            ? new ScrollViewer { Content = new Border { Padding = new Thickness(20, 0, 20, 20), Child = e.Icerik }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            : new Border { Padding = new Thickness(20, 0, 20, 20), Child = e.Icerik };
        _geri.Visibility = _gecmis.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Refreshes the open screen once the current handler has finished.</summary>
    private void YenilemeIste()
    {
        if (_yenilemeBekliyor) return;
        _yenilemeBekliyor = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => { _yenilemeBekliyor = false; Ciz(); });
    }

    private void Bildirim(string tur, string mesaj) => Dispatcher.Invoke(() =>
    {
        var kutu = new Border
        {
            CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 8, 0, 0),
            Child = new TextBlock { Text = mesaj, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap },
        };
        kutu.SetResourceReference(Border.BackgroundProperty, tur switch
        {
            "basari" => "OkBrush", "hata" => "DangerBrush", "uyari" => "WarnBrush", _ => "AccentBrush",
        });
        kutu.MouseLeftButtonUp += (_, _) => _bildirimler.Children.Remove(kutu);
        _bildirimler.Children.Add(kutu);
        var sayac = new DispatcherTimer { Interval = TimeSpan.FromSeconds(tur == "hata" ? 8 : 4) };
        sayac.Tick += (_, _) => { sayac.Stop(); _bildirimler.Children.Remove(kutu); };
        sayac.Start();
    });

    // ---------- IGezginHedef ----------

    public void Ac(string tablo, long id) => Goster(() => KayitEkrani(tablo, id));

    public void Liste(string tablo, Dictionary<string, string?> filtre) => Goster(() => ListeEkrani(tablo, filtre));

    public void Sayfa(string sayfa, Dictionary<string, string?> p) => SayfaAc(sayfa, p);

    public void Rapor(string rapor) => RaporAc(rapor, new());

    public long? YeniKayit(string tablo, Dictionary<string, object?>? onDeger)
    {
        if (!App.Kimlik.Izin(tablo, "yaz")) { App.Bildir("hata", "Bu kayıt türünü ekleme yetkiniz yok."); return null; }
        return FormPenceresi.Ac(this, App, tablo, null, onDeger);
    }

    public void Duyur(string tablo, long id) => YenilemeIste();

    /// <summary>A save or delete that was not silent refreshes the open screen.</summary>
    private void Degisti(string tablo, long id) => YenilemeIste();

    private void SayfaAc(string ad, Dictionary<string, string?> p, bool kok = false)
    {
        if (!D.Sayfalar.TryGetValue(ad, out var f)) { App.Bildir("hata", "Sayfa bulunamadı: " + ad); return; }
        if (App.Sema.Sayfalar.TryGetValue(ad, out var m) && !Gorur(m)) { App.Bildir("hata", "Bu sayfayı açma yetkiniz yok."); return; }
        Bagla(m?.Baslik ?? ad, f, p, kok);
    }

    private void RaporAc(string ad, Dictionary<string, string?> p, bool kok = false)
    {
        if (!D.Raporlar.TryGetValue(ad, out var f)) { App.Bildir("hata", "Rapor bulunamadı: " + ad); return; }
        if (App.Sema.Raporlar.TryGetValue(ad, out var m) && !Gorur(m)) { App.Bildir("hata", "Bu raporu açma yetkiniz yok."); return; }
        Bagla(m?.Baslik ?? ad, f, p, kok);
    }

    /// <summary>Hosts a page or report: its SayfaBaglami lives as long as the screen, and Yenile redraws it.</summary>
    private void Bagla(string baslik, Func<Uygulama, SayfaBaglami, object> f, Dictionary<string, string?> p, bool kok)
    {
        var b = new SayfaBaglami(new Dictionary<string, string?>(p, StringComparer.Ordinal));
        Func<Ekran> ekran = () => Ekran.Sayfadan(f(App, b), baslik);
        b.YenileIstegi = () => { if (ReferenceEquals(_acik, ekran)) Ciz(); };
        Goster(ekran, kok);
    }

    /// <summary>A record action's target: "s:sayfa" or "r:rapor", "{alan}" in parameters from the record.</summary>
    private void HedefeGit(string hedef, IReadOnlyDictionary<string, string> parametreler, Kayit k)
    {
        var p = parametreler.ToDictionary(x => x.Key, x => (string?)System.Text.RegularExpressions.Regex.Replace(
            x.Value, @"\{(\w+)\}", m => k.Metin(m.Groups[1].Value)), StringComparer.Ordinal);
        if (hedef.StartsWith("r:", StringComparison.Ordinal)) RaporAc(hedef[2..], p);
        else SayfaAc(hedef.StartsWith("s:", StringComparison.Ordinal) ? hedef[2..] : hedef, p);
    }

    /// <summary>Runs a change; Hata / DogrulamaHatasi become an error toast.</summary>
    private bool Dene(Action islem)
    {
        try { islem(); return true; }
        catch (Hata e) { App.Bildir("hata", e.Message); return false; }
    }
}
