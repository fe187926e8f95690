// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using System.Security.Cryptography;

namespace CY.Veri;

/// <summary>The signed-in user (a row of the kullanici table) and the role rights of the schema.</summary>
public sealed class Kimlik(Uygulama app)
{
    const int Tur = 100_000;

    /// <summary>The user's row without the password hash; null when nobody is signed in.</summary>
    public Kayit? Kullanici { get; private set; }
    public long? KullaniciId => Kullanici?.Id;
    public string Rol => Kullanici?.Metin("rol") ?? "";
    public string KullaniciAdSoyad => Kullanici?.Metin("ad_soyad") ?? "";

    /// <summary>islem "oku" or "yaz". Nobody signed in (tests, headless runs) and role yonetici may do everything;
    /// other roles per the schema's "roller" ("*" = every table; write implies read).</summary>
    public bool Izin(string tablo, string islem)
    {
        if (Kullanici is null || Rol == "yonetici") return true;
        if (!app.Sema.Roller.TryGetValue(Rol, out var r)) return false;
        var liste = islem == "oku" ? r.Oku.Concat(r.Yaz) : r.Yaz;
        return liste.Any(x => x == "*" || x == tablo);
    }

    public bool Giris(string eposta, string sifre)
    {
        var k = app.Db.Satir("SELECT * FROM `kullanici` WHERE `eposta` = ? AND COALESCE(`aktif`, 1) <> 0", eposta.Trim().ToLowerInvariant());
        if (k is null || !Dogru(sifre, k.Metin("sifre_hash"))) return false;
        Ata(k.Id);
        return true;
    }

    public void Ata(long? kullaniciId)
    {
        Kullanici = kullaniciId is long id ? app.Bul("kullanici", id) : null;
        Kullanici?.Remove("sifre_hash");
    }

    public void Cikis() => Kullanici = null;

    internal static string Ozet(string sifre)
    {
        var tuz = RandomNumberGenerator.GetBytes(16);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, Tur, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2-sha256${Tur}${Convert.ToBase64String(tuz)}${Convert.ToBase64String(ozet)}";
    }

    static bool Dogru(string sifre, string kayitli)
    {
        var p = kayitli.Split('$');
        if (p.Length != 4 || !int.TryParse(p[1], out var tur)) return false;
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, Convert.FromBase64String(p[2]), tur, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(ozet, Convert.FromBase64String(p[3]));
    }
}
