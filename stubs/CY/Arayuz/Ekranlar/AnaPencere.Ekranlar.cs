// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using CY.Veri;

namespace CY.Arayuz.Ekranlar;

/// <summary>The generic screens of every table: the list and the record.</summary>
internal sealed partial class AnaPencere
{
    /// <summary>
    /// The table's list: schema list columns (virtual ones through SanalEkle), rows filtered by the table's
    /// ListeKosul and the navigation filter, coloured by SatirRengi; double click opens the record.
    /// </summary>
    private Ekran ListeEkrani(string t, Dictionary<string, string?> filtre)
    {
        var v = App.Varlik(t);
        if (!App.Kimlik.Izin(t, "oku")) return new Ekran(v.Baslik, Ui.Uyari("Bu listeyi görme yetkiniz yok.", "hata"), []);
        var kosul = new Kosul();
        if (D.ListeKosulu(t, App) is { } lk) foreach (var (a, d) in lk) kosul[a] = d;
        var onDeger = new Dictionary<string, object?>(StringComparer.Ordinal);
        var suzgecler = new List<string>();
        foreach (var (a, m) in filtre)
        {
            var alan = v.Alan(a);
            if (alan is null && a != "id") continue;
            var deger = Bicim.Deger(alan, m);
            kosul[a] = deger;
            if (alan != null) onDeger[a] = deger;
            suzgecler.Add(Bicim.Etiket(v, a) + ": " + (Bicim.Metin(App, t, a, deger) is { Length: > 0 } x ? x : "boş"));
        }
        var sutunlar = v.Liste.Count > 0 ? v.Liste.ToList() : v.Alanlar.Values.Where(a => !a.Gizli).Take(6).Select(a => a.Ad).ToList();
        var kayitlar = App.Listele(t, kosul).Select(k => App.SanalEkle(t, k)).ToList();
        var satirlar = kayitlar.Select(k => new ListeSatiri(k.Id,
            sutunlar.Select(c => Bicim.Metin(App, t, c, k[c])).ToArray(), Gorunum.SatirFircasi(D.Renk(t, k, App)))).ToList();

        var tablo = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            ItemsSource = satirlar, RowHeight = 28,
        };
        var sag = new Style(typeof(TextBlock), DataGridTextColumn.DefaultElementStyle);
        sag.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        for (int i = 0; i < sutunlar.Count; i++)
        {
            var c = sutunlar[i];
            bool sayisal = Bicim.Sayisal(v.Alan(c), kayitlar.Select(k => k[c]).FirstOrDefault(d => d != null));
            tablo.Columns.Add(new DataGridTextColumn
            {
                Header = Bicim.Etiket(v, c), Binding = new Binding($"Hucreler[{i}]"), CanUserSort = !sayisal,
                Width = new DataGridLength(1, DataGridLengthUnitType.Star), ElementStyle = sayisal ? sag : DataGridTextColumn.DefaultElementStyle,
            });
        }
        var satirStili = new Style(typeof(DataGridRow));
        satirStili.Setters.Add(new Setter(BackgroundProperty, new Binding(nameof(ListeSatiri.Arkaplan))));
        tablo.RowStyle = satirStili;
        tablo.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        void Sec() { if (tablo.SelectedItem is ListeSatiri s) Ac(t, s.Id); }
        tablo.MouseDoubleClick += (_, e) => { if (e.OriginalSource is DependencyObject o && ItemsControl.ContainerFromElement(tablo, o) is DataGridRow) Sec(); };
        tablo.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { Sec(); e.Handled = true; } };

        var sayi = Ui.Yazi(satirlar.Count + " kayıt", true, 12.5);
        sayi.VerticalAlignment = VerticalAlignment.Center;
        var ara = Gorunum.Kutu();
        ara.Width = 280;
        var gorunum = CollectionViewSource.GetDefaultView(satirlar);
        ara.TextChanged += (_, _) =>
        {
            var q = ara.Text.Trim();
            gorunum.Filter = q.Length == 0 ? null : o => ((ListeSatiri)o).Hucreler.Any(h => h.Contains(q, StringComparison.CurrentCultureIgnoreCase));
            sayi.Text = gorunum.Cast<object>().Count() + " kayıt";
        };
        var ust = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        ust.Children.Add(Gorunum.IpucluKutu(ara, "Listede ara…"));
        sayi.Margin = new Thickness(14, 0, 14, 0);
        ust.Children.Add(sayi);
        if (suzgecler.Count > 0)
        {
            ust.Children.Add(Ui.Rozet("Süzgeç — " + string.Join(", ", suzgecler), "mavi", true));
            var kaldir = Ui.Buton("Süzgeci kaldır", "hayalet", "filtre", () => { _acik = () => ListeEkrani(t, new()); Ciz(); });
            kaldir.Margin = new Thickness(8, 0, 0, 0);
            ust.Children.Add(kaldir);
        }
        var govde = new DockPanel();
        DockPanel.SetDock(ust, Dock.Top);
        govde.Children.Add(ust);
        govde.Children.Add(tablo);

        var aksiyonlar = new List<Button>();
        if (App.Kimlik.Izin(t, "yaz"))
            aksiyonlar.Add(Ui.Buton("Yeni " + v.Tekil.ToLower(Bicim.TrKultur), "ana", "ekle", () => { if (YeniKayit(t, onDeger) is { } id) Ac(t, id); }));
        return new Ekran(v.Baslik, govde, aksiyonlar, Kaydir: false);
    }

    /// <summary>
    /// One record: its fields (choices as coloured labels, references as links), virtual columns, the
    /// record actions enabled by IslemKosulu, its documents enabled by BelgeKosulu, the DetayEk panel,
    /// edit and delete.
    /// </summary>
    private Ekran KayitEkrani(string t, long id)
    {
        var v = App.Varlik(t);
        if (!App.Kimlik.Izin(t, "oku")) return new Ekran(v.Tekil, Ui.Uyari("Bu kaydı görme yetkiniz yok.", "hata"), []);
        if (App.Bul(t, id) is not { } bulunan) return new Ekran(v.Tekil, Ui.Bos("Kayıt bulunamadı; silinmiş olabilir.", "belge"), []);
        var k = App.SanalEkle(t, bulunan);

        var alanlar = new WrapPanel();
        foreach (var a in v.Alanlar.Values)
            if (!a.Gizli) alanlar.Children.Add(AlanKutusu(a.Etiket, DegerGorunumu(t, a, k[a.Ad]), a.Tur == "uzunmetin"));
        foreach (var (ad, deger) in k)
            if (v.Alan(ad) is null && !Bicim.Cerceve.Contains(ad))
                alanlar.Children.Add(AlanKutusu(Bicim.Etiket(v, ad), Ui.Yazi(Bicim.Metin(App, t, ad, deger) is { Length: > 0 } m ? m : "—"), false));
        var y = new StackPanel();
        y.Children.Add(Ui.Kart(alanlar));

        var dugmeler = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        void Dugme(Button b, bool acik) { b.IsEnabled = acik; b.Margin = new Thickness(0, 0, 8, 8); dugmeler.Children.Add(b); }
        for (int i = 0; i < v.Islemler.Count; i++)
        {
            var islem = v.Islemler[i];
            Dugme(Ui.Buton(islem.Etiket, "ikincil", "ileri", () => HedefeGit(islem.Hedef, islem.Parametreler, k)), D.IslemAcik(t, i, k, App));
        }
        foreach (var belge in v.Belgeler)
            Dugme(Ui.Buton(belge.Etiket, "hayalet", "yazdir", () => Gezgin.Yazdir(t, id, belge.Ad)), D.BelgeAcik(belge.Ad, k, App));
        if (dugmeler.Children.Count > 0) y.Children.Add(dugmeler);

        if (D.DetayEkleri.TryGetValue(t, out var ek))
        {
            try { if (ek(k, App) is UIElement panel) y.Children.Add(new Border { Margin = new Thickness(0, 14, 0, 0), Child = panel }); }
            catch (Exception e) { y.Children.Add(Ui.Uyari(e.Message, "hata")); }
        }
        var iz = "Oluşturma: " + Tr.TarihSaatBicim(k["olusturma"]);
        if (k.TamVeyaNull("olusturan_id") is { } kim) iz += " · " + App.KullaniciAdi(kim);
        if (!k.Bos("guncelleme")) iz += " · Son güncelleme: " + Tr.TarihSaatBicim(k["guncelleme"]);
        var izYazi = Ui.Yazi(iz, true, 11.5);
        izYazi.Margin = new Thickness(0, 14, 0, 0);
        y.Children.Add(izYazi);

        var aksiyonlar = new List<Button>();
        if (App.Kimlik.Izin(t, "yaz"))
        {
            aksiyonlar.Add(Ui.Buton("Düzenle", "ikincil", "kaydet", () => FormPenceresi.Ac(this, App, t, id, null)));
            aksiyonlar.Add(Ui.Buton("Sil", "tehlike", "kapat", () => Sil(t, id)));
        }
        return new Ekran(v.Tekil + " — " + App.GorunumAdi(t, id), y, aksiyonlar);
    }

    private void Sil(string t, long id)
    {
        var v = App.Varlik(t);
        if (!Ileti.Sor(App.GorunumAdi(t, id) + " kaydı silinsin mi? Bu işlem geri alınamaz.", v.Tekil + " silme", "Sil", "Vazgeç")) return;
        if (!Dene(() => App.Sil(t, id))) return;
        App.Bildir("basari", v.Tekil + " silindi.");
        if (_gecmis.Count > 0) Geri();
        else Goster(() => ListeEkrani(t, new()), true);
    }

    /// <summary>The sign-in users and a form to add one (staff, field and resident accounts).</summary>
    private Ekran KullaniciEkrani()
    {
        var kullanicilar = App.Db.Satirlar("SELECT `ad_soyad`, `eposta`, `rol`, `telefon` FROM `kullanici` ORDER BY `ad_soyad`");
        var tablo = Ui.Tablo(["Ad soyad", "E-posta", "Rol", "Telefon"], kullanicilar.Select(k => new object?[] { k.Metin("ad_soyad"), k.Metin("eposta"),
            App.Sema.Roller.TryGetValue(k.Metin("rol"), out var r) ? r.Etiket : k.Metin("rol"), k.Metin("telefon") }));
        var ad = Ui.Metin("Ad soyad", zorunlu: true);
        var eposta = Ui.Metin("E-posta", zorunlu: true);
        var telefon = Ui.Metin("Telefon");
        var rol = Ui.Secim("Rol", App.Sema.Roller.Select(x => new SecimOgesi(x.Key, x.Value.Etiket)), null, "Rol seçin…");
        var sifre = new PasswordBox { Padding = new Thickness(6, 4, 6, 4) };
        var ekle = Ui.Buton("Kullanıcı ekle", "ana", "ekle", () =>
        {
            if (rol.SeciliDeger is null) { App.Bildir("hata", "Kullanıcının rolünü seçin."); return; }
            if (!Dene(() => App.KullaniciOlustur(ad.Deger, eposta.Deger, sifre.Password, rol.SeciliDeger, telefon.Deger.Trim() is { Length: > 0 } t ? t : null))) return;
            App.Bildir("basari", "Kullanıcı eklendi: " + ad.Deger.Trim());
            Ciz();
        });
        var form = Ui.Dikey(12, Ui.Form((ad, AlanGenisligi.Dort), (eposta, AlanGenisligi.Dort), (telefon, AlanGenisligi.Dort), (rol, AlanGenisligi.Dort),
            (Gorunum.Etiketli("Şifre (en az 6 karakter)", sifre), AlanGenisligi.Dort)), ekle);
        return new Ekran("Kullanıcılar", Ui.Dikey(16, Ui.Kart(tablo), Ui.Kart(form, "Yeni kullanıcı")), []);
    }

    private static StackPanel AlanKutusu(string etiket, UIElement deger, bool genis)
    {
        var y = new StackPanel { Width = genis ? 632 : 300, Margin = new Thickness(0, 0, 16, 12) };
        y.Children.Add(Ui.Yazi(etiket, true, 11.5));
        y.Children.Add(deger);
        return y;
    }

    private UIElement DegerGorunumu(string t, Alan a, object? deger)
    {
        var metin = Bicim.Metin(App, t, a.Ad, deger);
        if (metin.Length == 0) return Ui.Yazi("—", true);
        if (a.Tur == "secim" && a.Renkler != null && a.Renkler.TryGetValue(Cevir.Metin(deger), out var renk))
        {
            var r = Ui.Rozet(metin, renk, true);
            r.HorizontalAlignment = HorizontalAlignment.Left;
            return r;
        }
        if (a.Tur == "ref" && a.Hedef is { } h && h != "kullanici")
        {
            long rid = Cevir.Tam(deger);
            return Ui.Baglanti(metin, () => Ac(h, rid));
        }
        if (a.Tur == "dosya")
        {
            var ad = Cevir.Metin(deger);
            return Ui.Baglanti(metin, () => { if (App.DosyaYolu(ad) is { } yol) Ileti.KabuklaAc(yol); });
        }
        return Ui.Yazi(metin, false, 13, false, true);
    }
}
