// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
using CY.Veri;

namespace CY.Arayuz;

/// <summary>A sector application: its brand, its first-run texts, its behaviours and its screen scenarios.</summary>
public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    public abstract string GirisBasligi { get; }
    public abstract string FirmaEtiketi { get; }
    public abstract string FirmaOrnegi { get; }
    public abstract string DemoFirmaAdi { get; }

    /// <summary>Registers the sector's hooks, pages, reports, documents, demo and tests.</summary>
    public abstract void Davranislar(Davranis d);

    /// <summary>Pages to capture with <c>--ekran</c>; none unless the sector names some.</summary>
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) { yield break; }
}
