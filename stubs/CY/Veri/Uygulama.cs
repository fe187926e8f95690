// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>One installation: the SQLite file, its schema, the hooks and the signed-in user.</summary>
public sealed partial class Uygulama : IDisposable
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly Dictionary<string, string[]> Cerceve = new()
    {
        ["kullanici"] = ["ad_soyad TEXT", "eposta TEXT", "sifre_hash TEXT", "rol TEXT", "telefon TEXT", "aktif INTEGER"],
        ["ayar"] = ["anahtar TEXT", "deger TEXT"],
        ["gunluk"] = ["islem TEXT", "tablo TEXT", "kayit_id INTEGER", "aciklama TEXT", "kullanici_id INTEGER", "tarih TEXT"],
    };

    public Sema Sema { get; }
    public Davranis Davranis { get; } = new();
    public Db Db { get; }
    public Kimlik Kimlik { get; }
    public Motor Motor { get; }
    public Posta Posta { get; }
    /// <summary>Folder of the database file (stored files in "dosyalar", mail outbox in "giden").</summary>
    public string Klasor { get; }
    public List<string> TestHatalari { get; } = [];
    public event Action<string, string>? Bildirildi;
    public event Action<string, long>? Degisti;

    public Uygulama(string dbYolu, Sema sema)
    {
        Sema = sema;
        Klasor = Path.GetDirectoryName(Path.GetFullPath(dbYolu))!;
        Directory.CreateDirectory(Klasor);
        Db = new Db(dbYolu);
        Kimlik = new Kimlik(this);
        Motor = new Motor(Db);
        Posta = new Posta(this);
        var tablolar = Cerceve.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
        foreach (var v in sema.Tablolar.Values)
            (tablolar.TryGetValue(v.Ad, out var l) ? l : tablolar[v.Ad] = []).AddRange(v.Alanlar.Values.Select(a => a.Ad + " " + a.Tip));
        // As in the MySQL dialect the program's SQL is written for: ids are never given again, text compares case-insensitively.
        Db.Islem(() =>
        {
            foreach (var (t, kolonlar) in tablolar)
            {
                Db.Sorgu($"CREATE TABLE IF NOT EXISTS `{Ad(t)}` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER)");
                var mevcut = Db.Kolonlar(t);
                foreach (var k in kolonlar)
                    if (k.Split(' ') is [var ad, var tip] && mevcut.Add(ad)) Db.Sorgu($"ALTER TABLE `{t}` ADD COLUMN `{Ad(ad)}` {tip}{(tip == "TEXT" ? " COLLATE NOCASE" : "")}");
            }
            foreach (var v in sema.Tablolar.Values)
                foreach (var a in v.Alanlar.Values.Where(a => a.Tur == "ref").Select(a => a.Ad)
                             .Concat(sema.Tablolar.Values.Where(u => u.Kalem?.Tablo == v.Ad).Select(u => u.Kalem!.Anahtar)).Distinct())
                    Db.Sorgu($"CREATE INDEX IF NOT EXISTS `ix_{v.Ad}_{a}` ON `{v.Ad}` (`{a}`)");
            Db.Sorgu("CREATE UNIQUE INDEX IF NOT EXISTS `ix_ayar_anahtar` ON `ayar` (`anahtar`)");
        });
    }

    /// <summary>Closes the database file.</summary>
    public void Dispose() => Db.Kapat();

    /// <summary>Schema table; a Hata for an unknown name.</summary>
    public Varlik Varlik(string tablo) => Sema.Tablolar.GetValueOrDefault(tablo) ?? throw new Hata("Tanımsız tablo: " + tablo);

    public Kayit? Bul(string tablo, long id) => Db.Satir($"SELECT * FROM `{Ad(tablo)}` WHERE `id` = ?", id);

    /// <summary>Child rows (schema "kalem") in id order.</summary>
    public List<Kayit> Kalemler(string tablo, long id) => Varlik(tablo).Kalem is { } kt
        ? Db.Satirlar($"SELECT * FROM `{kt.Tablo}` WHERE `{kt.Anahtar}` = ? ORDER BY `id`", id) : [];

    public List<Kayit> Listele(string tablo, Kosul kosul, string? siralama = null, int limit = 0)
    {
        var (nerede, p) = Nerede(kosul);
        var sira = string.IsNullOrWhiteSpace(siralama) ? Sema.Tablolar.GetValueOrDefault(tablo)?.Siralama ?? "`id` DESC" : siralama;
        return Db.Satirlar($"SELECT * FROM `{Ad(tablo)}`{nerede} ORDER BY {sira}" + (limit > 0 ? " LIMIT " + limit.ToString(Inv) : ""), p);
    }

    public long Say(string tablo, Kosul kosul)
    {
        var (nerede, p) = Nerede(kosul);
        return Db.DegerTam($"SELECT COUNT(*) FROM `{Ad(tablo)}`{nerede}", p);
    }

    /// <summary>Puts the table's virtual columns (d.Sanal) into k.</summary>
    public Kayit SanalEkle(string tablo, Kayit k)
    {
        foreach (var (a, f) in Davranis.Sanallar.GetValueOrDefault(tablo) ?? new()) k[a] = f(k, this);
        return k;
    }

    /// <summary>Insert (id null) or update through the hooks, in one transaction; returns the id.</summary>
    public long Kaydet(string tablo, IEnumerable<KeyValuePair<string, object?>> veri, long? id = null,
        List<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        var v = Varlik(tablo);
        long sonuc = Db.Islem(() =>
        {
            var eski = id is long i ? Bul(tablo, i) ?? throw new Hata(v.Tekil + " bulunamadı.") : null;
            var k = eski?.Kopya() ?? new Kayit();
            foreach (var (a, d) in veri) k[a] = d;
            if (eski is null) k.Remove("id"); else k["id"] = eski.Id;
            var hatalar = Hazirla(v, k, eski is null);
            Hesapla(v, k, kalemler);
            if (Zorunlu(v, k, hatalar, null).Count > 0) throw new DogrulamaHatasi(hatalar);
            foreach (var f in Davranis.Oncekiler.GetValueOrDefault(tablo) ?? []) k = f(k, eski, this, kalemler);
            if (Donustur(v, k) is { Count: > 0 } h) throw new DogrulamaHatasi(h);

            var simdi = Tr.Simdi();
            k["guncelleme"] = simdi;
            long kid;
            if (eski is null)
            {
                k["olusturma"] = simdi; k["olusturan_id"] = Kimlik.KullaniciId;
                k["id"] = kid = Db.Ekle(tablo, k);
            }
            else Db.Guncelle(tablo, k.Where(kv => !Esit(kv.Value, eski[kv.Key])), kid = eski.Id);

            if (kalemler is not null && v.Kalem is { } kt)
            {
                var cv = Sema.Tablolar.GetValueOrDefault(kt.Tablo);
                var mevcut = Db.Satirlar($"SELECT * FROM `{kt.Tablo}` WHERE `{kt.Anahtar}` = ?", kid).ToDictionary(r => r.Id);
                var kalan = new HashSet<long>();
                foreach (var kl in kalemler)
                {
                    var onceki = mevcut.GetValueOrDefault(kl.Tam("id"));
                    var c = onceki?.Kopya() ?? new Kayit();
                    foreach (var (a, d) in kl) c[a] = d;
                    c[kt.Anahtar] = kid; c["guncelleme"] = simdi;
                    if (cv is not null)
                    {
                        var ch = Hazirla(cv, c, onceki is null);
                        Hesapla(cv, c, null);
                        if (Zorunlu(cv, c, ch, kt.Anahtar).Count > 0) throw new DogrulamaHatasi(ch);
                    }
                    if (onceki is not null) { Db.Guncelle(kt.Tablo, c, onceki.Id); kalan.Add(onceki.Id); }
                    else { c["olusturma"] = simdi; c["olusturan_id"] = Kimlik.KullaniciId; Db.Ekle(kt.Tablo, c); }
                }
                foreach (var x in mevcut.Keys.Where(x => !kalan.Contains(x)))
                    Db.Sorgu($"DELETE FROM `{kt.Tablo}` WHERE `id` = ?", x);
            }
            var degisen = Hesapla(v, k, null);
            if (degisen.Count > 0) Db.Guncelle(tablo, degisen.ToDictionary(a => a, a => k[a]), kid);

            foreach (var f in Davranis.Sonrakiler.GetValueOrDefault(tablo) ?? []) f(k, eski, this, kalemler);
            if (secenek?.Denetim != false) KayitEkle(eski is null ? "ekle" : "guncelle", tablo, kid, GorunumAdi(tablo, k));
            return kid;
        });
        if (secenek?.Sessiz != true) Degisti?.Invoke(tablo, sonuc);
        return sonuc;
    }

    /// <summary>Deletes through SilOnce / SilSonra, with the child rows, in one transaction.</summary>
    public void Sil(string tablo, long id)
    {
        var v = Varlik(tablo);
        Db.Islem(() =>
        {
            var k = Bul(tablo, id) ?? throw new Hata(v.Tekil + " bulunamadı.");
            foreach (var f in Davranis.SilOncekiler.GetValueOrDefault(tablo) ?? []) f(k, this);
            if (v.Kalem is { } kt) Db.Sorgu($"DELETE FROM `{kt.Tablo}` WHERE `{kt.Anahtar}` = ?", id);
            Db.Sorgu($"DELETE FROM `{tablo}` WHERE `id` = ?", id);
            foreach (var f in Davranis.SilSonrakiler.GetValueOrDefault(tablo) ?? []) f(k, this);
            KayitEkle("sil", tablo, id, GorunumAdi(tablo, k));
        });
        Degisti?.Invoke(tablo, id);
    }

    /// <summary>Label of a value: choice label (coklu: comma list), referenced record's name, Evet/Hayır, else the text.</summary>
    public string Goster(string tablo, string alan, object? deger)
    {
        var a = Sema.Tablolar.GetValueOrDefault(tablo)?.Alan(alan);
        if (Cevir.Bos(deger) || a is null) return Cevir.Metin(deger);
        if (a.Secenekler is { } s)
        {
            var d = s as IReadOnlyDictionary<string, string> ?? s.ToDictionary();
            var parca = a.Tur == "coklu" ? Cevir.Metin(deger).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : [Cevir.Metin(deger)];
            return string.Join(", ", parca.Select(x => d.GetValueOrDefault(x) ?? x));
        }
        return a.Tur switch
        {
            "ref" when a.Hedef is { } h => GorunumAdi(h, Cevir.Tam(deger)),
            "bool" => Cevir.Tam(deger) != 0 ? "Evet" : "Hayır",
            _ => Cevir.Metin(deger),
        };
    }

    public string GorunumAdi(string tablo, long id) => id == 0 ? "" : Bul(tablo, id) is { } k ? GorunumAdi(tablo, k) : "#" + id.ToString(Inv);

    /// <summary>Display name from the table's "gorunum" template ({alan}: choice label, ref fields raw).</summary>
    public string GorunumAdi(string tablo, Kayit k)
    {
        var v = Sema.Tablolar.GetValueOrDefault(tablo);
        if (v?.Gorunum is { } sablon)
        {
            var s = SablonRegex().Replace(sablon, m => v.Alan(m.Groups[1].Value)?.Tur == "ref" ? k.Metin(m.Groups[1].Value) : Goster(tablo, m.Groups[1].Value, k[m.Groups[1].Value]));
            s = BosParantezRegex().Replace(s, "").Trim(' ', '-', '·', ',');
            if (s.Length > 0) return s;
        }
        foreach (var a in (string[])["ad", "ad_soyad", "baslik"]) if (!Cevir.Bos(k[a])) return k.Metin(a);
        return (v?.Tekil ?? tablo) + " #" + k.Id.ToString(Inv);
    }

    /// <summary>The value with its middle masked when the field is listed in the table's "kvkk".</summary>
    public string KvkkMetin(string tablo, string alan, string deger)
    {
        if (Sema.Tablolar.GetValueOrDefault(tablo)?.Kvkk.Contains(alan) != true || string.IsNullOrEmpty(deger)) return deger;
        int bas = deger.Length > 8 ? 4 : 1, son = deger.Length > 8 ? 2 : 0;
        return deger[..bas] + new string('*', deger.Length - bas - son) + deger[^son..];
    }

    public string KullaniciAdi(long? id) =>
        id is null or 0 ? "" : Db.DegerMetin("SELECT `ad_soyad` FROM `kullanici` WHERE `id` = ?", id) ?? "";

    public void Bildir(string tur, string mesaj) => Bildirildi?.Invoke(tur, mesaj);

    /// <summary>Activity-log entry (table gunluk).</summary>
    public void KayitEkle(string islem, string tablo, long id, string aciklama) =>
        Db.Ekle("gunluk", new Kayit { ["islem"] = islem, ["tablo"] = tablo, ["kayit_id"] = id, ["aciklama"] = aciklama,
            ["kullanici_id"] = Kimlik.KullaniciId, ["tarih"] = Tr.Simdi(), ["olusturma"] = Tr.Simdi() });

    /// <summary>Test assertion: records mesaj in TestHatalari when kosul is false; never throws.</summary>
    public void Dogrula(bool kosul, string mesaj) { if (!kosul) TestHatalari.Add(mesaj); }

    public string? Ayar(string anahtar, string? varsayilan = null) =>
        Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar) ?? varsayilan;

    public void AyarYaz(string anahtar, string deger) =>
        Db.Sorgu("INSERT INTO `ayar` (`anahtar`, `deger`, `guncelleme`) VALUES (?, ?, ?) ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`, `guncelleme` = excluded.`guncelleme`",
            anahtar, deger, Tr.Simdi());

    public long SektorAyarTam(string anahtar, long varsayilan) => Tr.SayiCoz(Ayar(anahtar)) is decimal d ? (long)d : varsayilan;
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan) => Tr.SayiCoz(Ayar(anahtar)) ?? varsayilan;
    public string SektorAyarMetin(string anahtar, string varsayilan) => Ayar(anahtar) ?? varsayilan;

    public bool KullaniciVar => Db.DegerTam("SELECT COUNT(*) FROM `kullanici`") > 0;

    /// <summary>Creates a sign-in user (e-mail stored lower-cased, unique; password as a PBKDF2 hash).</summary>
    public long KullaniciOlustur(string adSoyad, string eposta, string sifre, string rol, string? telefon = null)
    {
        eposta = eposta.Trim().ToLowerInvariant();
        if (eposta.Length == 0 || string.IsNullOrWhiteSpace(adSoyad)) throw new Hata("Ad soyad ve e-posta zorunludur.");
        if (sifre.Length < 6) throw new Hata("Şifre en az 6 karakter olmalı.");
        if (Db.DegerTam("SELECT COUNT(*) FROM `kullanici` WHERE `eposta` = ?", eposta) > 0) throw new Hata("Bu e-posta ile kayıtlı bir kullanıcı var: " + eposta);
        return Db.Ekle("kullanici", new Kayit { ["ad_soyad"] = adSoyad.Trim(), ["eposta"] = eposta, ["sifre_hash"] = Kimlik.Ozet(sifre),
            ["rol"] = rol, ["telefon"] = telefon, ["aktif"] = 1, ["olusturma"] = Tr.Simdi(), ["guncelleme"] = Tr.Simdi() });
    }

    /// <summary>Full path of a stored file name (or of an absolute path that exists); null when missing.</summary>
    public string? DosyaYolu(string? kayitli)
    {
        if (string.IsNullOrWhiteSpace(kayitli)) return null;
        var yol = Path.IsPathRooted(kayitli) ? kayitli : Path.Combine(Klasor, "dosyalar", kayitli);
        return File.Exists(yol) ? yol : null;
    }

    /// <summary>Copies a file into Klasor/dosyalar under a free name and returns that name.</summary>
    public string DosyaKaydet(string kaynakYol)
    {
        var klasor = Directory.CreateDirectory(Path.Combine(Klasor, "dosyalar")).FullName;
        var ad = Path.GetFileName(kaynakYol);
        for (int i = 2; File.Exists(Path.Combine(klasor, ad)); i++)
            ad = Path.GetFileNameWithoutExtension(kaynakYol) + "-" + i.ToString(Inv) + Path.GetExtension(kaynakYol);
        File.Copy(kaynakYol, Path.Combine(klasor, ad));
        return ad;
    }

    // ----- saving helpers -----

    /// <summary>Insert defaults, value coercion and auto-numbers; returns field → message for unreadable values.</summary>
    Dictionary<string, string> Hazirla(Varlik v, Kayit k, bool yeni)
    {
        if (yeni) VarsayilanDoldur(v, k);
        var hatalar = Donustur(v, k);
        if (yeni)
            foreach (var a in v.Alanlar.Values.Where(a => a.Numara && Cevir.Bos(k[a.Ad])))
                k[a.Ad] = Db.DegerTam($"SELECT COALESCE(MAX(CAST(`{a.Ad}` AS INTEGER)), 0) + 1 FROM `{v.Ad}`");
        return hatalar;
    }

    /// <summary>Adds "… zorunludur." for each empty required field but the link to the parent; returns hatalar.</summary>
    static Dictionary<string, string> Zorunlu(Varlik v, Kayit k, Dictionary<string, string> hatalar, string? bag)
    {
        foreach (var a in v.Alanlar.Values)
            if (a.Zorunlu && a.Ad != bag && !hatalar.ContainsKey(a.Ad) && (Cevir.Bos(k[a.Ad]) || a.Tur == "ref" && k.Tam(a.Ad) == 0))
                hatalar[a.Ad] = a.Etiket + " zorunludur.";
        return hatalar;
    }

    /// <summary>Insert defaults into the empty fields: the sector's d.Varsayilan first, then the schema's varsayilan.</summary>
    internal void VarsayilanDoldur(Varlik v, Kayit k)
    {
        foreach (var (a, f) in Davranis.Varsayilanlar.GetValueOrDefault(v.Ad) ?? new()) if (Cevir.Bos(k[a])) k[a] = f(this);
        foreach (var a in v.Alanlar.Values) if (a.Varsayilan is not null && Cevir.Bos(k[a.Ad])) k[a.Ad] = a.Varsayilan;
    }

    /// <summary>Brings the schema fields' values to their stored form (dates as text, numbers from text, "" → null).</summary>
    static Dictionary<string, string> Donustur(Varlik v, Kayit k)
    {
        var hatalar = new Dictionary<string, string>();
        foreach (var a in v.Alanlar.Values)
        {
            if (!k.TryGetValue(a.Ad, out var d) || d is null) continue;
            var s = d as string;
            if (s is not null && string.IsNullOrWhiteSpace(s) && a.Tur is not ("metin" or "uzunmetin"))
                k[a.Ad] = null;
            else if (a.Tur is "tam" or "ref" or "bool" or "ondalik" or "para")
            {
                if (d is bool b) k[a.Ad] = b ? 1L : 0L;
                else if (s is not null)
                {
                    if (Tr.SayiCoz(s) is not decimal m) hatalar[a.Ad] = a.Etiket + " sayı olmalı.";
                    else k[a.Ad] = a.Tip == "INTEGER" && m == decimal.Truncate(m) ? (long)m : m;
                }
            }
            else if (a.Tur is "tarih" or "tarihsaat")
            {
                var t = Cevir.Tarih(d);
                if (t is null) hatalar[a.Ad] = a.Etiket + " geçerli bir tarih olmalı.";
                else if (s is null || s.Length != (a.Tur == "tarih" ? 10 : 19) && !(a.Tur == "tarihsaat" && s.Length == 10) || !IsoRegex().IsMatch(s))
                    k[a.Ad] = t.Value.ToString(a.Tur == "tarih" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv);
            }
            else if (d is DateTime or DateOnly) k[a.Ad] = Cevir.Metin(d);
        }
        return hatalar;
    }

    /// <summary>Fills "toplam" (sum over the given or stored child rows) and "hesap" (SQLite expression) fields;
    /// returns the names whose value changed.</summary>
    List<string> Hesapla(Varlik v, Kayit k, List<Kayit>? kalemler)
    {
        var degisen = new List<string>();
        foreach (var a in v.Alanlar.Values.Where(a => a.Toplam is not null && v.Kalem is not null))
            Ata(a, kalemler is not null ? kalemler.Sum(c => c.Ondalik(a.Toplam!))
                : k.Id == 0 ? 0m : Db.DegerOndalik($"SELECT COALESCE(SUM(`{a.Toplam}`), 0) FROM `{v.Kalem!.Tablo}` WHERE `{v.Kalem.Anahtar}` = ?", k.Id));
        foreach (var a in v.Alanlar.Values.Where(a => a.Hesap is not null))
            Ata(a, Db.Ifade(a.Hesap!, k));
        return degisen;

        void Ata(Alan a, object? d)
        {
            d = d is null ? null : a.Tip switch { "REAL" => Cevir.Ondalik(d), "INTEGER" => Cevir.Tam(d), _ => Cevir.Metin(d) };
            if (!Esit(k[a.Ad], d)) degisen.Add(a.Ad);
            k[a.Ad] = d;
        }
    }

    static bool Esit(object? x, object? y) => x is null ? y is null : y is not null && Cevir.Metin(x) == Cevir.Metin(y);

    (string, object?[]) Nerede(Kosul? kosul)
    {
        var parca = new List<string>();
        var p = new List<object?>();
        foreach (var (anahtar, ham) in kosul ?? new Kosul())
        {
            var bol = anahtar.Trim().Split(' ', 2);
            var alan = Ad(bol[0]);
            var op = bol.Length > 1 ? Regex.Replace(bol[1].Trim().ToLowerInvariant(), @"\s+", " ") : "=";
            var d = Coz(ham);
            if (op is "in" or "not in")
            {
                var liste = (d is string s ? s.Split(',') : d is IEnumerable e ? e.Cast<object?>() : [d]).Select(Coz).ToList();
                if (liste.Count == 0) { parca.Add(op == "in" ? "0 = 1" : "1 = 1"); continue; }
                parca.Add($"`{alan}` {op.ToUpperInvariant()} ({string.Join(", ", liste.Select(_ => "?"))})");
                p.AddRange(liste);
            }
            else if (op is not ("=" or "!=" or "<>" or "<" or "<=" or ">" or ">=" or "like" or "not like"))
                throw new Hata("Geçersiz koşul: " + anahtar);
            else if (d is null && op is "=" or "!=" or "<>") parca.Add($"`{alan}` IS {(op == "=" ? "" : "NOT ")}NULL");
            else { parca.Add($"`{alan}` {op.ToUpperInvariant()} ?"); p.Add(d); }
        }
        return (parca.Count == 0 ? "" : " WHERE " + string.Join(" AND ", parca), p.ToArray());
    }

    object? Coz(object? d) => d switch
    {
        ":kullanici" => Kimlik.KullaniciId,
        string s when GunRegex().Match(s) is { Success: true } m => Saat.Bugun.AddDays(int.Parse(m.Groups[1].Value, Inv)).ToString("yyyy-MM-dd", Inv),
        _ => d,
    };

    static string Ad(string ad) => AdRegex().IsMatch(ad) ? ad : throw new Hata("Geçersiz ad: " + ad);

    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]*$")] private static partial Regex AdRegex();
    [GeneratedRegex(@"^:([+-]\d+)gun$")] private static partial Regex GunRegex();
    [GeneratedRegex(@"\{(\w+)\}")] private static partial Regex SablonRegex();
    [GeneratedRegex(@"\s*\(\s*\)")] private static partial Regex BosParantezRegex();
    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}( \d{2}:\d{2}:\d{2})?$")] private static partial Regex IsoRegex();
}

/// <summary>Cache control after raw writes: records are always read fresh; this drops the cached table columns.</summary>
public sealed class Motor(Db db)
{
    public void OnbellekTemizle() => db.OnbellekTemizle();
}
