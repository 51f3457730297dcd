/*
 * Converts easting/northing pairs between the D48 and D96 plane grids in two ways: a per-region
 * plane similarity (rotation, scale, shift), or a full chain through geodetic latitude/longitude
 * and Earth-centred Cartesian coordinates with a seven-parameter Helmert step. The full chain runs
 * IzTm on the source ellipsoid, then VEcef, Helmert, IzEcef and VTm on the target ellipsoid, with
 * Bessel on the D48 side and GRS80 on the D96 side. That chain is not a plane similarity, so
 * Prilagojena samples it on a 3×3 grid and fits one by least squares, which lets a single Matrix3d
 * stand in for it. Odstopanje compares the regional and full-chain results at one point, and every
 * member is static with no mutable state.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galtalio
{
    /// <summary>
    /// Pretvorbe med slovenskima koordinatnima sistemoma D48 in D96: po uradnih regionalnih
    /// parametrih ali po državni 7-parametrični transformaciji.
    ///
    /// Transformacija je konformna podobnostna (vrtitev + merilo + premik) in ohrani kote,
    /// torej tudi krožnice in loke.
    /// </summary>
    public static class Koordinate
    {
        // Parametri elipsoidov (polmer velike osi a, sploščenost f)
        private const double BesselA = 6377397.155, BesselF = 1.0 / 299.1528128;
        /// <summary>
        /// Flattening is given as one over the inverse flattening, and f·(2−f) later yields the
        /// first eccentricity squared.
        /// </summary>
        internal const double Grs80A = 6378137.0, Grs80F = 1.0 / 298.257222101;

        // Transverzalna Mercatorjeva projekcija
        private const double Lon0 = 15.0;
        /// <summary>
        /// Scale factor on the central meridian Lon0 = 15°.
        /// </summary>
        private const double K0 = 0.9999;
        /// <summary>
        /// False offsets added after projection; a point on 15° longitude gets dl = 0, eta = 0 and
        /// hence E = FE = 500000 exactly.
        /// </summary>
        private const double FE = 500000.0, FN = -5000000.0;

        /// <summary>Državna 7-parametrična, nato vseh 24 regij.</summary>
        public static Regija[] Moznosti
        {
            // Builds a new array on every read with the national entry (number 0) first, but the
            // elements are the same shared Regija instances, so items from two reads compare equal
            // by reference.
            get { return new[] { Drzavna }.Concat(Regije).ToArray(); }
        }

        /// <summary>Uradnih 24 regij Geodetske uprave.</summary>
        public static readonly Regija[] Regije =
        {
            new Regija { Stevilka = 1, Naziv = "Zgornje Posočje z Julijskimi Alpami", Merilo = 0.9999873226, Zasuk = 3.544830, PomikE = 378.755, PomikN = -493.382 },
            new Regija { Stevilka = 2, Naziv = "Goriška regija", Merilo = 0.9999842322, Zasuk = 4.323976, PomikE = 380.326, PomikN = -494.201 },
            new Regija { Stevilka = 3, Naziv = "Kras z delom Goriškega območja", Merilo = 0.9999789419, Zasuk = 3.570867, PomikE = 382.191, PomikN = -492.395 },
            new Regija { Stevilka = 4, Naziv = "Obalna regija in del Kraško-Brkinskega območja", Merilo = 0.9999896698, Zasuk = 3.100461, PomikE = 377.491, PomikN = -492.198 },
            new Regija { Stevilka = 5, Naziv = "Zgornja Gorenjska z Baško grapo", Merilo = 0.9999761786, Zasuk = 4.290002, PomikE = 383.678, PomikN = -493.388 },
            new Regija { Stevilka = 6, Naziv = "Srednja Gorenjska (širše območje Kranja)", Merilo = 0.9999860473, Zasuk = 5.078059, PomikE = 379.874, PomikN = -496.326 },
            new Regija { Stevilka = 7, Naziv = "Zahodni del Ljubljanske regije", Merilo = 0.9999871523, Zasuk = 3.829731, PomikE = 378.710, PomikN = -493.709 },
            new Regija { Stevilka = 8, Naziv = "Notranjska z delom Kraško-Brkinskega območja", Merilo = 0.9999923399, Zasuk = 3.499213, PomikE = 376.281, PomikN = -493.221 },
            new Regija { Stevilka = 9, Naziv = "Zgornjesavinjska regija", Merilo = 0.9999867621, Zasuk = 5.503269, PomikE = 379.891, PomikN = -497.448 },
            new Regija { Stevilka = 10, Naziv = "Vzhodni del Ljubljanske regije s Kamnikom", Merilo = 0.9999861818, Zasuk = 5.542986, PomikE = 380.136, PomikN = -497.503 },
            new Regija { Stevilka = 11, Naziv = "Suha krajina (Ribnica, Žužemberk)", Merilo = 0.9999910648, Zasuk = 6.159393, PomikE = 377.976, PomikN = -499.338 },
            new Regija { Stevilka = 12, Naziv = "Širše območje Kočevja s Kočevskim rogom", Merilo = 0.9999753353, Zasuk = 1.494379, PomikE = 384.449, PomikN = -487.964 },
            new Regija { Stevilka = 13, Naziv = "Koroška regija", Merilo = 0.9999809842, Zasuk = 7.888966, PomikE = 384.427, PomikN = -502.284 },
            new Regija { Stevilka = 14, Naziv = "Širše območje Velenja z delom Koroške", Merilo = 0.9999841623, Zasuk = 4.921138, PomikE = 380.846, PomikN = -495.595 },
            new Regija { Stevilka = 15, Naziv = "Zasavje s širšim območjem Celja", Merilo = 0.9999899526, Zasuk = 4.802207, PomikE = 377.820, PomikN = -496.062 },
            new Regija { Stevilka = 16, Naziv = "Srednja Dolenjska (Trebnje, Mokronog)", Merilo = 0.9999859635, Zasuk = 4.019207, PomikE = 379.663, PomikN = -493.822 },
            new Regija { Stevilka = 17, Naziv = "Širše območje Novega mesta z Gorjanci", Merilo = 0.9999822854, Zasuk = 5.184202, PomikE = 382.144, PomikN = -496.800 },
            new Regija { Stevilka = 18, Naziv = "Bela krajina (Črnomelj, Metlika)", Merilo = 0.9999926839, Zasuk = 2.437589, PomikE = 375.998, PomikN = -490.825 },
            new Regija { Stevilka = 19, Naziv = "Pohorje s Paškim Kozjakom in Konjiško goro", Merilo = 0.9999881551, Zasuk = 8.793474, PomikE = 381.297, PomikN = -505.961 },
            new Regija { Stevilka = 20, Naziv = "Slovenska Bistrica s porečjem Dravinje", Merilo = 0.9999986543, Zasuk = 6.593825, PomikE = 374.271, PomikN = -501.872 },
            new Regija { Stevilka = 21, Naziv = "Spodnje Posavje (širše območje Krškega)", Merilo = 1.0000019991, Zasuk = 4.346399, PomikE = 371.341, PomikN = -496.144 },
            new Regija { Stevilka = 22, Naziv = "Širše območje Maribora in Ptuja", Merilo = 1.0000029724, Zasuk = 7.734265, PomikE = 372.593, PomikN = -505.565 },
            new Regija { Stevilka = 23, Naziv = "Slovenske gorice (Prlekija) z Ormožem", Merilo = 1.0000032703, Zasuk = 6.921354, PomikE = 371.867, PomikN = -503.307 },
            new Regija { Stevilka = 24, Naziv = "Prekmurje", Merilo = 1.0000043915, Zasuk = 7.256736, PomikE = 371.517, PomikN = -504.450 },
        };

        /// <summary>Državna 7-parametrična transformacija za vso Slovenijo.</summary>
        public static readonly Regija Drzavna = new Regija { Stevilka = 0, Naziv = "državna 7-parametrična (velja povsod)" };

        // Državna 7-parametrična podobnostna: premiki v metrih, zasuki v ločnih sekundah, merilo v ppm
        private static readonly double[] Drzavni = { 409.545088, 72.164092, 486.871732, -3.085957, -5.469110, 11.020289, 17.919665 };

        /// <summary>Matrika regionalne transformacije; vD48 določa smer (D96 → D48 ali obratno).</summary>
        public static Matrix3d Matrika(Regija r, bool vD48)
        {
            // Zasuk is in arcseconds; for example 3.544830″ × π/648000 ≈ 1.7186e-5 rad.
            double zasuk = r.Zasuk * Math.PI / (180.0 * 3600.0);
            // Matrix products apply right to left: rotate about the origin, then scale, then
            // shift, which is the same order as PoRegiji's forward branch (vD48 true).
            var D96 =
                Matrix3d.Displacement(new Vector3d(r.PomikE, r.PomikN, 0.0)) *
                Matrix3d.Scaling(r.Merilo, Point3d.Origin) *
                Matrix3d.Rotation(zasuk, Vector3d.ZAxis, Point3d.Origin);
            // The inverse gives the D48 → D96 direction and matches PoRegiji's inverse branch.
            return vD48 ? D96 : D96.Inverse();
        }

        /// <summary>
        /// Izbere pretvorbo: pri regiji njeno matriko, sicer podobnostno transformacijo, ki se
        /// okoli središča izbire najbolje prilega državni. Polmer je vsaj sto metrov.
        /// </summary>
        public static (Matrix3d matrika, double odstopanje) Matrika(
            Regija r, bool vD48, double e, double n, double polmer)
        {
            // Only region numbers above zero use the exact regional matrix, reported with zero
            // deviation; null, the national entry and any other number go to the fitted
            // similarity.
            if (r != null && r.Stevilka > 0)
                return (Matrika(r, vD48), 0.0);
            // Radius is clamped to at least 100 m; with a zero radius all nine grid points would
            // coincide, C in Prileganje would be 0 and the fit would divide by zero.
            return Prilagojena(e, n, Math.Max(polmer, 100.0), vD48);
        }

        /// <summary>
        /// Podobnostna transformacija, ki se na mreži 3×3 točk okoli (e, n) najbolje prilega
        /// državni 7-parametrični.
        /// </summary>
        public static (Matrix3d matrika, double odstopanje) Prilagojena(double e, double n, double polmer, bool vD48)
        {
            // Parallel lists: index i of izvor and cilj form one point pair.
            var izvor = new List<(double X, double Y)>();
            var cilj = new List<(double X, double Y)>();
            // Nine points: e−polmer, e, e+polmer crossed with n−polmer, n, n+polmer.
            foreach (double u in new[] { -polmer, 0.0, polmer })
                foreach (double v in new[] { -polmer, 0.0, polmer })
                {
                    double E = e + u, N = n + v;
                    izvor.Add((E, N));
                    // Drzavno's flag means "to D96", so !vD48 selects the same direction; the
                    // ellipsoidal height is fixed at 400 m.
                    cilj.Add(Drzavno(E, N, !vD48, 400.0));
                }
            return Prileganje(izvor, cilj);
        }

        // Podobnostna transformacija po najmanjših kvadratih; vrne še največje odstopanje
        private static (Matrix3d matrika, double odstopanje) Prileganje(
            List<(double X, double Y)> izvor, List<(double X, double Y)> cilj)
        {
            // Closed-form least-squares fit of x' = pomikE + a·x − b·y, y' = pomikN + b·x + a·y;
            // the data are centred on both centroids so the shift drops out of the solution for a
            // and b.
            int N = izvor.Count;
            double sx = 0, sy = 0, sx2 = 0, sy2 = 0;
            for (int i = 0; i < N; i++)
            {
                sx += izvor[i].X; sy += izvor[i].Y; sx2 += cilj[i].X; sy2 += cilj[i].Y;
            }
            sx /= N; sy /= N; sx2 /= N; sy2 /= N;
            // A = Σ(u·p + v·q), B = Σ(u·q − v·p), C = Σ(u² + v²) over centred coordinates; for
            // example, if (1,0) maps to (0,1), then A = 0, B = 1, C = 1, giving a = 0, b = 1,
            // scale 1 and a rotation of π/2.
            double A = 0, B = 0, C = 0;
            for (int i = 0; i < N; i++)
            {
                double u = izvor[i].X - sx, v = izvor[i].Y - sy, p = cilj[i].X - sx2, q = cilj[i].Y - sy2;
                A += u * p + v * q;
                B += u * q - v * p;
                C += u * u + v * v;
            }
            double a = A / C, b = B / C;
            // a = merilo·cos(zasuk) and b = merilo·sin(zasuk), so scale and angle are read back
            // from them.
            double merilo = Math.Sqrt(a * a + b * b);
            double zasuk = Math.Atan2(b, a);
            // Chosen so that the source centroid maps exactly onto the target centroid.
            double pomikE = sx2 - a * sx + b * sy, pomikN = sy2 - b * sx - a * sy;
            // Largest residual distance in metres over all sample points, returned so the caller
            // can judge how well a single similarity approximates the full chain in that area.
            double odstopanje = 0;
            for (int i = 0; i < N; i++)
            {
                double x = pomikE + a * izvor[i].X - b * izvor[i].Y;
                double y = pomikN + b * izvor[i].X + a * izvor[i].Y;
                odstopanje = Math.Max(odstopanje, Razdalja(x, y, cilj[i].X, cilj[i].Y));
            }
            // Same composition as the regional Matrika, so this matrix reproduces the a/b formulas
            // used for the residuals above.
            var matrika =
                Matrix3d.Displacement(new Vector3d(pomikE, pomikN, 0.0)) *
                Matrix3d.Scaling(merilo, Point3d.Origin) *
                Matrix3d.Rotation(zasuk, Vector3d.ZAxis, Point3d.Origin);
            return (matrika, odstopanje);
        }

        /// <summary>Pretvorba točke po regionalnih parametrih; brez regije po državni.</summary>
        public static (double e, double n) PoRegiji(Regija r, double e, double n, bool vD48)
        {
            // Null or number 0 runs the full chain; unlike the Matrika overload, every other
            // number, including a negative one, takes the regional branch here.
            if (r == null || r.Stevilka == 0) return Drzavno(e, n, !vD48, 400.0);
            // Arcseconds to radians, as in Matrika.
            double theta = r.Zasuk * Math.PI / (180.0 * 3600.0);
            double c = Math.Cos(theta), s = Math.Sin(theta);
            // Forward branch: rotate, scale, then shift, the same mapping as Matrika(r, true).
            if (vD48)
                return (r.PomikE + r.Merilo * (e * c - n * s), r.PomikN + r.Merilo * (e * s + n * c));
            // Inverz: najprej premik, nato 1/merilo in vrtitev v obratno smer.
            double u = (e - r.PomikE) / r.Merilo, v = (n - r.PomikN) / r.Merilo;
            // Rotation by −theta uses the transposed cos/sin pattern of the forward branch.
            return (u * c + v * s, -u * s + v * c);
        }

        /// <summary>Državna 7-parametrična: v D96 (vD96=true) ali v D48.</summary>
        public static (double e, double n) Drzavno(double y48, double x48, bool vD96, double visina = 400.0)
        {
            // Despite the names y48/x48, the inputs are easting/northing in whichever system vD96
            // marks as the source; the height returned by IzEcef is discarded.
            double e, n;
            if (vD96)
            {
                // D48 → D96: inverse projection on Bessel, forward Helmert, then forward
                // projection on GRS80.
                var (fi, la) = IzTm(y48, x48, BesselA, BesselF);
                var (X, Y, Z) = VEcef(fi, la, visina, BesselA, BesselF);
                (X, Y, Z) = Helmert(X, Y, Z, false);
                var (fi2, la2, h2) = IzEcef(X, Y, Z, Grs80A, Grs80F);
                var (E, N) = VTm(fi2, la2, Grs80A, Grs80F);
                e = E; n = N;
            }
            else
            {
                // D96 → D48: the mirror chain, GRS80 in, inverse Helmert, Bessel out.
                var (fi, la) = IzTm(y48, x48, Grs80A, Grs80F);
                var (X, Y, Z) = VEcef(fi, la, visina, Grs80A, Grs80F);
                (X, Y, Z) = Helmert(X, Y, Z, true);
                var (fi2, la2, h2) = IzEcef(X, Y, Z, BesselA, BesselF);
                var (E, N) = VTm(fi2, la2, BesselA, BesselF);
                e = E; n = N;
            }
            return (e, n);
        }

        /// <summary>
        /// Helmert step with the small-angle rotation matrix: forward is shift + s·R·(X, Y, Z);
        /// nazaj removes the shift, divides by s and applies the transpose of R, which undoes R to
        /// first order in the angles.
        /// </summary>
        private static (double, double, double) Helmert(double X, double Y, double Z, bool nazaj)
        {
            // Zasuki so v ločnih sekundah, merilo v ppm.
            double eps = Math.PI / (180.0 * 3600.0);
            double p1 = Drzavni[0], p2 = Drzavni[1], p3 = Drzavni[2];
            double s1 = Drzavni[3] * eps, s2 = Drzavni[4] * eps, s3 = Drzavni[5] * eps;
            // ppm to factor: 17.919665 ppm gives s = 1.000017919665.
            double s = 1.0 + Drzavni[6] * 1e-6;
            if (!nazaj)
                return (p1 + s * (X + s3 * Y - s2 * Z), p2 + s * (-s3 * X + Y + s1 * Z), p3 + s * (s2 * X - s1 * Y + Z));
            double u = (X - p1) / s, v = (Y - p2) / s, w = (Z - p3) / s;
            return (u - s3 * v + s2 * w, s3 * u + v - s1 * w, -s2 * u + s1 * v + w);
        }

        /// <summary>Odstopanje državne od regionalne pri dani točki v metrih.</summary>
        public static double Odstopanje(Regija r, double e, double n, bool izD96)
        {
            // Returns zero for the national entry or null, since it is compared with itself.
            if (r == null || r.Stevilka == 0) return 0.0;
            // izD96 true means the source is D96, so both sides convert toward D48; false converts
            // both toward D96.
            if (izD96)
            {
                var (u, v) = PoRegiji(r, e, n, true);
                var (U, V) = Drzavno(e, n, false);
                return Razdalja(u, v, U, V);
            }
            else
            {
                var (u, v) = PoRegiji(r, e, n, false);
                var (U, V) = Drzavno(e, n, true);
                return Razdalja(u, v, U, V);
            }
        }

        /// <summary>
        /// Plane Euclidean distance in metres.
        /// </summary>
        private static double Razdalja(double x1, double y1, double x2, double y2)
        {
            return Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
        }

        // --- Transverzalna Mercatorjeva projekcija (Krügerjeve vrste) ---------------------

        private static double[] Alfa(double f)
        {
            // n is the third flattening; Alfa, Beta and Delta are Krüger series coefficients to
            // third order in n, used by VTm (Alfa) and IzTm (Beta, Delta).
            double n = f / (2.0 - f);
            return new[]
            {
                n/2.0 - 2.0*n*n/3.0 + 5.0*n*n*n/16.0,
                13.0*n*n/48.0 - 3.0*n*n*n/5.0,
                61.0*n*n*n/240.0
            };
        }

        private static double[] Beta(double f)
        {
            double n = f / (2.0 - f);
            return new[]
            {
                n/2.0 - 2.0*n*n/3.0 + 37.0*n*n*n/96.0,
                n*n/48.0 + n*n*n/15.0,
                17.0*n*n*n/480.0
            };
        }

        private static double[] Delta(double f)
        {
            double n = f / (2.0 - f);
            return new[]
            {
                2.0*n - 2.0*n*n/3.0 - 2.0*n*n*n,
                7.0*n*n/3.0 - 8.0*n*n*n/5.0,
                56.0*n*n*n/15.0
            };
        }

        /// <summary>
        /// Rectifying radius A = a/(1+n)·(1 + n²/4 + n⁴/64), the length unit of the xi/eta plane.
        /// </summary>
        private static double Polmer(double a, double f)
        {
            double n = f / (2.0 - f);
            return a / (1.0 + n) * (1.0 + n * n / 4.0 + n * n * n * n / 64.0);
        }

        /// <summary>
        /// Expects degrees; computes the conformal latitude, Gauss–Schreiber coordinates xi and
        /// eta, then adds three series terms.
        /// </summary>
        public static (double E, double N) VTm(double fi, double la, double a, double f)
        {
            double A = Polmer(a, f);
            var al = Alfa(f);
            // First eccentricity, sqrt(f·(2−f)).
            double e = Math.Sqrt(f * (2.0 - f));
            double dl = (la - Lon0) * Math.PI / 180.0;
            double fe = fi * Math.PI / 180.0;
            // t is the tangent of the conformal latitude.
            double t = Math.Sinh(Atanh(Math.Sin(fe)) - e * Atanh(e * Math.Sin(fe)));
            double xi = Math.Atan(t / Math.Cos(dl));
            double eta = Atanh(Math.Sin(dl) / Math.Sqrt(1.0 + t * t));
            double E = eta, N = xi;
            // Each term j adds alfa_j·cos(2j·xi)·sinh(2j·eta) to E and
            // alfa_j·sin(2j·xi)·cosh(2j·eta) to N.
            for (int j = 1; j <= al.Length; j++)
            {
                E += al[j - 1] * Math.Cos(2 * j * xi) * Math.Sinh(2 * j * eta);
                N += al[j - 1] * Math.Sin(2 * j * xi) * Math.Cosh(2 * j * eta);
            }
            // Scales by K0·A, then adds the false offsets.
            return (FE + K0 * A * E, FN + K0 * A * N);
        }

        /// <summary>
        /// Inverse projection, returning degrees: removes the offsets, strips the series with Beta,
        /// recovers the conformal latitude and converts it to geodetic latitude with Delta.
        /// </summary>
        public static (double fi, double la) IzTm(double E, double N, double a, double f)
        {
            double A = Polmer(a, f);
            var be = Beta(f);
            var dl = Delta(f);
            // Both are evaluated from the unmodified xi and eta inside the loop, while XI and ETA
            // accumulate the corrections.
            double xi = (N - FN) / (K0 * A);
            double eta = (E - FE) / (K0 * A);
            double XI = xi, ETA = eta;
            for (int j = 1; j <= be.Length; j++)
            {
                XI -= be[j - 1] * Math.Sin(2 * j * xi) * Math.Cosh(2 * j * eta);
                ETA -= be[j - 1] * Math.Cos(2 * j * xi) * Math.Sinh(2 * j * eta);
            }
            // beta here is the conformal latitude, not a Beta coefficient.
            double beta = Math.Asin(Math.Sin(XI) / Math.Cosh(ETA));
            double fi = beta;
            for (int j = 1; j <= dl.Length; j++)
                fi += dl[j - 1] * Math.Sin(2 * j * beta);
            // Longitude relative to Lon0 is converted to degrees here; latitude is converted on
            // return.
            double la = Lon0 + Math.Atan(Math.Sinh(ETA) / Math.Cos(XI)) * 180.0 / Math.PI;
            return (fi * 180.0 / Math.PI, la);
        }

        /// <summary>Elipsoidične geodetske koordinate na pravokotne zemeljske v metrih.</summary>
        private static (double X, double Y, double Z) VEcef(double fi, double la, double h, double a, double f)
        {
            // e² = f·(2−f).
            double e2 = f * (2.0 - f);
            double F = fi * Math.PI / 180.0;
            double L = la * Math.PI / 180.0;
            // N is the prime-vertical radius of curvature at latitude F.
            double N = a / Math.Sqrt(1.0 - e2 * Math.Sin(F) * Math.Sin(F));
            return ((N + h) * Math.Cos(F) * Math.Cos(L),
                    (N + h) * Math.Cos(F) * Math.Sin(L),
                    (N * (1.0 - e2) + h) * Math.Sin(F));
        }

        /// <summary>Pravokotne zemeljske na elipsoidične (iteracija po višini).</summary>
        private static (double fi, double la, double h) IzEcef(double X, double Y, double Z, double a, double f)
        {
            // Starts from latitude with h = 0, then runs a fixed 15 rounds updating N, h and
            // latitude together; h is recomputed from the final latitude on return.
            double e2 = f * (2.0 - f);
            double la = Math.Atan2(Y, X);
            double p = Math.Sqrt(X * X + Y * Y);
            double fi = Math.Atan2(Z, p * (1.0 - e2));
            double N = a, h = 0.0;
            for (int i = 0; i < 15; i++)
            {
                N = a / Math.Sqrt(1.0 - e2 * Math.Sin(fi) * Math.Sin(fi));
                h = p / Math.Cos(fi) - N;
                fi = Math.Atan2(Z, p * (1.0 - e2 * N / (N + h)));
            }
            N = a / Math.Sqrt(1.0 - e2 * Math.Sin(fi) * Math.Sin(fi));
            return (fi * 180.0 / Math.PI, la * 180.0 / Math.PI, p / Math.Cos(fi) - N);
        }

        private static double Atanh(double x)
        {
            // Only defined for |x| < 1; it is called on sin values and on e·sin, both within that
            // range.
            return 0.5 * Math.Log((1.0 + x) / (1.0 - x));
        }
    }
}
