/*
 * Prepares AutoCAD plot settings for a PNG snapshot of the model tab, then plots one window of the
 * drawing to a file. Pripravi refuses to run outside Model or while a plot is running. It sets
 * BACKGROUNDPLOT and PLOTTRANSPARENCYOVERRIDE, thickens the parcel boundary layer, copies the
 * current layout's settings and picks the PNG device, a landscape medium and centred, unrotated
 * scale-to-fit plotting. The returned instance keeps the old values: Zajemi plots windows with it,
 * and Dispose puts the variables and layer lineweights back. If preparation fails, the same
 * restoration runs before null is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio
{
    /// <summary>
    /// Izrisovalnik posnetka pogleda v PNG datoteko. Ob Dispose vrne
    /// spremenjene nastavitve risbe.
    /// </summary>
    public sealed class Izrisovalnik : IDisposable
    {
        private readonly Document _doc;
        private readonly PlotSettings _nastavitve;
        private readonly ObjectId _idIzrisa;
        /// <summary>
        /// Width/height of the chosen medium, or 4:3 when none was found; Zajemi stretches every
        /// window to it so the plotted area matches the sheet's shape.
        /// </summary>
        private readonly double _razmerje;
        private readonly Dictionary<string, LineWeight> _debeline;
        /// <summary>
        /// Previous system variable values; null when reading or setting failed, in which case Vrni
        /// leaves that variable untouched.
        /// </summary>
        private readonly object _ozadje, _prosojnost;

        /// <summary>
        /// Private, so instances only come from Pripravi and always carry fully configured
        /// settings.
        /// </summary>
        private Izrisovalnik(Document doc, PlotSettings nastavitve, ObjectId idIzrisa, double razmerje,
            object ozadje, object prosojnost, Dictionary<string, LineWeight> debeline)
        {
            _doc = doc;
            _nastavitve = nastavitve;
            _idIzrisa = idIzrisa;
            _razmerje = razmerje;
            _ozadje = ozadje;
            _prosojnost = prosojnost;
            _debeline = debeline;
        }

        /// <summary>
        /// Izbrani medij izrisovalnika ali "privzeta".
        /// </summary>
        public string Velikost { get; private set; }

        /// <summary>
        /// Pripravi izrisovalnik. Ob neuspehu vrne null, v napaki pa
        /// razlog.
        /// </summary>
        public static Izrisovalnik Pripravi(Document doc, out string napaka)
        {
            napaka = "";
            if (doc == null) { napaka = "ni odprte risbe"; return null; }
            // TileMode is false while a paper layout tab is active; only the Model tab is
            // accepted.
            if (!doc.Database.TileMode)
            {
                napaka = "posnetek se dela v modelu; preklopi zavihek na Model";
                return null;
            }
            // A second plot cannot start while AutoCAD is already plotting or publishing.
            if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
            {
                napaka = "AutoCAD prav zdaj ze izrisuje";
                return null;
            }

            // Declared outside the try so the catch can restore whatever was already changed
            // before the failure.
            object staroOzadje = null, staraProsojnost = null;
            Dictionary<string, LineWeight> stareDebeline = null;
            PlotSettings nastavitve = null;
            try
            {
                // Sprememba spremenljivke se ob izjemi vrne.
                staroOzadje = Posnetek.Spremenljivka("BACKGROUNDPLOT", 0);
                // BACKGROUNDPLOT 0 makes plotting run in the foreground, so the file already
                // exists when Zajemi checks for it afterwards.
                staraProsojnost = Posnetek.Spremenljivka("PLOTTRANSPARENCYOVERRIDE", 2);
                stareDebeline = Posnetek.Odebeli(doc);
                // The settings object is built for model space, which matches the TileMode check
                // above.
                nastavitve = new PlotSettings(doc.Database.TileMode);
                using (doc.LockDocument())
                {
                    var preverjalnik = PlotSettingsValidator.Current;
                    ObjectId idIzrisa;
                    using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                    {
                        var rp = LayoutManager.Current;
                        // Because of the TileMode check, the current layout here is Model, and its
                        // settings become the starting point.
                        idIzrisa = rp.GetLayoutId(rp.CurrentLayout);
                        var izris = (Layout)tr.GetObject(idIzrisa, OpenMode.ForRead);
                        nastavitve.CopyFrom(izris);
                        tr.Commit();
                    }
                    try
                    {
                        preverjalnik.SetPlotConfigurationName(nastavitve, Posnetek.Naprava, null);
                    }
                    catch (Exception e)
                    {
                        // The message names up to six installed devices, to help when the PNG
                        // device is not configured.
                        throw new InvalidOperationException("izbira izrisovalnika " + Posnetek.Naprava + " (na voljo: " +
                            Posnetek.Naprave(preverjalnik) + "): " + e.Message, e);
                    }
                    // After the device changes, the media lists must be refreshed before a medium
                    // can be chosen from them.
                    Posnetek.Korak("osvezitev seznamov", () => preverjalnik.RefreshLists(nastavitve));

                    double razmerje;
                    // Null when no medium name yields usable dimensions; the device's default
                    // medium then stays and razmerje stays 4:3.
                    var medij = Posnetek.PrimerenMedij(preverjalnik, nastavitve, out razmerje);
                    if (!string.IsNullOrEmpty(medij))
                        Posnetek.Korak("izbira velikosti slike", () => preverjalnik.SetCanonicalMediaName(nastavitve, medij));

                    Posnetek.Korak("merilo", () => preverjalnik.SetUseStandardScale(nastavitve, true));
                    Posnetek.Korak("prilagoditev merila", () => preverjalnik.SetStdScaleType(nastavitve, StdScaleType.ScaleToFit));
                    Posnetek.Korak("sredinjenje", () => preverjalnik.SetPlotCentered(nastavitve, true));
                    Posnetek.Korak("zasuk", () => preverjalnik.SetPlotRotation(nastavitve, PlotRotation.Degrees000));

                    var rezultat = new Izrisovalnik(doc, nastavitve, idIzrisa, razmerje,
                        staroOzadje, staraProsojnost, stareDebeline);
                    rezultat.Velikost = medij ?? "privzeta";
                    return rezultat;
                }
            }
            catch (Exception e)
            {
                // Vrni and VrniDebeline ignore null or empty old values, so steps that were never
                // reached are simply skipped here.
                napaka = e.Message;
                if (nastavitve != null) nastavitve.Dispose();
                Posnetek.Vrni("BACKGROUNDPLOT", staroOzadje);
                Posnetek.Vrni("PLOTTRANSPARENCYOVERRIDE", staraProsojnost);
                Posnetek.VrniDebeline(doc, stareDebeline);
                return null;
            }
        }

        /// <summary>
        /// Izrise okno risbe v datoteko na poti pot. Vrne true, ko je
        /// datoteka narejena.
        /// </summary>
        public bool Zajemi(Autodesk.AutoCAD.DatabaseServices.Extents2d okno, string pot, out string napaka)
        {
            napaka = "";
            string mapa = Path.GetDirectoryName(pot);
            // The plot engine needs the target folder to exist.
            if (!string.IsNullOrEmpty(mapa) && !Directory.Exists(mapa)) Directory.CreateDirectory(mapa);
            // Removes an older file so the final File.Exists check reflects this plot; an
            // IOException from the delete is ignored.
            if (File.Exists(pot)) { try { File.Delete(pot); } catch (IOException) { } }

            try
            {
                using (_doc.LockDocument())
                {
                    var preverjalnik = PlotSettingsValidator.Current;
                    // Example: a 100 x 50 window with ratio 4/3 has w/h = 2, so its height grows
                    // to 75 around the same centre.
                    Posnetek.Korak("obmocje izrisa", () => preverjalnik.SetPlotWindowArea(_nastavitve, Posnetek.Raztegni(okno, _razmerje)));
                    Posnetek.Korak("nacin izrisa", () => preverjalnik.SetPlotType(_nastavitve, PlotType.Window));

                    var opis = new PlotInfo { Layout = _idIzrisa, OverrideSettings = _nastavitve };
                    // The PlotInfo must be validated before the publish engine accepts it; media
                    // matching is allowed during validation.
                    Posnetek.Korak("preverjanje nastavitev", () => new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled }.Validate(opis));

                    Posnetek.Korak("izris", () =>
                    {
                        using (var engine = PlotFactory.CreatePublishEngine())
                        {
                            // The Begin/End calls must nest in exactly this order; one page, one
                            // copy, plotted to file at pot.
                            engine.BeginPlot(null, null);
                            engine.BeginDocument(opis, _doc.Name, null, 1, true, pot);
                            engine.BeginPage(new PlotPageInfo(), opis, true, null);
                            engine.BeginGenerateGraphics(null);
                            engine.EndGenerateGraphics(null);
                            engine.EndPage(null);
                            engine.EndDocument(null);
                            engine.EndPlot(null);
                        }
                    });
                }
            }
            catch (Exception e)
            {
                napaka = e.Message;
                return false;
            }
            // A plot can end without an exception yet produce no file, so the file's existence is
            // the real success test.
            if (!File.Exists(pot)) { napaka = "izrisovalnik " + Posnetek.Naprava + " ni ustvaril datoteke"; return false; }
            return true;
        }

        public void Dispose()
        {
            // Restores the same state as the failure branch of Pripravi.
            if (_nastavitve != null) _nastavitve.Dispose();
            Posnetek.Vrni("BACKGROUNDPLOT", _ozadje);
            Posnetek.Vrni("PLOTTRANSPARENCYOVERRIDE", _prosojnost);
            Posnetek.VrniDebeline(_doc, _debeline);
        }
    }
}
