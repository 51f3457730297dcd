using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Resources;
using Autodesk.AutoCAD.Runtime;
using Galtalio;
using Xunit;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GaltalioPalette.Tests
{
    /// <summary>Začetek vtičnika, slog v knjižnici in predaja izbire ukaza ZRUVOZ.</summary>
    public class ZacetekTests
    {
        static object Polje(Type t, string ime) =>
            t.GetField(ime, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void Knjiznica_ImenujeZacetek()
        {
            var a = typeof(Zacetek).Assembly.GetCustomAttribute<ExtensionApplicationAttribute>();
            Assert.Equal(typeof(Zacetek), a.Type);
            Assert.IsAssignableFrom<IExtensionApplication>(Activator.CreateInstance(a.Type));
        }

        [Fact]
        public void Initialize_PrijaviTrakInPrveKorake()
        {
            PrviKoraki.NastaviSkrij(false);
            new Zacetek().Initialize();
            try
            {
                // Without a ribbon Namesti waits for it and listens for workspace changes; the
                // first-steps window waits for the first Idle while it is still due.
                Assert.True((bool)Polje(typeof(Trak), "_poslusamo"));
                Assert.True((bool)Polje(typeof(PrviKoraki), "_cakamo"));
            }
            finally
            {
                // The window cannot open here (no WPF), so the Idle hook is taken off again.
                AcAp.Idle -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler),
                    typeof(PrviKoraki).GetMethod("ObMirovanju", BindingFlags.NonPublic | BindingFlags.Static));
                typeof(PrviKoraki).GetField("_cakamo", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            }
        }

        [Fact]
        public void SlogXaml_JeVKnjizniciPodImenomIzSlogVir()
        {
            var asm = typeof(Zacetek).Assembly;
            using var s = asm.GetManifestResourceStream(asm.GetName().Name + ".g.resources");
            using var r = new ResourceReader(s);
            Assert.Contains("slog.baml", r.Cast<DictionaryEntry>().Select(e => (string)e.Key));
            Assert.EndsWith(asm.GetName().Name + ";component/Slog.xaml", Slog.Vir);
        }

        [Fact]
        public void Uvoz_PredaIzbiroLispuBrezNarekovajevInOklepajev()
        {
            Assert.Equal("(zr:prvi-uvoz \"1722\" \"921/3,12\" 50.5 \"KAT,GJI\" nil) ",
                PrviKoraki.Izraz("1722", "921/3,\"12)", 50.5, "KAT,(GJI", false));
        }
    }
}
