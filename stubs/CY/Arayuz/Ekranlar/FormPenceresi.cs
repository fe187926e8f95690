// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Windows;
using System.Windows.Controls;
using System.IO;
using CY.Veri;

namespace CY.Arayuz.Ekranlar;

/// <summary>
/// New / edit form of a table: an input per column type, the child rows as an editable grid, defaults from
/// the schema, d.Varsayilan and the caller's values; saved through Kaydet, its errors shown by field.
/// </summary>
internal sealed class FormPenceresi : Window
{
    /// <summary>An input and how to read it; Oku is null for shown-only (computed or hook-owned) columns.</summary>
    private sealed class Girdi(UIElement eleman, Func<object?>? oku)
    {
        public UIElement Eleman { get; } = eleman;
        public Func<object?>? Oku { get; } = oku;
        public TextBlock Hata { get; } = Gorunum.HataYazisi();
    }

    private sealed record KalemSatiri(long? Id, Dictionary<string, Girdi> Girdiler, List<UIElement> Hucreler);

    private readonly Uygulama _app;
    private readonly string _t;
    private readonly long? _id;
    private readonly Dictionary<string, object?> _onDeger;
    private readonly Dictionary<string, Girdi> _girdiler = new(StringComparer.Ordinal);
    private readonly List<KalemSatiri> _kalemler = [];
    private readonly Dictionary<string, List<SecimOgesi>> _refler = new(StringComparer.Ordinal);
    private readonly TextBlock _hata = Gorunum.HataYazisi();
    private bool _kalemDuzenlenir;
    private long? _kayitId;

    /// <summary>Shows the form; the saved record's id, or null when cancelled.</summary>
    public static long? Ac(Window? sahip, Uygulama app, string tablo, long? id, Dictionary<string, object?>? onDeger)
    {
        var f = new FormPenceresi(app, tablo, id, onDeger ?? new());
        if (sahip is { IsVisible: true }) { f.Owner = sahip; f.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        return f.ShowDialog() == true ? f._kayitId : null;
    }

    private FormPenceresi(Uygulama app, string t, long? id, Dictionary<string, object?> onDeger)
    {
        _app = app; _t = t; _id = id; _onDeger = onDeger;
        var v = app.Varlik(t);
        Title = id is { } x ? v.Tekil + " — " + app.GorunumAdi(t, x) : "Yeni " + v.Tekil.ToLower(Bicim.TrKultur);
        Width = v.Kalem != null ? 1040 : 680;
        SizeToContent = SizeToContent.Height;
        MaxHeight = SystemParameters.WorkArea.Height * 0.92;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;

        var degerler = id is { } kid ? app.Bul(t, kid) ?? throw new Hata("Kayıt bulunamadı; silinmiş olabilir.") : Varsayilanlar(t);
        foreach (var (ad, d) in onDeger) degerler[ad] = d;
        var alanlar = new WrapPanel();
        foreach (var a in v.Alanlar.Values)
        {
            if (a.Gizli) continue;
            var g = Olustur(t, a, degerler[a.Ad]);
            _girdiler[a.Ad] = g;
            var kutu = Gorunum.Etiketli(a.Etiket + (a.Zorunlu ? " *" : ""), g.Eleman, g.Hata);
            kutu.Width = a.Tur is "uzunmetin" or "coklu" ? 616 : 300;
            kutu.Margin = new Thickness(0, 0, 16, 10);
            alanlar.Children.Add(kutu);
        }
        var govde = new StackPanel { Margin = new Thickness(22, 18, 22, 8) };
        govde.Children.Add(alanlar);
        if (v.Kalem is { } kt) govde.Children.Add(KalemBolumu(kt, id));

        var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", Kaydet);
        kaydet.IsDefault = true;
        var vazgec = Ui.Buton("Vazgeç", "hayalet", "kapat", () => DialogResult = false);
        vazgec.IsCancel = true; vazgec.Margin = new Thickness(8, 0, 0, 0);
        var alt = new StackPanel { Margin = new Thickness(22, 8, 22, 16) };
        alt.Children.Add(_hata);
        alt.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0), Children = { kaydet, vazgec } });
        var kok = new DockPanel();
        DockPanel.SetDock(alt, Dock.Bottom);
        kok.Children.Add(alt);
        kok.Children.Add(new ScrollViewer { Content = govde, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = kok;
    }

    /// <summary>Insert defaults, as Kaydet fills them.</summary>
    private Kayit Varsayilanlar(string tablo)
    {
        var k = new Kayit();
        _app.VarsayilanDoldur(_app.Varlik(tablo), k);
        return k;
    }

    private static bool Hesaplanan(Alan a) => a.SaltOkunur || a.Numara || a.Hesap != null || a.Toplam != null;

    private Girdi Olustur(string tablo, Alan a, object? deger)
    {
        if (Hesaplanan(a))
            return new Girdi(new TextBlock { Text = Bicim.Metin(_app, tablo, a.Ad, deger) is { Length: > 0 } m ? m : "—", Opacity = 0.75, Padding = new Thickness(0, 3, 0, 3) }, null);
        switch (a.Tur)
        {
            case "bool":
            {
                var c = new CheckBox { IsChecked = Cevir.Tam(deger) != 0, Margin = new Thickness(0, 4, 0, 4) };
                return new Girdi(c, () => c.IsChecked == true ? 1L : 0L);
            }
            case "secim":
                return Secim((a.Secenekler ?? []).Select(s => new SecimOgesi(s.Key, s.Value)), Cevir.Metin(deger), a.Zorunlu, d => d);
            case "ref":
                return Secim(RefSecenekleri(a.Hedef ?? ""), Cevir.Tam(deger) is var n and not 0 ? n.ToString(Bicim.Inv) : "", a.Zorunlu, d => Cevir.Tam(d));
            case "coklu":
            {
                var secili = Cevir.Metin(deger).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
                var p = new WrapPanel();
                var kutular = new List<(string Deger, CheckBox Kutu)>();
                foreach (var (d, e) in a.Secenekler ?? [])
                {
                    var c = new CheckBox { Content = e, IsChecked = secili.Contains(d), Margin = new Thickness(0, 2, 14, 2) };
                    p.Children.Add(c);
                    kutular.Add((d, c));
                }
                return new Girdi(p, () => string.Join(",", kutular.Where(x => x.Kutu.IsChecked == true).Select(x => x.Deger)) is { Length: > 0 } s ? s : null);
            }
            case "tarih":
            {
                var d = new DatePicker { SelectedDate = Cevir.Tarih(deger) };
                return new Girdi(d, () => d.SelectedDate?.ToString("yyyy-MM-dd", Bicim.Inv));
            }
            case "dosya":
            {
                string? ad = Cevir.Metin(deger) is { Length: > 0 } x ? x : null;
                var etiket = new TextBlock { Text = ad ?? "Dosya yok", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
                var sec = new Button { Content = "Dosya seç…", Padding = new Thickness(10, 3, 10, 3) };
                sec.Click += (_, _) =>
                {
                    if (Ileti.DosyaSec("Tüm dosyalar|*.*") is not { } yol) return;
                    try { ad = _app.DosyaKaydet(yol); etiket.Text = ad; }
                    catch (IOException e) { Gorunum.HataGoster(_hata, "Dosya kopyalanamadı: " + e.Message); }
                };
                var p = new DockPanel();
                DockPanel.SetDock(sec, Dock.Left);
                p.Children.Add(sec);
                p.Children.Add(etiket);
                return new Girdi(p, () => ad);
            }
            default:
            {
                var k = Gorunum.Kutu();
                k.Text = Bicim.Sayisal(a, null) && deger != null ? Tr.SayiKisa(deger, 6) : Cevir.Metin(deger);
                if (a.Tur == "uzunmetin")
                {
                    k.AcceptsReturn = true; k.TextWrapping = TextWrapping.Wrap; k.Height = 84;
                    k.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                }
                if (Bicim.Sayisal(a, null)) k.TextAlignment = TextAlignment.Right;
                return new Girdi(k, () => k.Text.Trim() is { Length: > 0 } s ? s : null);
            }
        }
    }

    /// <summary>A combo box of choices; a stored value missing from the list is kept as its own item.</summary>
    private static Girdi Secim(IEnumerable<SecimOgesi> ogeler, string secili, bool zorunlu, Func<string, object?> cevir)
    {
        var liste = new List<SecimOgesi>();
        if (!zorunlu) liste.Add(new SecimOgesi("", "—"));
        liste.AddRange(ogeler);
        if (secili.Length > 0 && liste.All(o => o.Deger != secili)) liste.Add(new SecimOgesi(secili, secili));
        var c = new ComboBox { ItemsSource = liste, IsTextSearchEnabled = true, MinWidth = 80 };
        c.SelectedItem = liste.FirstOrDefault(o => o.Deger == secili);
        return new Girdi(c, () => (c.SelectedItem as SecimOgesi)?.Deger is { Length: > 0 } d ? cevir(d) : null);
    }

    /// <summary>The records of a reference's target table by display name; users for "kullanici".</summary>
    private List<SecimOgesi> RefSecenekleri(string hedef)
    {
        if (_refler.TryGetValue(hedef, out var l)) return l;
        l = hedef == "kullanici"
            ? _app.Db.Satirlar("SELECT `id`, `ad_soyad` FROM `kullanici` ORDER BY `ad_soyad`").Select(k => new SecimOgesi(k.Metin("id"), k.Metin("ad_soyad"))).ToList()
            : _app.Listele(hedef, new Kosul()).Select(k => new SecimOgesi(k.Metin("id"), _app.GorunumAdi(hedef, k))).ToList();
        return _refler[hedef] = l;
    }

    /// <summary>
    /// The child rows (Varlik.Kalem) as a grid of inputs, one row per child, rows added and removed here.
    /// Child rows whose every column is hook-owned are only shown and never sent.
    /// </summary>
    private UIElement KalemBolumu(KalemTanimi kt, long? id)
    {
        var kv = _app.Varlik(kt.Tablo);
        var alanlar = kv.Alanlar.Values.Where(a => !a.Gizli && a.Ad != kt.Anahtar).ToList();
        _kalemDuzenlenir = alanlar.Any(a => !Hesaplanan(a));
        var izgara = new Grid();
        foreach (var _ in alanlar) izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int c = 0; c < alanlar.Count; c++)
        {
            var b = new TextBlock { Text = alanlar[c].Etiket, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 0, 4, 4), TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(b, c);
            izgara.Children.Add(b);
        }
        void SatirEkle(Kayit deger)
        {
            int r = izgara.RowDefinitions.Count;
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var girdiler = new Dictionary<string, Girdi>(StringComparer.Ordinal);
            var hucreler = new List<UIElement>();
            for (int c = 0; c < alanlar.Count; c++)
            {
                var g = Olustur(kt.Tablo, alanlar[c], deger[alanlar[c].Ad]);
                if (g.Eleman is FrameworkElement fe) fe.MinWidth = 60;
                girdiler[alanlar[c].Ad] = g;
                var h = new Border { Margin = new Thickness(2), Child = g.Eleman };
                Grid.SetRow(h, r); Grid.SetColumn(h, c);
                izgara.Children.Add(h);
                hucreler.Add(h);
            }
            var satir = new KalemSatiri(deger.TamVeyaNull("id"), girdiler, hucreler);
            _kalemler.Add(satir);
            if (!_kalemDuzenlenir) return;
            var sil = new Button { Content = "✕", ToolTip = "Satırı çıkar", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(2) };
            Grid.SetRow(sil, r); Grid.SetColumn(sil, alanlar.Count);
            izgara.Children.Add(sil);
            hucreler.Add(sil);
            sil.Click += (_, _) => { _kalemler.Remove(satir); foreach (var h in satir.Hucreler) izgara.Children.Remove(h); };
        }
        if (id is { } x) foreach (var k in _app.Kalemler(_t, x)) SatirEkle(k);
        var ekle = Ui.Buton("Satır ekle", "hayalet", "ekle", () => SatirEkle(Varsayilanlar(kt.Tablo)));
        ekle.HorizontalAlignment = HorizontalAlignment.Left;
        ekle.Margin = new Thickness(0, 8, 0, 0);
        var y = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        y.Children.Add(Ui.Yazi(kv.Baslik, false, 15, true));
        y.Children.Add(izgara);
        if (_kalemDuzenlenir) y.Children.Add(ekle);
        return y;
    }

    private void Kaydet()
    {
        foreach (var g in _girdiler.Values) Gorunum.HataGoster(g.Hata, null);
        var kayit = new Kayit();
        foreach (var (ad, g) in _girdiler) if (g.Oku != null) kayit[ad] = g.Oku();
        foreach (var (ad, d) in _onDeger) if (!kayit.ContainsKey(ad)) kayit[ad] = d;
        List<Kayit>? kalemler = !_kalemDuzenlenir ? null : _kalemler.Select(s =>
        {
            var k = new Kayit();
            if (s.Id is { } kid) k["id"] = kid;
            foreach (var (ad, g) in s.Girdiler) if (g.Oku != null) k[ad] = g.Oku();
            return k;
        }).ToList();
        try
        {
            _kayitId = _app.Kaydet(_t, kayit, _id, kalemler);
            DialogResult = true;
        }
        catch (DogrulamaHatasi e)
        {
            foreach (var (ad, m) in e.Hatalar) if (_girdiler.TryGetValue(ad, out var g)) Gorunum.HataGoster(g.Hata, m);
            Gorunum.HataGoster(_hata, e.Message);
        }
        catch (Hata e) { Gorunum.HataGoster(_hata, e.Message); }
    }
}
