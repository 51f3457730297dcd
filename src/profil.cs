/*
 * Computes positions along a route curve for a longitudinal profile and splits the route into
 * parcel segments. Vzorci turns requested stations into named sample points and fills the gaps at
 * a fixed spacing. Ogljisca gives vertex stations, and Stacionaza maps a picked point to a
 * station. Odtis reduces the curve to one number so that Spremenjena can tell whether a stored
 * value still matches the route. Odseki cuts the route where it crosses parcel boundaries and
 * assigns each piece to a parcel by its midpoint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Galtalio
{
    public static partial class Profil
    {
        /// <summary>Tocke profila po trasi: zahtevane stacionaze dobijo nazive (predpona + zaporedna
        /// stevilka), dodata se konca trase in vmesne tocke na razmiku; tocke, blizje od najmanjse
        /// razdalje, se ne podvajajo.</summary>
        public static List<TockaProfila> Vzorci(Curve krivulja, IList<double> stacionaze,
            double razmik, string predpona, double visinaPisave = 0)
        {
            double dolzina = krivulja.GetDistanceAtParameter(krivulja.EndParam);
            // The minimum gap is the largest of 0.5, a tenth of the spacing and 1.3 times the text
            // height; for example, spacing 20 and text height 2 give max(0.5, 2, 2.6) = 2.6.
            double najmanj = Math.Max(Math.Max(.5, razmik * .1), 1.3 * visinaPisave);
            var zahtevane = new List<double>();
            foreach (double s in stacionaze)
            {
                // Requested stations are clamped into 0..length, and exact duplicates (within
                // 1e-6) are dropped; stations that are close but distinct are kept.
                double v = Math.Min(Math.Max(s, 0), dolzina);
                if (!zahtevane.Any(m => Math.Abs(m - v) < 1e-6)) zahtevane.Add(v);
            }
            double[] konci = { 0, dolzina };
            // Route ends count as requested only when no requested station lies within the minimum
            // gap, so a station near an end takes that end's place and its name.
            foreach (double rob in konci)
                if (!zahtevane.Any(m => Math.Abs(m - rob) < najmanj)) zahtevane.Add(rob);
            zahtevane.Sort();
            Dictionary<double, string> nazivi = new Dictionary<double, string>();
            // Names follow sorted order, so prefix P and stations {0, 30, 100} give P1, P2, P3;
            // adding a station renumbers every name after it.
            for (int i = 0; i < zahtevane.Count; i++) nazivi[zahtevane[i]] = predpona + (i + 1).ToString(CultureInfo.InvariantCulture);
            var vmesne = new List<double>(zahtevane);
            foreach (double rob in konci)
                if (!vmesne.Any(m => Math.Abs(m - rob) < najmanj)) vmesne.Add(rob);
            if (razmik > 0)
                foreach (double zacetek in zahtevane)
                {
                    // FirstOrDefault yields 0 when there is no later station, which fails the >
                    // test, so the last requested station fills up to the route end.
                    double naslednja = zahtevane.FirstOrDefault(m => m > zacetek + 1e-9);
                    double konec = naslednja > zacetek ? naslednja : dolzina;
                    // Fill points stop short of the next station by the minimum gap and skip any
                    // spot near an existing point; length 100, station 30, spacing 20 and gap 2
                    // give 0, 20, 30, 50, 70, 90, 100.
                    for (double s = zacetek + razmik; s < konec - najmanj; s += razmik)
                        if (!vmesne.Any(m => Math.Abs(m - s) < najmanj)) vmesne.Add(s);
                }
            vmesne.Sort();
            var tocke = new List<TockaProfila>();
            foreach (double s in vmesne)
            {
                Point3d lega = krivulja.GetPointAtDist(Math.Min(Math.Max(s, 0), dolzina));
                string naziv = null;
                // Only points that match a requested station get a name; fill points keep a null
                // name.
                foreach (double z in zahtevane)
                    if (Math.Abs(z - s) < 1e-6) { naziv = nazivi[z]; break; }
                tocke.Add(new TockaProfila { Stacionaza = s, Lega = lega, Naziv = naziv });
            }
            return tocke;
        }

        /// <summary>Stacionaza najblizje tocke na krivulji; null, ce je ni mogoce dolociti.</summary>
        public static double? Stacionaza(Curve krivulja, Point3d kje)
        {
            try
            {
                // The closest point is taken on the unextended curve; only AutoCAD runtime
                // exceptions (the aliased Exception) become null, and other exceptions propagate.
                Point3d t = krivulja.GetClosestPointTo(kje, false);
                return krivulja.GetDistAtPoint(t);
            }
            catch (Exception) { return null; }
        }

        /// <summary>Stacionaze oglisc trase (Polyline, Polyline2d, Polyline3d); sicer le zacetek
        /// in konec.</summary>
        public static List<double> Ogljisca(Curve krivulja)
        {
            var s = new List<double>();
            double dolzina = krivulja.GetDistanceAtParameter(krivulja.EndParam);
            if (krivulja is Polyline || krivulja is Polyline2d || krivulja is Polyline3d)
            {
                // For these polyline types, each whole parameter from 0 to the rounded end
                // parameter is read as a vertex; parameters that throw are skipped.
                int zadnje = (int)Math.Round(krivulja.EndParam);
                for (int i = 0; i <= zadnje; i++)
                    try { s.Add(krivulja.GetDistanceAtParameter(i)); } catch (Exception) { }
            }
            // When fewer than two stations were found, which includes every other curve type, the
            // result falls back to start and end.
            if (s.Count < 2) { s.Clear(); s.Add(0); s.Add(dolzina); }
            return s;
        }

        /// <summary>Prstni odtis trase: sprememba oglisc, premika ali dolzine se pozna v
        /// <see cref="Spremenjena"/>.</summary>
        public static double Odtis(Curve krivulja)
        {
            if (krivulja == null) return 0;
            try
            {
                double dolzina = krivulja.GetDistanceAtParameter(krivulja.EndParam);
                double vsota = dolzina;
                // Adds weighted X and Y of 21 evenly spaced points, plus their index, to the
                // length; equal shifts in X and Y change the sum by different amounts. Rounding to
                // 3 decimals sits below the 0.005 tolerance used by Spremenjena.
                for (int i = 0; i <= 20; i++)
                {
                    Point3d t = krivulja.GetPointAtDist(dolzina * i / 20.0);
                    vsota += t.X * .7 + t.Y * 1.3 + i;
                }
                return Math.Round(vsota, 3);
            }
            catch (Exception) { return 0; }
        }

        /// <summary>Odtis trase se razlikuje od shranjenega.</summary>
        public static bool Spremenjena(double odtis, Curve krivulja) => Math.Abs(Odtis(krivulja) - odtis) > .005;

        /// <summary>Odseki trase po parcelah: trasa se razreze na preseciscih z robovi parcel,
        /// odsek pripada parceli, v kateri lezi njegova sredina; zaporedna odseka iste parcele
        /// se zdruzita.</summary>
        public static List<OdsekParcele> Odseki(Transaction tr, Curve trasa, IList<Parcela> parcele)
        {
            var odseki = new List<OdsekParcele>();
            if (parcele == null || parcele.Count == 0) return odseki;
            double dolzina = trasa.GetDistanceAtParameter(trasa.EndParam);
            // Both route ends are always breaks; each crossing with a parcel boundary adds the
            // route station of that point, found by projecting it back onto the route.
            var prelomi = new List<double> { 0, dolzina };
            foreach (Parcela p in parcele)
            {
                Curve k = tr.GetObject(p.Id, OpenMode.ForRead) as Curve;
                // Ids that are not curves, and boundaries whose intersection throws, add no
                // breaks.
                if (k == null) continue;
                var tocke = new Point3dCollection();
                try { trasa.IntersectWith(k, Intersect.OnBothOperands, tocke, IntPtr.Zero, IntPtr.Zero); }
                catch (Exception) { continue; }
                foreach (Point3d t in tocke)
                    try { prelomi.Add(trasa.GetDistAtPoint(trasa.GetClosestPointTo(t, false))); } catch (Exception) { }
            }
            prelomi.Sort();
            for (int i = 0; i + 1 < prelomi.Count; i++)
            {
                double od = prelomi[i], doo = prelomi[i + 1];
                // Pieces shorter than 0.01 are skipped, which also absorbs equal breaks.
                if (doo - od < .01) continue;
                Point3d sr = trasa.GetPointAtDist((od + doo) / 2);
                var tocka = new Point2d(sr.X, sr.Y);
                // The first parcel whose Rob polygon contains the 2D midpoint owns the piece; a
                // piece outside every parcel is dropped and leaves a gap.
                Parcela p = parcele.FirstOrDefault(q => Analiza.VPoligonu(tocka, q.Rob));
                if (p == null) continue;
                OdsekParcele zadnji = odseki.Count > 0 ? odseki[odseki.Count - 1] : null;
                // A piece extends the last segment only when it has the same parcel and starts
                // within 0.01 of that segment's end, so after a gap the same parcel starts a new
                // segment.
                if (zadnji != null && zadnji.Parcela == p && Math.Abs(zadnji.Do - od) < .01) zadnji.Do = doo;
                else odseki.Add(new OdsekParcele { Od = od, Do = doo, Parcela = p });
            }
            return odseki;
        }
    }
}
