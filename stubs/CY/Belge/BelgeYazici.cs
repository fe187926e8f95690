// Stand-in for the CY application framework that SiteDefter is built on: only the members the program calls.
namespace CY.Belge;

/// <summary>Document content (owner E fills this in).</summary>
public class BelgeIcerigi
{
}

public class BelgeYazici : BelgeIcerigi
{
}
