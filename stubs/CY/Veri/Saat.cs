// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
namespace CY.Veri;

public static class Saat
{
    /// <summary>Local time to the second (what Tr.Simdi() prints).</summary>
    public static DateTime Simdi { get { var n = DateTime.Now; return n.AddTicks(-(n.Ticks % TimeSpan.TicksPerSecond)); } }

    public static DateTime Bugun => DateTime.Today;
}
