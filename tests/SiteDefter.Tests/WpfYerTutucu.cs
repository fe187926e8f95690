using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace SiteDefter.Tests;

/// <summary>
/// The sector's registration hands SdPano's method groups (which return UIElement) to d.PanoOzel,
/// so the JIT needs the type System.Windows.UIElement. WPF does not exist on Linux: the runtime's
/// request for PresentationCore is answered with a placeholder holding only an empty public class
/// System.Windows.UIElement. No WPF object is ever created in a test.
/// </summary>
static class WpfYerTutucu
{
    [ModuleInitializer]
    internal static void Kur() => AssemblyLoadContext.Default.Resolving += (ctx, ad) =>
    {
        if (ad.Name != "PresentationCore") return null;
        var ab = new PersistedAssemblyBuilder(new AssemblyName(ad.Name) { Version = ad.Version }, typeof(object).Assembly);
        ab.DefineDynamicModule(ad.Name).DefineType("System.Windows.UIElement", TypeAttributes.Public | TypeAttributes.Class).CreateType();
        var akis = new MemoryStream();
        ab.Save(akis);
        akis.Position = 0;
        return ctx.LoadFromStream(akis);
    };
}
