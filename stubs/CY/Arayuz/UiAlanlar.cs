// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using CY.Veri;

namespace CY.Arayuz;

public static partial class Ui
{
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? bosEtiket = null)
        => new(etiket, secenekler, secili, bosEtiket, false, true);

    /// <summary>A searchable choice: typing filters the list. With <paramref name="bosSecilebilir"/> false the
    /// empty label is only a prompt, not an item.</summary>
    public static SecimAlani AramaliSecim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? bosEtiket = null, bool bosSecilebilir = true)
        => new(etiket, secenekler, secili, bosEtiket, true, bosSecilebilir);

    public static TarihAlani Tarih(string? etiket, DateTime? deger) => new(etiket, deger);

    /// <summary>A text field; <paramref name="birim"/> is shown after the box, <paramref name="satir"/> &gt; 1 makes it
    /// multi-line, <paramref name="enCok"/> &gt; 0 limits the length.</summary>
    public static MetinAlani Metin(string etiket, string? deger = null, string? ipucu = null, bool zorunlu = false, string? birim = null, int? satir = null, int enCok = 0)
        => new(etiket, deger, ipucu, zorunlu, birim, satir ?? 1, enCok);

    public static MetinAlani UzunMetin(string etiket, string? deger = null, string? ipucu = null, bool zorunlu = false)
        => Metin(etiket, deger, ipucu, zorunlu, null, 4);

    public static ParaAlani Para(string etiket, decimal? deger = null, bool zorunlu = false, string? ipucu = null) => new(etiket, deger, zorunlu, ipucu);

    /// <summary>A number field with <paramref name="ondalik"/> decimals, checked by Denetle against
    /// <paramref name="enAz"/>/<paramref name="enCok"/>; <paramref name="degisti"/> gets each new value.</summary>
    public static SayiAlani Sayi(string etiket, decimal? deger, int ondalik, string? birim = null, bool zorunlu = false, string? ipucu = null,
        decimal? enCok = null, decimal? enAz = null, Action<decimal?>? degisti = null)
        => new(etiket, deger, ondalik, birim, zorunlu, ipucu, enCok, enAz, degisti);

    public static AnahtarAlani Anahtar(string etiket, bool deger) => new(etiket, deger);

    public static OnayAlani OnayKutusu(string etiket) => new(etiket);
}

/// <summary>A labelled form field: label, control, hint and an error line shown by <see cref="Isaretle"/>.</summary>
public abstract class FormAlani : StackPanel
{
    readonly TextBlock hata = Ui.Yazi(string.Empty, false, 11.5, false, true);
    Control? kontrol;

    protected FormAlani(string? etiket, bool zorunlu = false)
    {
        if (etiket == null) return;
        var t = Ui.Yazi(etiket + (zorunlu ? " *" : string.Empty), false, 12.5, true);
        t.Margin = new Thickness(0, 0, 0, 4);
        Children.Add(t);
    }

    protected void Ekle(Control k, string? ipucu = null, string? birim = null)
    {
        kontrol = k;
        k.Padding = new Thickness(6, 4, 6, 4);
        if (birim == null) Children.Add(k);
        else
        {
            var b = Ui.Yazi(birim, true);
            b.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(b, Dock.Right);
            Children.Add(new DockPanel { Children = { b, k } });
        }
        if (ipucu != null) { var i = Ui.Ipucu(ipucu); i.Margin = new Thickness(0, 3, 0, 0); Children.Add(i); }
        hata.Foreground = Tema.Renk("kirmizi");
        hata.Visibility = Visibility.Collapsed;
        Children.Add(hata);
    }

    /// <summary>Shows the message under the field and a red border; null clears both.</summary>
    public void Isaretle(string? mesaj)
    {
        hata.Text = mesaj ?? string.Empty;
        hata.Visibility = mesaj == null ? Visibility.Collapsed : Visibility.Visible;
        if (kontrol == null) return;
        if (mesaj == null) kontrol.ClearValue(Control.BorderBrushProperty);
        else kontrol.BorderBrush = Tema.Renk("kirmizi");
    }

    /// <summary>This field with a width of <paramref name="sutun"/> of 12 columns, for Ui.Form.</summary>
    public (UIElement Eleman, AlanGenisligi Genislik) Genis(int sutun) => (this, (AlanGenisligi)Math.Clamp(sutun, 1, 12));

    internal static readonly CultureInfo Turkce = CultureInfo.GetCultureInfo("tr-TR");
}

public sealed class SecimAlani : FormAlani
{
    public ComboBox Kutu { get; }
    string? bildirilen;

    /// <summary>Raised when the user picks another value (a searchable one: when its list closes or it loses focus).</summary>
    public event EventHandler? Degisti;

    public string? SeciliDeger => (Kutu.SelectedItem as SecimOgesi)?.Deger;

    internal SecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? bosEtiket, bool aramali, bool bosSecilebilir)
        : base(etiket)
    {
        var liste = new List<SecimOgesi>();
        if (bosEtiket != null && bosSecilebilir) liste.Add(new SecimOgesi(null, bosEtiket));
        liste.AddRange(secenekler);
        Kutu = new ComboBox { ItemsSource = liste, IsEditable = aramali, IsTextSearchEnabled = !aramali, MinWidth = 120 };
        Kutu.SelectedItem = liste.FirstOrDefault(o => o.Deger == secili) ?? (aramali ? null : liste.FirstOrDefault());
        bildirilen = SeciliDeger;
        Ekle(Kutu);
        if (!aramali)
        {
            Kutu.SelectionChanged += (_, _) => Bildir();
            return;
        }
        if (Kutu.SelectedItem == null && bosEtiket != null)
        {
            Kutu.Text = bosEtiket;
            Kutu.GotKeyboardFocus += (_, _) => { if (Kutu.SelectedItem == null && Kutu.Text == bosEtiket) Kutu.Text = string.Empty; };
        }
        var gorunum = CollectionViewSource.GetDefaultView(liste);
        bool suzuyor = false;
        Kutu.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, e) =>
        {
            if (suzuyor || !Kutu.IsKeyboardFocusWithin || Kutu.SelectedItem?.ToString() == Kutu.Text) return;
            var yazilan = Kutu.Text;
            var ara = yazilan.Trim();
            suzuyor = true;
            gorunum.Filter = ara.Length == 0 ? null : o => o.ToString()!.Contains(ara, StringComparison.CurrentCultureIgnoreCase);
            // Filtering out the selected item clears the selection and, with it, the typed text: put the text back.
            if (Kutu.Text != yazilan) Kutu.Text = yazilan;
            suzuyor = false;
            Kutu.IsDropDownOpen = true;
            // Opening the list selects the whole text; put the caret back at the end so typing goes on.
            if (e.OriginalSource is TextBox t) t.Select(t.Text.Length, 0);
        }));
        Kutu.DropDownClosed += (_, _) => { gorunum.Filter = null; Bildir(); };
        Kutu.LostKeyboardFocus += (_, _) => { if (!Kutu.IsKeyboardFocusWithin) Bildir(); };
        Kutu.KeyDown += (_, e) => { if (e.Key == Key.Enter) Bildir(); };
    }

    void Bildir()
    {
        if (SeciliDeger == bildirilen) return;
        bildirilen = SeciliDeger;
        Degisti?.Invoke(this, EventArgs.Empty);
    }
}

public sealed class TarihAlani : FormAlani
{
    public DatePicker Kutu { get; }
    public DateTime? Deger => Kutu.SelectedDate;

    internal TarihAlani(string? etiket, DateTime? deger) : base(etiket)
    {
        Kutu = new DatePicker { SelectedDate = deger, SelectedDateFormat = DatePickerFormat.Short };
        Ekle(Kutu);
    }
}

public sealed class MetinAlani : FormAlani
{
    public TextBox Kutu { get; }
    public string Deger { get => Kutu.Text ?? string.Empty; set => Kutu.Text = value ?? string.Empty; }

    internal MetinAlani(string etiket, string? deger, string? ipucu, bool zorunlu, string? birim, int satir, int enCok) : base(etiket, zorunlu)
    {
        Kutu = new TextBox { Text = deger ?? string.Empty, MaxLength = Math.Max(0, enCok) };
        if (satir > 1)
        {
            Kutu.AcceptsReturn = true;
            Kutu.TextWrapping = TextWrapping.Wrap;
            Kutu.MinLines = satir;
            Kutu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        Ekle(Kutu, ipucu, birim);
        if (zorunlu) Kutu.LostKeyboardFocus += (_, _) => Isaretle(Deger.Trim().Length == 0 ? "Bu alan zorunlu." : null);
    }
}

public sealed class ParaAlani : FormAlani
{
    public TextBox Kutu { get; }

    /// <summary>The amount typed ("1234,56", "1.234,56" or "1234.56"); null when empty or unreadable.</summary>
    public decimal? Deger => Tr.SayiCoz(Kutu.Text);

    internal ParaAlani(string etiket, decimal? deger, bool zorunlu, string? ipucu) : base(etiket, zorunlu)
    {
        Kutu = new TextBox { Text = deger?.ToString("0.##", Turkce) ?? string.Empty, TextAlignment = TextAlignment.Right };
        Ekle(Kutu, ipucu, "₺");
        Kutu.LostKeyboardFocus += (_, _) =>
        {
            var bos = Kutu.Text.Trim().Length == 0;
            Isaretle(bos ? (zorunlu ? "Bu alan zorunlu." : null) : Deger == null ? "Geçerli bir tutar girin." : null);
        };
    }
}

public sealed class SayiAlani : FormAlani
{
    readonly int ondalik;
    readonly bool zorunlu;
    readonly decimal? enCok, enAz;

    public TextBox Kutu { get; }
    public decimal? Deger => Tr.SayiCoz(Kutu.Text.Trim());

    internal SayiAlani(string etiket, decimal? deger, int ondalik, string? birim, bool zorunlu, string? ipucu, decimal? enCok, decimal? enAz, Action<decimal?>? degisti)
        : base(etiket, zorunlu)
    {
        (this.ondalik, this.zorunlu, this.enCok, this.enAz) = (Math.Max(0, ondalik), zorunlu, enCok, enAz);
        Kutu = new TextBox
        {
            Text = deger?.ToString(this.ondalik > 0 ? "0." + new string('#', this.ondalik) : "0", Turkce) ?? string.Empty,
            TextAlignment = TextAlignment.Right,
        };
        Ekle(Kutu, ipucu, birim);
        Kutu.LostKeyboardFocus += (_, _) => Denetle();
        if (degisti != null) Kutu.TextChanged += (_, _) => degisti(Deger);
    }

    /// <summary>Checks required, number form, decimals and the limits; marks the field and returns whether it is valid.</summary>
    public bool Denetle()
    {
        string? hata = null;
        if (Kutu.Text.Trim().Length == 0) hata = zorunlu ? "Bu alan zorunlu." : null;
        else if (Deger is not { } d) hata = "Sayı girin.";
        else if (decimal.Round(d, ondalik) != d) hata = ondalik == 0 ? "Tam sayı girin." : "En çok " + ondalik + " ondalık basamak.";
        else if (d < enAz) hata = "En az " + Tr.SayiKisa(enAz, ondalik) + ".";
        else if (d > enCok) hata = "En çok " + Tr.SayiKisa(enCok, ondalik) + ".";
        Isaretle(hata);
        return hata == null;
    }
}

/// <summary>An on/off switch for forms (Ui.Anahtar).</summary>
public sealed class AnahtarAlani : FormAlani
{
    public CheckBox Kutu { get; }
    public bool? Deger => Kutu.IsChecked;

    internal AnahtarAlani(string etiket, bool deger) : base(null)
    {
        Kutu = new CheckBox { Content = etiket, IsChecked = deger, Margin = new Thickness(0, 22, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
        Ekle(Kutu);
    }
}

/// <summary>A confirmation check box (Ui.OnayKutusu).</summary>
public sealed class OnayAlani : CheckBox
{
    public bool Deger => IsChecked == true;

    internal OnayAlani(string etiket)
    {
        Content = new TextBlock { Text = etiket, TextWrapping = TextWrapping.Wrap };
        VerticalContentAlignment = VerticalAlignment.Center;
    }
}
