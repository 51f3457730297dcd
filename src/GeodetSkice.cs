// Pojasnjevalne skice (tloris in prerez) za izbire interpolacije, profila in filtra šuma.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Galtalio
{
    // Vsak element: vrsta, slog, točke in besedilo. Vsi so v istem pravokotnem platnu.
    //
    // Pomen T je odvisen od vrste. Pri P in L so točke niz parov x,y. Pri T sta
    // x,y mesto besedila, tretje število pa poravnava: 0 levo, 1 sredinsko, 2 desno.
    // Pri K sta x in y središče, tretje število pa polmer.
    internal static class GeodetSkice
    {
        /// <summary>
        /// Immutable record for one primitive of a sketch; RisbaSuma and the static drawings build
        /// sequences of these, and Narisi turns each into a WPF element. V decides how T is read, S
        /// is a key into Slogi, and B holds the string shown by text items. The constructor keeps
        /// the given array itself, not a copy, so changing such an array later would change every
        /// sketch drawn from it afterwards.
        /// </summary>
        internal sealed class E
        {
            /// <summary>
            /// Kind letter: 'T' becomes text, 'K' a circle and 'P' a closed polygon; Element treats
            /// any other letter, 'L' in these drawings, as an open polyline.
            /// </summary>
            public readonly char V;
            /// <summary>
            /// Style key looked up in Slogi; a key that is not in the table makes Narisi drop the
            /// element without any error.
            /// </summary>
            public readonly string S;
            /// <summary>
            /// Numbers for the element; for 'T' and 'K' three entries are read by index, so a
            /// shorter array throws when the element is drawn.
            /// </summary>
            public readonly double[] T;
            /// <summary>
            /// Displayed text; a null argument is stored as an empty string, so a 'T' element
            /// always gets a non-null Text.
            /// </summary>
            public readonly string B;
            public E(char v, string s, double[] t, string b) { V = v; S = s; T = t; B = b ?? ""; }
        }

        /// <summary>
        /// Visual style shared by every element with the same key; a null colour key means that
        /// stroke or fill is not set at all.
        /// </summary>
        private sealed class Slog
        {
            /// <summary>
            /// Theme resource key for the stroke brush, passed to Barva; null leaves the shape
            /// without an outline, as with the point and area styles.
            /// </summary>
            public string Crta;
            /// <summary>
            /// Theme resource key for the fill, or for the foreground colour of text items; Element
            /// ignores it for 'L' polylines.
            /// </summary>
            public string Polnilo;
            /// <summary>
            /// Dash pattern in canvas units; Element divides it by Debelina because WPF measures
            /// dashes in multiples of the stroke thickness.
            /// </summary>
            public double[] Crtkano;
            /// <summary>
            /// Selects SemiBold instead of Normal weight; only text items read it.
            /// </summary>
            public bool Krepko;
            /// <summary>
            /// Defaults are stroke thickness 1, full opacity and font size 8; Prosojnost becomes
            /// the whole element's Opacity, so it dims stroke and fill together.
            /// </summary>
            public double Debelina = 1, Prosojnost = 1, Pisava = 8;
        }

        /// <summary>
        /// Size of the logical canvas: every coordinate in the drawings uses this 480 by 170 space,
        /// with the plan view inside x 8 to 191.33 and the cross-section from x 228 to 472, and
        /// anything beyond it is clipped by Narisi.
        /// </summary>
        private const double Sirina = 480, Visina = 170;
        /// <summary>
        /// The only fixed colour, used when a style names the key "Rdeca"; frozen so that one
        /// static brush can serve every canvas and cannot be modified.
        /// </summary>
        private static readonly Brush Rdeca = Zamrzni(new SolidColorBrush(Color.FromRgb(224, 108, 90)));

        /// <summary>
        /// Style table keyed by the S of each element, with the default case-sensitive string
        /// comparison; colour strings are theme resource keys resolved in Barva. Related keys such
        /// as delez0 to delez3 or utez1 to utez4 differ only in opacity or thickness, so a share or
        /// weight can be shown as a graded fill or line.
        /// </summary>
        private static readonly Dictionary<string, Slog> Slogi = new Dictionary<string, Slog>
        {
            ["okvir"] = new Slog { Crta = "Crta" },
            ["vozisce"] = new Slog { Polnilo = "BesediloTiho", Prosojnost = 0.07 },
            ["robnik"] = new Slog { Crta = "Besedilo", Debelina = 1.4 },
            ["os"] = new Slog { Crta = "BesediloTiho", Crtkano = new double[] { 5, 3 }, Prosojnost = 0.8 },
            ["rob"] = new Slog { Crta = "BesediloTiho", Debelina = 0.7, Prosojnost = 0.4 },
            ["celica"] = new Slog { Crta = "BesediloTiho", Debelina = 0.7, Prosojnost = 0.4 },
            ["celica_q"] = new Slog { Crta = "Poudarek", Debelina = 1.4 },
            ["delez0"] = new Slog { Polnilo = "Poudarek", Prosojnost = 0.12 },
            ["delez1"] = new Slog { Polnilo = "Poudarek", Prosojnost = 0.20 },
            ["delez2"] = new Slog { Polnilo = "Poudarek", Prosojnost = 0.30 },
            ["delez3"] = new Slog { Polnilo = "Poudarek", Prosojnost = 0.42 },
            ["polnilo"] = new Slog { Polnilo = "Poudarek", Prosojnost = 0.16 },
            ["poudarek_crt"] = new Slog { Crta = "Poudarek", Crtkano = new double[] { 3, 2 } },
            ["utez1"] = new Slog { Crta = "Poudarek", Debelina = 0.8 },
            ["utez2"] = new Slog { Crta = "Poudarek", Debelina = 1.5 },
            ["utez3"] = new Slog { Crta = "Poudarek", Debelina = 2.3 },
            ["utez4"] = new Slog { Crta = "Poudarek", Debelina = 3.2 },
            ["tocka"] = new Slog { Polnilo = "Besedilo", Prosojnost = 0.90 },
            ["tocka_tiha"] = new Slog { Polnilo = "BesediloTiho", Prosojnost = 0.35 },
            ["tocka_p"] = new Slog { Polnilo = "Poudarek" },
            ["tocka_izl"] = new Slog { Polnilo = "Rdeca" },
            ["vzorec"] = new Slog { Crta = "Poudarek", Debelina = 1.3, Polnilo = "Povrsina" },
            ["iskana"] = new Slog { Crta = "Povrsina", Debelina = 1.5, Polnilo = "Poudarek" },
            ["osnovnica"] = new Slog { Crta = "Crta" },
            ["krivulja"] = new Slog { Crta = "Poudarek", Debelina = 2.0 },
            ["krivulja_tiha"] = new Slog { Crta = "BesediloTiho", Prosojnost = 0.45 },
            ["krivulja_crt"] = new Slog { Crta = "Poudarek", Crtkano = new double[] { 3, 2 } },
            ["pod_krivuljo"] = new Slog { Polnilo = "Poudarek", Prosojnost = 0.08 },
            ["navpicnica"] = new Slog { Crta = "BesediloTiho", Debelina = 0.8, Crtkano = new double[] { 2, 2 }, Prosojnost = 0.7 },
            ["pas_suma"] = new Slog { Polnilo = "Poudarek", Prosojnost = 0.12 },
            ["mediana"] = new Slog { Crta = "BesediloTiho", Crtkano = new double[] { 5, 3 }, Prosojnost = 0.8 },
            ["prag"] = new Slog { Crta = "Poudarek", Debelina = 1.2 },
            ["kota"] = new Slog { Crta = "BesediloTiho", Debelina = 0.8 },
            ["rdeca"] = new Slog { Crta = "Rdeca", Debelina = 1.6 },
            ["naslov"] = new Slog { Polnilo = "BesediloTiho", Pisava = 8, Krepko = true, Prosojnost = 0.75 },
            ["oznaka"] = new Slog { Polnilo = "Besedilo", Pisava = 8.5 },
            ["oznaka_p"] = new Slog { Polnilo = "Poudarek", Pisava = 8.5, Krepko = true },
            ["oznaka_r"] = new Slog { Polnilo = "Rdeca", Pisava = 8.5, Krepko = true },
            ["legenda"] = new Slog { Polnilo = "BesediloTiho", Pisava = 8, Prosojnost = 0.85 },
            ["legenda_p"] = new Slog { Polnilo = "Besedilo", Pisava = 8, Krepko = true },
        };

        /// <summary>
        /// Picks one of three prebuilt drawings by exact string match; any other value, null
        /// included, gets the triangle sketch, the same case that OpisInterpolacije answers with
        /// its default text.
        /// </summary>
        public static FrameworkElement Interpolacija(string nacin) =>
            Narisi(nacin == "NAJBLIZJA" ? RisbaNajblizja
                 : nacin == "NARAVNI" ? RisbaNaravni : RisbaLinearno);

        /// <summary>
        /// Only the exact string "PAS" selects the band sketch; every other value, null included,
        /// selects the sampled-axis sketch, the same split OpisProfila uses.
        /// </summary>
        public static FrameworkElement Profil(string profil) =>
            Narisi(profil == "PAS" ? RisbaPas : RisbaVzorci);

        /// <summary>
        /// Returns the explanation paired with the sketch Interpolacija draws for the same
        /// argument; the checks run in the same order and unknown values fall through to the
        /// triangulation text.
        /// </summary>
        public static string OpisInterpolacije(string nacin)
        {
            // Matching is exact and case-sensitive, so a value written in lower case falls through
            // to the default text, just as Interpolacija falls back to the triangle sketch.
            if (nacin == "NAJBLIZJA")
                return "Upošteva k najbližjih točk; bližja točka ima večjo utež (1/razdalja^p). "
                    + "Debelina črte v tlorisu je utež. Pri k = 1 velja kota najbližje točke in "
                    + "teren je stopničast (črtkano). Večji k in manjši p teren zgladita, a tudi "
                    + "sploščita robnike in brežine.";
            if (nacin == "NARAVNI")
                return "Iskano mesto se vstavi med točke kot nova Voronojeva celica. Utež soseda "
                    + "je delež ploščine, ki jo nova celica vzame njegovi celici (modro, v "
                    + "odstotkih). Teren je gladek, brez lomov na robovih trikotnikov, in ne sega "
                    + "nad ali pod kote sosedov.";
            // Fallback for every value that is not "NAJBLIZJA" or "NARAVNI", so it also describes
            // the sketch drawn for null or misspelled values.
            return "Točke se povežejo v trikotnike (Delaunay). Kota je na ravnini trikotnika, "
                + "v katerem leži iskano mesto, iz kot njegovih treh oglišč. Teren je ravninski in "
                + "se lomi na robovih trikotnikov; ne izmisli si vrhov ali dolin, ki jih ni med "
                + "točkami. Privzeta izbira.";
        }

        /// <summary>
        /// Text partner of Profil; only the exact string "PAS" gives the band text.
        /// </summary>
        public static string OpisProfila(string profil)
        {
            if (profil == "PAS")
                return "Posnete točke v pasu levo in desno od osi se pravokotno prenesejo na os "
                    + "in so lomne točke profila. Dve točki na skoraj isti stacionaži (robnik) "
                    + "dasta navpično stopnico. Kjer v pasu ni točk, velja izbrana interpolacija.";
            // Default text for any other profile value, matching the RisbaVzorci sketch that
            // Profil draws in that case.
            return "Os se vzorči v enakem koraku; v vsakem vzorcu se kota interpolira med "
                + "točkami. Robnik med dvema vzorcema postane poševnica, toliko širša, kolikor "
                + "je daljši korak.";
        }

        /// <summary>
        /// Unlike the interpolation and profile sketches, this one is rebuilt on every call,
        /// because the band, the crossed-out points and the label wording all depend on dz.
        /// </summary>
        public static FrameworkElement Sum(double dz) => Narisi(RisbaSuma(dz));

        // dz je prag v metrih nad mediano sosedov: točka, ki je za več kot dz nad
        // mediano, se izloči (rdeče prečrtana). Pas med mediano in pragom je omejen na 4,6 m.
        internal static List<E> RisbaSuma(double dz)
        {
            // Maps a station in metres to canvas x at 3.1 units per metre from x = 40, so station
            // 0 lands at 40 and the last point, at 118 m, lands at 405.8.
            double Sx(double s) => 40 + s * 3.1;
            // Maps a height in metres to canvas y, 22 units per metre upward from the baseline at
            // y = 140; for example 4.00 m gives 140 − 88 = 52.
            double Sy(double m) => 140 - m * 22;
            // Collects the elements in drawing order; later entries paint over earlier ones once
            // Narisi adds them to the canvas.
            var r = new List<E>();
            // The local helpers close over r, so every element added below lands in the same list
            // in call order and only the T layout differs by kind.
            void Lomljenka(string s, double[] t) => r.Add(new E('L', s, t, ""));
            void Lik(string s, double[] t) => r.Add(new E('P', s, t, ""));
            void Krog(string s, double x, double y, double rr) => r.Add(new E('K', s, new[] { x, y, rr }, ""));
            void Napis(string s, double x, double y, string b, int por = 0) => r.Add(new E('T', s, new[] { x, y, por }, b)); // por: 0 levo, 1 sredina, 2 desno
            // The constant equals the median of the ten heights in SumTocke: sorted, the fifth and
            // sixth values are both 0.15, so their mean is 0.15. It is not recomputed, so changing
            // SumTocke needs this value checked again.
            double mediana = SumMediana;
            // Clamping keeps the threshold line on the clipped canvas: at most it reaches Sy(0.15
            // + 4.6) = 35.5, while dz = 10 unclamped would put it at y = −83.3. A negative dz
            // gives a zero-height band. Only the drawing is clamped; the exclusion test below uses
            // dz itself.
            double pragH = Math.Max(0, Math.Min(dz, 4.6));

            // The title starts at (8, 8), the same corner the titles of the static sketches use.
            Napis("naslov", 8, 8, "PREREZ: TOČKA PROTI MEDIANI SOSEDOV V RADIJU R");
            // Ground baseline at height 0, since Sy(0) = 140, spanning the plot width from x 40 to
            // 440.
            Lomljenka("osnovnica", new[] { 40.0, 140, 440, 140 });
            // The shaded band from the median up to median + pragH is added before the lines, so
            // the lines paint over its edges.
            Lik("pas_suma", new[] { 40.0, Sy(mediana), 440, Sy(mediana), 440, Sy(mediana + pragH), 40, Sy(mediana + pragH) });
            // The median line uses a dashed, muted style and lies along the band's lower edge.
            Lomljenka("mediana", new[] { 40.0, Sy(mediana), 440, Sy(mediana) });
            // Threshold line at the clamped height; with dz = 1 it sits at Sy(1.15) = 114.7.
            Lomljenka("prag", new[] { 40.0, Sy(mediana + pragH), 440, Sy(mediana + pragH) });
            // Labels start at x = 444, just right of the lines' end at 440; "mediana" sits 10
            // units below its line and "prag" 2 above, so the two names separate even when the
            // band is thin.
            Napis("legenda", 444, Sy(mediana) + 10, "mediana");
            Napis("legenda_p", 444, Sy(mediana + pragH) - 2, "prag");
            // Vertical dimension line at x = 34 spanning the band, just left of the plot start at
            // 40.
            Lomljenka("kota", new[] { 34.0, Sy(mediana), 34, Sy(mediana + pragH) });
            // "dz" is right-aligned (code 2) at x = 30, halfway up the band; the +3 moves it down
            // because Element treats y as roughly the bottom of the text.
            Napis("oznaka_p", 30, (Sy(mediana) + Sy(mediana + pragH)) / 2 + 3, "dz", 2);
            // Horizontal dimension at y = 152, below the baseline, from station 24 to 104, which
            // is 40 m either side of the point at station 64; Sx turns these into x 114.4 and
            // 362.4.
            Lomljenka("kota", new[] { Sx(24.0), 152, Sx(104), 152 });
            // Short ticks from y 148 to 156 close the dimension at each end.
            Lomljenka("kota", new[] { Sx(24.0), 148, Sx(24), 156 });
            Lomljenka("kota", new[] { Sx(104.0), 148, Sx(104), 156 });
            // Centred (code 1) under the middle of the dimension, Sx(64) = 238.4, and below the
            // ticks at y = 164.
            Napis("legenda", Sx(64.0), 164, "R levo in desno: sosedje za mediano", 1);

            // Each point becomes either a normal dot or a red crossed dot; the loop does not
            // search neighbours or compute a median, it compares with the fixed SumMediana.
            foreach (var p in SumTocke)
            {
                // p[0] is the station and p[1] the height, both in metres.
                double x = Sx(p[0]), y = Sy(p[1]);
                // Stems from the baseline are drawn only for points above 0.5 m, which in SumTocke
                // are the 0.80 m and 4.00 m points; the lower points get none.
                if (p[1] > 0.5)
                    Lomljenka("navpicnica", new[] { x, 140, x, y });
                // The comparison is strict, so a point exactly dz above the median stays. For the
                // 4.00 m point the difference is 3.85, so it is crossed out for dz = 3 and kept
                // for dz = 4. Points below the median give a negative difference and are crossed
                // out only when dz is negative.
                if (p[1] - mediana > dz)
                {
                    // An excluded point gets a slightly larger red dot (radius 3 instead of 2.4)
                    // and an X of two diagonals spanning 10 units each way through it.
                    Krog("tocka_izl", x, y, 3);
                    Lomljenka("rdeca", new[] { x - 5, y - 5, x + 5, y + 5 });
                    Lomljenka("rdeca", new[] { x - 5, y + 5, x + 5, y - 5 });
                }
                else
                    Krog("tocka", x, y, 2.4);
            }

            // 3.85 is the 4.00 m point's height minus the 0.15 median, so the label's wording
            // follows the same outcome as the loop's test for that point; it must change together
            // with SumTocke or SumMediana.
            bool drevesoOstane = 3.85 <= dz;
            // Tree label at station 64, 8 units right of the point and 3 below its height; the
            // normal style marks a kept point, the red style an excluded one.
            Napis(drevesoOstane ? "oznaka" : "oznaka_r", Sx(64.0) + 8, Sy(4.0) + 3,
                "drevo, streha: " + (drevesoOstane == true ? "ostane" : "izločena"));
            // pragY is where the threshold line was drawn; grmY is the default text line for the
            // bush label, Sy(0.8) + 3 = 125.4.
            double pragY = Sy(mediana + pragH);
            double grmY = Sy(0.8) + 3;
            // When the threshold line would run through the bush label, with pragY between 114.4
            // and 128.4, the label is lifted to 4 units above the line. For dz = 0.5, pragY =
            // Sy(0.65) = 125.7, both conditions hold and grmY becomes 121.7. This range matches dz
            // of about 0.38 to 1.01 m.
            if (pragY - 1 <= grmY + 2 && pragY >= grmY - 11) grmY = pragY - 4;
            // 0.65 is the 0.80 m bush height minus the 0.15 median, so, as with the tree, the
            // wording agrees with whether the loop crossed that point out.
            bool grmOstane = 0.65 <= dz;
            // The label starts 8 units right of the bush point at station 40.
            Napis(grmOstane ? "oznaka" : "oznaka_r", Sx(40.0) + 8, grmY,
                "grm 0,8 m: " + (grmOstane == true ? "ostane" : "izločen"));

            // Returns a new list; nothing is cached, so each call reflects its own dz.
            return r;
        }

        // Točke za RisbaSuma: stacionaža in višina v metrih.
        private static readonly double[][] SumTocke = new[]
        {
            new[] { 0.0, 0.10 }, new[] { 14.0, 0.05 }, new[] { 28.0, 0.15 }, new[] { 40.0, 0.80 },
            new[] { 52.0, 0.10 }, new[] { 64.0, 4.00 }, new[] { 76.0, 0.20 }, new[] { 90.0, 0.10 },
            new[] { 104.0, 0.25 }, new[] { 118.0, 0.15 },
        };

        /// <summary>
        /// Fixed median used both for drawing the band and for the exclusion test in RisbaSuma; its
        /// value is derived from SumTocke there.
        /// </summary>
        private const double SumMediana = 0.15;

        /// <summary>
        /// Formats dz with the Slovenian culture and pattern "0.##", giving a decimal comma and at
        /// most two decimals: 0.5 becomes "0,5", 1.25 becomes "1,25" and 2 becomes "2". Passing the
        /// same dz here and to Sum keeps the number in the text and the sketch in step.
        /// </summary>
        public static string OpisSuma(double dz)
            => "Za vsako točko se poišče sosede v radiju R (vsaj 3) in njihovo mediano kot. "
                + "Če je točka za več kot dz = " + dz.ToString("0.##", CultureInfo.GetCultureInfo("sl-SI"))
                + " m nad mediano, se pri računu ne upošteva (bloki v risbi ostanejo). Manjši prag "
                + "izloči tudi grme in avtomobile, a lahko tudi vrh brežine ali zidu; večji pusti "
                + "le drevesa in strehe. Nizkih točk (jaškov) filter ne izloča.";

        /// <summary>
        /// Builds a fresh canvas and fresh shapes on every call, so the same static drawing can be
        /// shown in several places at once, since a WPF element can have only one parent.
        /// </summary>
        private static FrameworkElement Narisi(IEnumerable<E> elementi)
        {
            // Children are placed with Canvas.Left and Canvas.Top in the 480 by 170 space;
            // ClipToBounds cuts anything drawn past those bounds.
            var plat = new Canvas { Width = Sirina, Height = Visina, ClipToBounds = true, SnapsToDevicePixels = false };
            // Elements are added in sequence order, which is also their painting order: later
            // children cover earlier ones.
            foreach (var e in elementi)
                if (Slogi.TryGetValue(e.S, out var s) == true)
                {
                    // Element builds and positions one WPF element from the item's data and its
                    // resolved style.
                    UIElement el = Element(e, s);
                    if (el != null) plat.Children.Add(el);
                }
            // Uniform stretch keeps the aspect ratio while the whole sketch scales; at the 620
            // width cap the scale is 620 / 480, about 1.29, for a height near 220.
            return new Viewbox { Child = plat, Stretch = Stretch.Uniform,
                                 StretchDirection = StretchDirection.Both,
                                 MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left,
                                 Margin = new Thickness(0, 8, 0, 2) };
        }

        /// <summary>
        /// Returns a TextBlock for 'T', an Ellipse for 'K' and a Polygon or Polyline otherwise,
        /// already positioned and styled; colours go through Barva so theme resources can update
        /// them.
        /// </summary>
        private static UIElement Element(E e, Slog s)
        {
            if (e.V == 'T')
            {
                // Text takes the style's font size, weight and opacity; Crta plays no part for
                // text.
                var tb = new TextBlock { Text = e.B, FontSize = s.Pisava,
                    FontWeight = s.Krepko == true ? FontWeights.SemiBold : FontWeights.Normal, Opacity = s.Prosojnost };
                // The text colour comes from the style's fill key.
                Barva(tb, TextBlock.ForegroundProperty, s.Polnilo);
                // Measuring with unbounded space gives the text's natural width; without it
                // DesiredSize is still zero and centre or right alignment would not shift the
                // text.
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Rounds the third number to an alignment code; any value other than 1 or 2 is
                // treated as left.
                int por = (int)Math.Round(e.T[2]);
                // Shifts left by the full width for right alignment or by half for centre; a
                // 60-unit-wide label right-aligned at x = 335.04 starts at 275.04.
                Canvas.SetLeft(tb, e.T[0] - tb.DesiredSize.Width * (por == 2 ? 1 : por == 1 ? 0.5 : 0));
                // Moves the top up by 1.08 times the font size, so y lies near the text's bottom:
                // a size 8.5 label at y = 164 gets its top at 154.82.
                Canvas.SetTop(tb, e.T[1] - s.Pisava * 1.08);
                // Returns before the shape code, since stroke, dash and join settings do not apply
                // to text.
                return tb;
            }
            // The common Shape type lets opacity, stroke and fill be set once below for circles,
            // polygons and polylines.
            Shape sh;
            if (e.V == 'K')
            {
                // The third number is the radius; the ellipse is sized to the diameter.
                double r = e.T[2];
                sh = new Ellipse { Width = 2 * r, Height = 2 * r };
                // Canvas positions by the top-left corner, so the centre is offset by r: a point
                // at (69.97, 118.37) with r = 2.1 gets Left 67.87 and Top 116.27.
                Canvas.SetLeft(sh, e.T[0] - r);
                // The same offset on the vertical axis keeps the circle centred on (x, y) at any
                // radius.
                Canvas.SetTop(sh, e.T[1] - r);
            }
            else
            {
                // Numbers are read as x, y pairs; an odd trailing number is left out because each
                // step needs both values of a pair.
                var pts = new PointCollection();
                // For example {15.33, 88.67, 184.0, 88.67} gives two points, one horizontal
                // segment.
                for (int i = 0; i + 1 < e.T.Length; i += 2) pts.Add(new Point(e.T[i], e.T[i + 1]));
                // A 'P' outline closes back to its first point and can be filled; every other kind
                // stays open.
                sh = e.V == 'P' ? (Shape)new Polygon { Points = pts } : new Polyline { Points = pts };
            }
            // Opacity applies to the whole shape, so stroke and fill fade together; "tocka_tiha",
            // for instance, draws its fill at 0.35.
            sh.Opacity = s.Prosojnost;
            // Round joins give the bends of polylines and polygons rounded corners instead of
            // pointed mitres at sharp angles.
            sh.StrokeLineJoin = PenLineJoin.Round;
            // Styles without Crta, such as "tocka" or "polnilo", get no outline and show only
            // their fill.
            if (s.Crta != null)
            {
                // Stroke brush from the theme key, or the fixed red when the key is "Rdeca".
                Barva(sh, Shape.StrokeProperty, s.Crta);
                // Thickness is set first because the dash pattern below is scaled by it.
                sh.StrokeThickness = s.Debelina;
                // WPF reads dash lengths in multiples of StrokeThickness, so each canvas length is
                // divided by Debelina: "navpicnica" {2, 2} at thickness 0.8 becomes {2.5, 2.5},
                // which again draws 2-unit dashes and gaps.
                if (s.Crtkano != null) sh.StrokeDashArray = new DoubleCollection(s.Crtkano.Select(d => d / s.Debelina));
            }
            // Fill is skipped for 'L', since a filled Polyline would shade the area between its
            // open ends; circles and polygons take it.
            if (s.Polnilo != null && e.V != 'L') Barva(sh, Shape.FillProperty, s.Polnilo);
            return sh;
        }

        // Rdeča je stalna, ostale barve se berejo iz teme prek ključa vira.
        private static void Barva(FrameworkElement el, DependencyProperty lastnost, string kljuc)
        {
            // Every key except "Rdeca" becomes a resource reference that keeps following its key,
            // so when the theme replaces that resource the sketches already on screen change
            // colour too.
            if (kljuc == "Rdeca") el.SetValue(lastnost, Rdeca);
            else el.SetResourceReference(lastnost, kljuc);
        }

        /// <summary>
        /// Freezes the brush and returns it so it can be used in a static initializer; a frozen
        /// brush is read-only and can be shared by many elements.
        /// </summary>
        private static Brush Zamrzni(Brush b) { b.Freeze(); return b; }

        /// <summary>
        /// Triangle sketch. The plan shows the frame, the profile axis at y = 88.67, the triangle
        /// edges and the points, with the triangle around the queried point (94.17, 88.67) filled,
        /// dashed links to its three corners and labels there. The cross-section puts three curves
        /// above the baseline y = 130; the bold curve, its fill (the same points closed down to y =
        /// 130) and the marked height at x = 342.04 belong together, and the legend bolds the
        /// matching entry. Array order is painting order.
        /// </summary>
        internal static readonly E[] RisbaLinearno =
        {
            new E('T', "naslov", new[]{8.0,8,0}, "TLORIS"), new E('T', "naslov", new[]{228.0,8,0}, "PREREZ PO OSI PROFILA (nadvišano)"),
            new E('P', "okvir", new[]{8.0,140,191.33,140,191.33,30,8,30}, ""),
            new E('L', "os", new[]{15.33,88.67,184.0,88.67}, ""),
            new E('L', "rob", new[]{24.5,46.87,27.07,124.05}, ""),
            new E('L', "rob", new[]{24.5,46.87,27.62,81.52}, ""),
            new E('L', "rob", new[]{24.5,46.87,52.92,55.30}, ""),
            new E('L', "rob", new[]{24.5,46.87,82.25,39.53}, ""),
            new E('L', "rob", new[]{27.07,124.05,27.62,81.52}, ""),
            new E('L', "rob", new[]{27.07,124.05,69.97,118.37}, ""),
            new E('L', "rob", new[]{27.07,124.05,104.43,118.73}, ""),
            new E('L', "rob", new[]{27.07,124.05,182.72,129.37}, ""),
            new E('L', "rob", new[]{27.62,81.52,52.92,55.30}, ""),
            new E('L', "rob", new[]{27.62,81.52,69.97,118.37}, ""),
            new E('L', "rob", new[]{27.62,81.52,70.33,83.17}, ""),
            new E('L', "rob", new[]{52.92,55.30,70.33,83.17}, ""),
            new E('L', "rob", new[]{52.92,55.30,82.25,39.53}, ""),
            new E('L', "rob", new[]{52.92,55.30,95.27,69.42}, ""),
            new E('L', "rob", new[]{69.97,118.37,70.33,83.17}, ""),
            new E('L', "rob", new[]{69.97,118.37,104.43,118.73}, ""),
            new E('L', "rob", new[]{70.33,83.17,95.27,69.42}, ""),
            new E('L', "rob", new[]{70.33,83.17,104.43,118.73}, ""),
            new E('L', "rob", new[]{82.25,39.53,95.27,69.42}, ""),
            new E('L', "rob", new[]{82.25,39.53,121.12,42.28}, ""),
            new E('L', "rob", new[]{82.25,39.53,181.98,41.55}, ""),
            new E('L', "rob", new[]{95.27,69.42,104.43,118.73}, ""),
            new E('L', "rob", new[]{95.27,69.42,121.12,42.28}, ""),
            new E('L', "rob", new[]{95.27,69.42,123.13,97.10}, ""),
            new E('L', "rob", new[]{95.27,69.42,132.12,69.23}, ""),
            new E('L', "rob", new[]{104.43,118.73,123.13,97.10}, ""),
            new E('L', "rob", new[]{104.43,118.73,154.85,120.93}, ""),
            new E('L', "rob", new[]{104.43,118.73,182.72,129.37}, ""),
            new E('L', "rob", new[]{121.12,42.28,132.12,69.23}, ""),
            new E('L', "rob", new[]{121.12,42.28,162.92,63.18}, ""),
            new E('L', "rob", new[]{121.12,42.28,181.98,41.55}, ""),
            new E('L', "rob", new[]{123.13,97.10,132.12,69.23}, ""),
            new E('L', "rob", new[]{123.13,97.10,154.85,120.93}, ""),
            new E('L', "rob", new[]{123.13,97.10,176.67,89.95}, ""),
            new E('L', "rob", new[]{132.12,69.23,162.92,63.18}, ""),
            new E('L', "rob", new[]{132.12,69.23,176.67,89.95}, ""),
            new E('L', "rob", new[]{154.85,120.93,176.67,89.95}, ""),
            new E('L', "rob", new[]{154.85,120.93,182.72,129.37}, ""),
            new E('L', "rob", new[]{162.92,63.18,176.67,89.95}, ""),
            new E('L', "rob", new[]{162.92,63.18,181.98,41.55}, ""),
            new E('L', "rob", new[]{176.67,89.95,181.98,41.55}, ""),
            new E('L', "rob", new[]{176.67,89.95,182.72,129.37}, ""),
            new E('L', "rob", new[]{181.98,41.55,182.72,129.37}, ""),
            new E('P', "polnilo", new[]{95.27,69.42,70.330,83.17,104.43,118.73}, ""),
            new E('L', "poudarek_crt", new[]{94.17,88.67,95.27,69.42}, ""),
            new E('L', "poudarek_crt", new[]{94.17,88.67,70.33,83.17}, ""),
            new E('L', "poudarek_crt", new[]{94.17,88.67,104.43,118.73}, ""),
            new E('K', "tocka", new[]{69.97,118.37,2.1}, ""), new E('K', "tocka", new[]{27.62,81.52,2.1}, ""), new E('K', "tocka", new[]{27.07,124.05,2.1}, ""), new E('K', "tocka", new[]{154.85,120.93,2.1}, ""), new E('K', "tocka", new[]{121.12,42.28,2.1}, ""), new E('K', "tocka", new[]{82.25,39.53,2.1}, ""), new E('K', "tocka", new[]{123.13,97.1,2.1}, ""), new E('K', "tocka", new[]{162.92,63.18,2.1}, ""), new E('K', "tocka", new[]{95.27,69.42,2.1}, ""), new E('K', "tocka", new[]{24.5,46.87,2.1}, ""), new E('K', "tocka", new[]{104.43,118.73,2.1}, ""), new E('K', "tocka", new[]{52.92,55.30,2.1}, ""), new E('K', "tocka", new[]{176.67,89.95,2.1}, ""), new E('K', "tocka", new[]{181.98,41.55,2.1}, ""), new E('K', "tocka", new[]{70.33,83.17,2.1}, ""), new E('K', "tocka", new[]{132.12,69.23,2.1}, ""), new E('K', "tocka", new[]{182.72,129.37,2.1}, ""), new E('T', "oznaka_p", new[]{95.89,61.43,1}, "303,8"), new E('T', "oznaka_p", new[]{59.62,83.69,2}, "302,1"), new E('T', "oznaka_p", new[]{107.99,132.14,0}, "303,2"),
            new E('K', "iskana", new[]{94.17,88.67,3.2}, ""),
            new E('L', "osnovnica", new[]{228.0,130,472,130}, ""),
            new E('L', "krivulja_tiha", new[]{243.91,123,245.24,123,246.57,122.98,247.89,122.31,249.22,122.19,250.54,122.03,251.87,121.8,253.2,121.53,254.52,121.23,255.85,120.86,257.17,120.45,258.5,120,259.83,119.49,261.15,118.95,262.48,118.37,263.8,117.75,265.13,117.11,266.46,116.43,267.78,115.73,269.11,114.99,270.43,111.76,271.76,110.91,273.09,110.1,274.41,109.29,275.74,108.49,277.07,107.72,278.39,106.97,279.72,106.24,281.04,105.54,282.37,104.85,283.7,104.2,285.02,103.58,286.35,102.97,287.67,102.4,289,101.85,290.33,101.33,291.65,100.83,292.98,100.37,294.3,99.96,295.63,99.56,296.96,99.21,298.28,96.5,299.61,96.54,300.93,96.58,302.26,96.61,303.59,96.64,304.91,96.66,306.24,96.66,307.57,96.62,308.89,96.58,310.22,96.48,311.54,96.35,312.87,96.18,314.2,95.95,315.52,95.68,316.85,94.45,318.17,93.94,319.5,93.37,320.83,92.73,322.15,92.06,323.48,91.36,324.8,90.63,326.13,89.86,327.46,89.1,328.78,88.33,330.11,87.58,331.43,86.85,332.76,86.13,334.09,85.46,335.41,77.95,336.74,77.06,338.07,76.21,339.39,75.4,340.72,74.63,342.04,73.9,343.37,73.18,344.7,72.48,346.02,71.79,347.35,71.11,348.67,70.41,350,69.7,351.33,68.99,352.65,68.24,353.98,67.46,355.3,66.64,356.63,58.35,357.96,57.68,359.28,57.01,360.61,56.29,361.93,55.58,363.26,54.83,364.59,54.09,365.91,53.34,367.24,52.61,368.57,51.89,369.89,51.21,371.22,50.55,372.54,49.93,373.87,49.36,375.2,48.85,376.52,48.38,377.85,47.99,379.17,47.65,380.5,47.36,381.83,47.14,383.15,46.96,384.48,46.85,385.8,46.77,387.13,46.73,388.46,46.71,389.78,46.73,391.11,46.74,392.43,46.77,393.76,46.82,395.09,46.84,396.41,46.14,397.74,46.31,399.07,46.5,400.39,46.73,401.72,46.96,403.04,47.22,404.37,47.51,405.7,47.81,407.02,48.13,408.35,48.46,409.67,48.81,411,49.2,412.33,47.09,413.65,47.38,414.98,47.68,416.3,47.99,417.63,48.3,418.96,48.62,420.28,48.94,421.61,49.26,422.93,49.56,424.26,49.87,425.59,50.15,426.91,50.44,428.24,50.7,429.57,55.11,430.89,55.16,432.22,55.16,433.54,55.15,434.87,55.08,436.2,54.99,437.52,54.86,438.85,54.7,440.17,54.51,441.5,54.28,442.83,54.05,444.15,53.77,445.48,53.49,446.8,53.2,448.13,52.9,449.46,52.61,450.78,52.32,452.11,52.34,453.43,52.02,454.76,51.75,456.09,51.51,457.41,51.33,458.74,51.21,460.07,51.13,461.39,51.11,462.72,51.13,464.04,51.19,465.37,51.3,466.7,51.43,468.02,51.59,469.35,51.78}, ""),
            new E('L', "krivulja_tiha", new[]{243.91,123.33,245.24,123.38,246.57,123.16,247.89,122.62,249.22,122.07,250.54,121.53,251.87,120.97,253.2,120.43,254.52,119.87,255.85,119.32,257.17,118.74,258.5,118.18,259.83,117.63,261.15,117.07,262.48,116.51,263.8,115.95,265.13,115.39,266.46,114.83,267.78,114.28,269.11,113.72,270.43,113.16,271.76,112.6,273.09,112.04,274.41,111.5,275.74,110.94,277.07,110.39,278.39,109.84,279.72,109.29,281.04,108.73,282.37,108.18,283.7,107.63,285.02,107.08,286.35,106.53,287.67,105.98,289,105.43,290.33,104.88,291.65,104.33,292.98,103.78,294.3,103.23,295.63,102.68,296.96,102.12,298.28,101.57,299.61,101.01,300.93,100.47,302.26,99.91,303.59,99.33,304.91,98.78,306.24,98.15,307.57,97.5,308.89,96.81,310.22,96.1,311.54,95.33,312.87,94.55,314.2,93.74,315.52,92.92,316.85,92.11,318.17,91.28,319.5,90.45,320.83,89.62,322.15,88.78,323.48,87.93,324.8,87.09,326.13,86.23,327.46,85.36,328.78,84.5,330.11,83.64,331.43,82.78,332.76,81.9,334.09,81.01,335.41,80.13,336.74,79.24,338.07,78.35,339.39,77.44,340.72,76.53,342.04,75.61,343.37,74.68,344.7,73.76,346.02,72.81,347.35,71.89,348.67,70.95,350,70.01,351.33,69.07,352.65,68.13,353.98,67.19,355.3,66.23,356.63,65.29,357.96,64.33,359.28,63.36,360.61,62.39,361.93,61.41,363.26,60.42,364.59,59.44,365.91,58.43,367.24,57.44,368.57,56.44,369.89,55.43,371.22,54.44,372.54,53.44,373.87,52.43,375.2,51.45,376.52,50.44,377.85,49.47,379.17,48.53,380.5,47.6,381.83,46.76,383.15,45.98,384.48,45.37,385.8,44.92,387.13,44.65,388.46,44.48,389.78,44.43,391.11,44.48,392.43,44.6,393.76,44.81,395.09,45.07,396.41,45.39,397.74,45.75,399.07,46.1,400.39,46.47,401.72,46.82,403.04,47.19,404.37,47.54,405.7,47.89,407.02,48.22,408.35,48.58,409.67,48.91,411,49.23,412.33,49.55,413.65,49.87,414.98,50.17,416.3,50.47,417.63,50.76,418.96,51.05,420.28,51.32,421.61,51.57,422.93,51.81,424.26,52.05,425.59,52.28,426.91,52.5,428.24,52.69,429.57,52.88,430.89,53.06,432.22,53.2,433.54,53.34,434.87,53.47,436.2,53.58,437.52,53.66,438.85,53.74,440.17,53.79,441.5,53.82,442.83,53.82,444.15,53.81,445.48,53.77,446.8,53.71,448.13,53.63,449.46,53.52,450.78,53.38,452.11,53.22,453.43,53.01,454.76,52.79,456.09,52.53,457.41,52.24,458.74,51.94,460.07,51.62,461.39,51.3,462.72,51.7,464.04,52.08,465.37,52.39,466.7,52.63,468.02,52.83,469.35,53.01}, ""),
            new E('P', "pod_krivuljo", new[]{243.91,130,243.91,122.14,245.24,123.22,246.57,123.21,247.89,122.71,249.22,122.23,250.54,121.74,251.87,121.26,253.2,120.77,254.52,120.29,255.85,119.79,257.17,119.32,258.5,118.77,259.83,118.2,261.15,117.63,262.48,117.05,263.8,116.49,265.13,115.92,266.46,115.34,267.78,114.77,269.11,114.2,270.43,113.64,271.76,113.06,273.09,112.49,274.41,111.92,275.74,111.34,277.07,110.77,278.39,110.21,279.72,109.64,281.04,109.06,282.37,108.49,283.7,107.91,285.02,107.34,286.35,106.78,287.67,106.21,289,105.63,290.33,105.06,291.65,104.49,292.98,103.93,294.3,103.35,295.63,102.78,296.96,102.2,298.28,101.63,299.61,101.06,300.93,100.5,302.26,99.92,303.59,99.35,304.91,98.78,306.24,98.2,307.57,97.64,308.89,97.05,310.22,96.48,311.54,95.91,312.87,95.33,314.2,94.74,315.52,94.1,316.85,93.27,318.17,92.45,319.5,91.6,320.83,90.77,322.15,89.94,323.48,89.1,324.8,88.27,326.13,87.44,327.46,86.61,328.78,85.76,330.11,84.93,331.43,84.1,332.76,83.26,334.09,82.43,335.41,81.6,336.74,80.76,338.07,79.93,339.39,79.1,340.72,78.27,342.04,77.42,343.37,76.59,344.7,75.76,346.02,74.92,347.35,74.09,348.67,73.26,350,72.08,351.33,70.87,352.65,69.66,353.98,68.45,355.3,67.23,356.63,66.02,357.96,64.81,359.28,63.6,360.61,62.39,361.93,61.17,363.26,59.95,364.59,58.73,365.91,57.52,367.24,56.31,368.57,55.1,369.89,53.89,371.22,52.67,372.54,51.78,373.87,51.06,375.2,50.33,376.52,49.6,377.85,48.88,379.17,48.14,380.5,47.43,381.83,46.69,383.15,45.98,384.48,45.24,385.8,44.52,387.13,43.79,388.46,43.44,389.78,43.57,391.11,43.71,392.43,43.84,393.76,43.98,395.09,44.11,396.41,44.24,397.74,44.38,399.07,44.51,400.39,44.65,401.72,44.78,403.04,44.91,404.37,45.05,405.7,45.18,407.02,45.31,408.35,45.45,409.67,45.58,411,45.72,412.33,45.85,413.65,45.98,414.98,46.12,416.3,46.25,417.63,46.39,418.96,46.52,420.28,46.65,421.61,46.79,422.93,46.92,424.26,47.06,425.59,47.19,426.91,47.32,428.24,47.46,429.57,47.59,430.89,47.73,432.22,47.86,433.54,47.99,434.87,48.13,436.2,48.26,437.52,48.4,438.85,48.53,440.17,48.66,441.5,48.8,442.83,48.93,444.15,49.07,445.48,49.2,446.8,49.32,448.13,49.47,449.46,49.6,450.78,49.74,452.11,49.87,453.43,49.99,454.76,50.14,456.09,50.27,457.41,50.41,458.74,50.95,460.07,51.51,461.39,51.29,462.72,51.73,464.04,52.37,465.37,52.99,466.7,53.63,468.02,54.25,469.35,54.89,469.35,130}, ""),
            new E('L', "krivulja", new[]{243.91,122.14,245.24,123.22,246.57,123.21,247.89,122.71,249.22,122.23,250.54,121.74,251.87,121.26,253.2,120.77,254.52,120.29,255.85,119.79,257.17,119.32,258.5,118.77,259.83,118.2,261.15,117.63,262.48,117.05,263.8,116.49,265.13,115.92,266.46,115.34,267.78,114.77,269.11,114.2,270.43,113.64,271.76,113.06,273.09,112.49,274.41,111.92,275.74,111.34,277.07,110.77,278.39,110.21,279.72,109.64,281.04,109.06,282.37,108.49,283.7,107.91,285.02,107.34,286.35,106.78,287.67,106.21,289,105.63,290.33,105.06,291.65,104.49,292.98,103.93,294.3,103.35,295.63,102.78,296.96,102.2,298.28,101.63,299.61,101.06,300.93,100.5,302.26,99.92,303.59,99.35,304.91,98.78,306.24,98.2,307.57,97.64,308.89,97.05,310.22,96.48,311.54,95.91,312.87,95.33,314.2,94.74,315.52,94.1,316.85,93.27,318.17,92.45,319.5,91.6,320.83,90.77,322.15,89.94,323.48,89.1,324.8,88.27,326.13,87.44,327.46,86.61,328.78,85.76,330.11,84.93,331.43,84.1,332.76,83.26,334.09,82.43,335.41,81.6,336.74,80.76,338.07,79.93,339.39,79.1,340.72,78.27,342.04,77.42,343.37,76.59,344.7,75.76,346.02,74.92,347.35,74.09,348.67,73.26,350,72.08,351.33,70.87,352.65,69.66,353.98,68.45,355.3,67.23,356.63,66.02,357.96,64.81,359.28,63.6,360.61,62.39,361.93,61.17,363.26,59.95,364.59,58.73,365.91,57.52,367.24,56.31,368.57,55.1,369.89,53.89,371.22,52.67,372.54,51.78,373.87,51.06,375.2,50.33,376.52,49.6,377.85,48.88,379.17,48.14,380.5,47.43,381.83,46.69,383.15,45.98,384.48,45.24,385.8,44.52,387.13,43.79,388.46,43.44,389.78,43.57,391.11,43.71,392.43,43.84,393.76,43.98,395.09,44.11,396.41,44.24,397.74,44.38,399.07,44.51,400.39,44.65,401.72,44.78,403.04,44.91,404.37,45.05,405.7,45.18,407.02,45.31,408.35,45.45,409.67,45.58,411,45.72,412.33,45.85,413.65,45.98,414.98,46.12,416.3,46.25,417.63,46.39,418.96,46.52,420.28,46.65,421.61,46.79,422.93,46.92,424.26,47.06,425.59,47.19,426.91,47.32,428.24,47.46,429.57,47.59,430.89,47.73,432.22,47.86,433.54,47.99,434.87,48.13,436.2,48.26,437.52,48.4,438.85,48.53,440.17,48.66,441.5,48.8,442.83,48.93,444.15,49.07,445.48,49.2,446.8,49.32,448.13,49.47,449.46,49.6,450.78,49.74,452.11,49.87,453.43,49.99,454.76,50.14,456.09,50.27,457.41,50.41,458.74,50.95,460.07,51.51,461.39,51.29,462.72,51.73,464.04,52.37,465.37,52.99,466.7,53.63,468.02,54.25,469.35,54.89}, ""),
            new E('L', "navpicnica", new[]{342.04,130,342.04,77.42}, ""), new E('K', "iskana", new[]{342.04,77.42,3.2}, ""), new E('T', "oznaka_p", new[]{335.04,71.42,2}, "303,33 m"),
            new E('L', "krivulja", new[]{228.0,161,242,161}, ""), new E('T', "legenda_p", new[]{246.0,164,0}, "TIN"), new E('L', "krivulja_tiha", new[]{265.0,161,279,161}, ""), new E('T', "legenda", new[]{283.0,164,0}, "IDW k = 4"), new E('L', "krivulja_tiha", new[]{332.0,161,346,161}, ""), new E('T', "legenda", new[]{350.0,164,0}, "naravni sosedi"), new E('K', "tocka", new[]{11.0,161,2.1}, ""), new E('T', "legenda", new[]{17.0,164,0}, "posnete točke"), new E('K', "iskana", new[]{86.0,161,3.2}, ""), new E('T', "legenda", new[]{93.0,164,0}, "iskano mesto in kota"),
        };
        /// <summary>
        /// Same plan frame and points as RisbaLinearno, but the triangles give way to a dashed
        /// circle around the queried point and four lines to neighbours with thickness falling from
        /// 3.2 to 1.5, labelled 42, 26, 17 and 15 percent, which add up to 100. The cross-section
        /// bolds a different curve, marks it at x = 342.04 and adds a dashed stepped curve with its
        /// own legend entry at x = 424, so this legend has six items instead of five.
        /// </summary>
        internal static readonly E[] RisbaNajblizja =
        {
            new E('T', "naslov", new[]{8.0,8,0}, "TLORIS"), new E('T', "naslov", new[]{228.0,8,0}, "PREREZ PO OSI PROFILA (nadvišano)"),
            new E('P', "okvir", new[]{8.0,140,191.33,140,191.33,30,8,30}, ""),
            new E('L', "os", new[]{15.33,88.67,184.0,88.67}, ""),
            new E('K', "poudarek_crt", new[]{94.17,88.67,31.8867}, ""),
            new E('L', "utez4", new[]{94.17,88.67,95.27,69.42}, ""),
            new E('L', "utez3", new[]{94.17,88.67,70.33,83.17}, ""),
            new E('L', "utez2", new[]{94.17,88.67,123.13,97.10}, ""),
            new E('L', "utez2", new[]{94.17,88.67,104.43,118.73}, ""),
            new E('K', "tocka", new[]{69.97,118.37,2.1}, ""), new E('K', "tocka", new[]{27.62,81.52,2.1}, ""), new E('K', "tocka", new[]{27.07,124.05,2.1}, ""), new E('K', "tocka", new[]{154.85,120.93,2.1}, ""), new E('K', "tocka", new[]{121.12,42.28,2.1}, ""), new E('K', "tocka", new[]{82.25,39.53,2.1}, ""), new E('K', "tocka", new[]{123.13,97.1,2.1}, ""), new E('K', "tocka", new[]{162.92,63.18,2.1}, ""), new E('K', "tocka", new[]{95.27,69.42,2.1}, ""), new E('K', "tocka", new[]{24.5,46.87,2.1}, ""), new E('K', "tocka", new[]{104.43,118.73,2.1}, ""), new E('K', "tocka", new[]{52.92,55.30,2.1}, ""), new E('K', "tocka", new[]{176.67,89.95,2.1}, ""), new E('K', "tocka", new[]{181.98,41.55,2.1}, ""), new E('K', "tocka", new[]{70.33,83.17,2.1}, ""), new E('K', "tocka", new[]{132.12,69.23,2.1}, ""), new E('K', "tocka", new[]{182.72,129.37,2.1}, ""), new E('T', "oznaka_p", new[]{95.89,61.43,1}, "42 %"), new E('T', "oznaka_p", new[]{59.62,83.69,2}, "26 %"), new E('T', "oznaka_p", new[]{133.69,103.17,0}, "17 %"), new E('T', "oznaka_p", new[]{107.99,132.14,0}, "15 %"),
            new E('K', "iskana", new[]{94.17,88.67,3.2}, ""),
            new E('L', "osnovnica", new[]{228.0,130,472,130}, ""),
            new E('L', "krivulja_tiha", new[]{243.91,122.14,245.24,123.22,246.57,123.21,247.89,122.71,249.22,122.23,250.54,121.74,251.87,121.26,253.2,120.77,254.52,120.29,255.85,119.79,257.17,119.32,258.5,118.77,259.83,118.2,261.15,117.63,262.48,117.05,263.8,116.49,265.13,115.92,266.46,115.34,267.78,114.77,269.11,114.2,270.43,113.64,271.76,113.06,273.09,112.49,274.41,111.92,275.74,111.34,277.07,110.77,278.39,110.21,279.72,109.64,281.04,109.06,282.37,108.49,283.7,107.91,285.02,107.34,286.35,106.78,287.67,106.21,289,105.63,290.33,105.06,291.65,104.49,292.98,103.93,294.3,103.35,295.63,102.78,296.96,102.2,298.28,101.63,299.61,101.06,300.93,100.5,302.26,99.92,303.59,99.35,304.91,98.78,306.24,98.2,307.57,97.64,308.89,97.05,310.22,96.48,311.54,95.91,312.87,95.33,314.2,94.74,315.52,94.1,316.85,93.27,318.17,92.45,319.5,91.6,320.83,90.77,322.15,89.94,323.48,89.1,324.8,88.27,326.13,87.44,327.46,86.61,328.78,85.76,330.11,84.93,331.43,84.1,332.76,83.26,334.09,82.43,335.41,81.6,336.74,80.76,338.07,79.93,339.39,79.1,340.72,78.27,342.04,77.42,343.37,76.59,344.7,75.76,346.02,74.92,347.35,74.09,348.67,73.26,350,72.08,351.33,70.87,352.65,69.66,353.98,68.45,355.3,67.23,356.63,66.02,357.96,64.81,359.28,63.6,360.61,62.39,361.93,61.17,363.26,59.95,364.59,58.73,365.91,57.52,367.24,56.31,368.57,55.1,369.89,53.89,371.22,52.67,372.54,51.78,373.87,51.06,375.2,50.33,376.52,49.6,377.85,48.88,379.17,48.14,380.5,47.43,381.83,46.69,383.15,45.98,384.48,45.24,385.8,44.52,387.13,43.79,388.46,43.44,389.78,43.57,391.11,43.71,392.43,43.84,393.76,43.98,395.09,44.11,396.41,44.24,397.74,44.38,399.07,44.51,400.39,44.65,401.72,44.78,403.04,44.91,404.37,45.05,405.7,45.18,407.02,45.31,408.35,45.45,409.67,45.58,411,45.72,412.33,45.85,413.65,45.98,414.98,46.12,416.3,46.25,417.63,46.39,418.96,46.52,420.28,46.65,421.61,46.79,422.93,46.92,424.26,47.06,425.59,47.19,426.91,47.32,428.24,47.46,429.57,47.59,430.89,47.73,432.22,47.86,433.54,47.99,434.87,48.13,436.2,48.26,437.52,48.4,438.85,48.53,440.17,48.66,441.5,48.8,442.83,48.93,444.15,49.07,445.48,49.2,446.8,49.32,448.13,49.47,449.46,49.6,450.78,49.74,452.11,49.87,453.43,49.99,454.76,50.14,456.09,50.27,457.41,50.41,458.74,50.95,460.07,51.51,461.39,51.29,462.72,51.73,464.04,52.37,465.37,52.99,466.7,53.63,468.02,54.25,469.35,54.89}, ""),
            new E('L', "krivulja_tiha", new[]{243.91,123.33,245.24,123.38,246.57,123.16,247.89,122.62,249.22,122.07,250.54,121.53,251.87,120.97,253.2,120.43,254.52,119.87,255.85,119.32,257.17,118.74,258.5,118.18,259.83,117.63,261.15,117.07,262.48,116.51,263.8,115.95,265.13,115.39,266.46,114.83,267.78,114.28,269.11,113.72,270.43,113.16,271.76,112.6,273.09,112.04,274.41,111.5,275.74,110.94,277.07,110.39,278.39,109.84,279.72,109.29,281.04,108.73,282.37,108.18,283.7,107.63,285.02,107.08,286.35,106.53,287.67,105.98,289,105.43,290.33,104.88,291.65,104.33,292.98,103.78,294.3,103.23,295.63,102.68,296.96,102.12,298.28,101.57,299.61,101.01,300.93,100.47,302.26,99.91,303.59,99.33,304.91,98.78,306.24,98.15,307.57,97.5,308.89,96.81,310.22,96.1,311.54,95.33,312.87,94.55,314.2,93.74,315.52,92.92,316.85,92.11,318.17,91.28,319.5,90.45,320.83,89.62,322.15,88.78,323.48,87.93,324.8,87.09,326.13,86.23,327.46,85.36,328.78,84.5,330.11,83.64,331.43,82.78,332.76,81.9,334.09,81.01,335.41,80.13,336.74,79.24,338.07,78.35,339.39,77.44,340.72,76.53,342.04,75.61,343.37,74.68,344.7,73.76,346.02,72.81,347.35,71.89,348.67,70.95,350,70.01,351.33,69.07,352.65,68.13,353.98,67.19,355.3,66.23,356.63,65.29,357.96,64.33,359.28,63.36,360.61,62.39,361.93,61.41,363.26,60.42,364.59,59.44,365.91,58.43,367.24,57.44,368.57,56.44,369.89,55.43,371.22,54.44,372.54,53.44,373.87,52.43,375.2,51.45,376.52,50.44,377.85,49.47,379.17,48.53,380.5,47.6,381.83,46.76,383.15,45.98,384.48,45.37,385.8,44.92,387.13,44.65,388.46,44.48,389.78,44.43,391.11,44.48,392.43,44.6,393.76,44.81,395.09,45.07,396.41,45.39,397.74,45.75,399.07,46.1,400.39,46.47,401.72,46.82,403.04,47.19,404.37,47.54,405.7,47.89,407.02,48.22,408.35,48.58,409.67,48.91,411,49.23,412.33,49.55,413.65,49.87,414.98,50.17,416.3,50.47,417.63,50.76,418.96,51.05,420.28,51.32,421.61,51.57,422.93,51.81,424.26,52.05,425.59,52.28,426.91,52.5,428.24,52.69,429.57,52.88,430.89,53.06,432.22,53.2,433.54,53.34,434.87,53.47,436.2,53.58,437.52,53.66,438.85,53.74,440.17,53.79,441.5,53.82,442.83,53.82,444.15,53.81,445.48,53.77,446.8,53.71,448.13,53.63,449.46,53.52,450.78,53.38,452.11,53.22,453.43,53.01,454.76,52.79,456.09,52.53,457.41,52.24,458.74,51.94,460.07,51.62,461.39,51.3,462.72,51.7,464.04,52.08,465.37,52.39,466.7,52.63,468.02,52.83,469.35,53.01}, ""),
            new E('L', "krivulja_crt", new[]{243.91,123.62,245.24,123.62,246.57,123.62,247.89,123.62,249.22,123.62,250.54,123.62,251.87,123.62,253.2,123.62,254.52,123.62,255.85,123.62,257.17,123.62,258.5,123.62,259.83,123.62,261.15,123.62,262.48,123.62,263.8,123.62,265.13,123.62,266.46,123.62,267.78,123.62,269.11,123.62,270.43,123.62,271.76,123.62,273.09,123.62,274.41,123.62,275.74,123.62,277.07,97.15,278.39,97.15,279.72,97.15,281.04,97.15,282.37,97.15,283.7,97.15,285.02,97.15,286.35,97.15,287.67,97.15,289,97.15,290.33,97.15,291.65,97.15,292.98,97.15,294.3,97.15,295.63,97.15,296.96,97.15,298.28,97.15,299.61,97.15,300.93,97.15,302.26,97.15,303.59,97.15,304.91,97.15,306.24,97.15,307.57,97.15,308.89,97.15,310.22,97.15,311.54,97.15,312.87,97.15,314.2,97.15,315.52,97.15,316.85,97.15,318.17,97.15,319.5,97.15,320.83,97.15,322.15,97.15,323.48,97.15,324.8,97.15,326.13,97.15,327.46,97.15,328.78,97.15,330.11,97.15,331.43,97.15,332.76,97.15,334.09,97.15,335.41,97.15,336.74,69.56,338.07,69.56,339.39,69.56,340.72,69.56,342.04,69.56,343.37,69.56,344.7,69.56,346.02,69.56,347.35,69.56,348.67,69.56,350,69.56,351.33,69.56,352.65,69.56,353.98,69.56,355.3,69.56,356.63,44.68,357.96,44.68,359.28,44.68,360.61,44.68,361.93,44.68,363.26,44.68,364.59,44.68,365.91,44.68,367.24,44.68,368.57,44.68,369.89,44.68,371.22,44.68,372.54,44.68,373.87,44.68,375.2,44.68,376.52,44.68,377.85,44.68,379.17,44.68,380.5,44.68,381.83,44.68,383.15,44.68,384.48,44.68,385.8,44.68,387.13,44.68,388.46,44.68,389.78,44.68,391.11,44.68,392.43,44.68,393.76,44.68,395.09,44.68,396.41,44.68,397.74,44.68,399.07,44.68,400.39,44.68,401.72,44.68,403.04,44.68,404.37,44.68,405.7,44.68,407.02,44.68,408.35,44.68,409.67,44.68,411,44.68,412.33,44.68,413.65,44.68,414.98,44.68,416.3,40.38,417.63,40.38,418.96,40.38,420.28,40.38,421.61,40.38,422.93,40.38,424.26,51.06,425.59,51.06,426.91,51.06,428.24,51.06,429.57,51.06,430.89,51.06,432.22,51.06,433.54,51.06,434.87,51.06,436.2,51.06,437.52,51.06,438.85,51.06,440.17,51.06,441.5,51.06,442.83,51.06,444.15,51.06,445.48,51.06,446.8,51.06,448.13,51.06,449.46,51.06,450.78,51.06,452.11,51.06,453.43,51.06,454.76,51.06,456.09,51.06,457.41,51.06,458.74,51.06,460.07,51.06,461.39,51.06,462.72,51.06,464.04,51.06,465.37,51.06,466.7,51.06,468.02,51.06,469.35,51.06}, ""),
            new E('P', "pod_krivuljo", new[]{243.91,130,243.91,123,245.24,123,246.57,122.98,247.89,122.31,249.22,122.19,250.54,122.03,251.87,121.8,253.2,121.53,254.52,121.23,255.85,120.86,257.17,120.45,258.5,120,259.83,119.49,261.15,118.95,262.48,118.37,263.8,117.75,265.13,117.11,266.46,116.43,267.78,115.73,269.11,114.99,270.43,111.76,271.76,110.91,273.09,110.1,274.41,109.29,275.74,108.49,277.07,107.72,278.39,106.97,279.72,106.24,281.04,105.54,282.37,104.85,283.7,104.2,285.02,103.58,286.35,102.97,287.67,102.4,289,101.85,290.33,101.33,291.65,100.83,292.98,100.37,294.3,99.96,295.63,99.56,296.96,99.21,298.28,96.5,299.61,96.54,300.93,96.58,302.26,96.61,303.59,96.64,304.91,96.66,306.24,96.66,307.57,96.62,308.89,96.58,310.22,96.48,311.54,96.35,312.87,96.18,314.2,95.95,315.52,95.68,316.85,94.45,318.17,93.94,319.5,93.37,320.83,92.73,322.15,92.06,323.48,91.36,324.8,90.63,326.13,89.86,327.46,89.1,328.78,88.33,330.11,87.58,331.43,86.85,332.76,86.13,334.09,85.46,335.41,77.95,336.74,77.06,338.07,76.21,339.39,75.4,340.72,74.63,342.04,73.9,343.37,73.18,344.7,72.48,346.02,71.79,347.35,71.11,348.67,70.41,350,69.7,351.33,68.99,352.65,68.24,353.98,67.46,355.3,66.64,356.63,58.35,357.96,57.68,359.28,57.01,360.61,56.29,361.93,55.58,363.26,54.83,364.59,54.09,365.91,53.34,367.24,52.61,368.57,51.89,369.89,51.21,371.22,50.55,372.54,49.93,373.87,49.36,375.2,48.85,376.52,48.38,377.85,47.99,379.17,47.65,380.5,47.36,381.83,47.14,383.15,46.96,384.48,46.85,385.8,46.77,387.13,46.73,388.46,46.71,389.78,46.73,391.11,46.74,392.43,46.77,393.76,46.82,395.09,46.84,396.41,46.14,397.74,46.31,399.07,46.5,400.39,46.73,401.72,46.96,403.04,47.22,404.37,47.51,405.7,47.81,407.02,48.13,408.35,48.46,409.67,48.81,411,49.2,412.33,47.09,413.65,47.38,414.98,47.68,416.3,47.99,417.63,48.3,418.96,48.62,420.28,48.94,421.61,49.26,422.93,49.56,424.26,49.87,425.59,50.15,426.91,50.44,428.24,50.7,429.57,55.11,430.89,55.16,432.22,55.16,433.54,55.15,434.87,55.08,436.2,54.99,437.52,54.86,438.85,54.7,440.17,54.51,441.5,54.28,442.83,54.05,444.15,53.77,445.48,53.49,446.8,53.2,448.13,52.9,449.46,52.61,450.78,52.32,452.11,52.34,453.43,52.02,454.76,51.75,456.09,51.51,457.41,51.33,458.74,51.21,460.07,51.13,461.39,51.11,462.72,51.13,464.04,51.19,465.37,51.3,466.7,51.43,468.02,51.59,469.35,51.78,469.35,130}, ""),
            new E('L', "krivulja", new[]{243.91,123,245.24,123,246.57,122.98,247.89,122.31,249.22,122.19,250.54,122.03,251.87,121.8,253.2,121.53,254.52,121.23,255.85,120.86,257.17,120.45,258.5,120,259.83,119.49,261.15,118.95,262.48,118.37,263.8,117.75,265.13,117.11,266.46,116.43,267.78,115.73,269.11,114.99,270.43,111.76,271.76,110.91,273.09,110.1,274.41,109.29,275.74,108.49,277.07,107.72,278.39,106.97,279.72,106.24,281.04,105.54,282.37,104.85,283.7,104.2,285.02,103.58,286.35,102.97,287.67,102.4,289,101.85,290.33,101.33,291.65,100.83,292.98,100.37,294.3,99.96,295.63,99.56,296.96,99.21,298.28,96.5,299.61,96.54,300.93,96.58,302.26,96.61,303.59,96.64,304.91,96.66,306.24,96.66,307.57,96.62,308.89,96.58,310.22,96.48,311.54,96.35,312.87,96.18,314.2,95.95,315.52,95.68,316.85,94.45,318.17,93.94,319.5,93.37,320.83,92.73,322.15,92.06,323.48,91.36,324.8,90.63,326.13,89.86,327.46,89.1,328.78,88.33,330.11,87.58,331.43,86.85,332.76,86.13,334.09,85.46,335.41,77.95,336.74,77.06,338.07,76.21,339.39,75.4,340.72,74.63,342.04,73.9,343.37,73.18,344.7,72.48,346.02,71.79,347.35,71.11,348.67,70.41,350,69.7,351.33,68.99,352.65,68.24,353.98,67.46,355.3,66.64,356.63,58.35,357.96,57.68,359.28,57.01,360.61,56.29,361.93,55.58,363.26,54.83,364.59,54.09,365.91,53.34,367.24,52.61,368.57,51.89,369.89,51.21,371.22,50.55,372.54,49.93,373.87,49.36,375.2,48.85,376.52,48.38,377.85,47.99,379.17,47.65,380.5,47.36,381.83,47.14,383.15,46.96,384.48,46.85,385.8,46.77,387.13,46.73,388.46,46.71,389.78,46.73,391.11,46.74,392.43,46.77,393.76,46.82,395.09,46.84,396.41,46.14,397.74,46.31,399.07,46.5,400.39,46.73,401.72,46.96,403.04,47.22,404.37,47.51,405.7,47.81,407.02,48.13,408.35,48.46,409.67,48.81,411,49.2,412.33,47.09,413.65,47.38,414.98,47.68,416.3,47.99,417.63,48.3,418.96,48.62,420.28,48.94,421.61,49.26,422.93,49.56,424.26,49.87,425.59,50.15,426.91,50.44,428.24,50.7,429.57,55.11,430.89,55.16,432.22,55.16,433.54,55.15,434.87,55.08,436.2,54.99,437.52,54.86,438.85,54.7,440.17,54.51,441.5,54.28,442.83,54.05,444.15,53.77,445.48,53.49,446.8,53.2,448.13,52.9,449.46,52.61,450.78,52.32,452.11,52.34,453.43,52.02,454.76,51.75,456.09,51.51,457.41,51.33,458.74,51.21,460.07,51.13,461.39,51.11,462.72,51.13,464.04,51.19,465.37,51.3,466.7,51.43,468.02,51.59,469.35,51.78}, ""),
            new E('L', "navpicnica", new[]{342.04,130,342.04,73.9}, ""), new E('K', "iskana", new[]{342.04,73.9,3.2}, ""), new E('T', "oznaka_p", new[]{335.04,67.9,2}, "303,55 m"),
            new E('L', "krivulja_tiha", new[]{228.0,161,242,161}, ""), new E('T', "legenda", new[]{246.0,164,0}, "TIN"), new E('L', "krivulja", new[]{265.0,161,279,161}, ""), new E('T', "legenda_p", new[]{283.0,164,0}, "IDW k = 4"), new E('L', "krivulja_tiha", new[]{332.0,161,346,161}, ""), new E('T', "legenda", new[]{350.0,164,0}, "naravni sosedi"), new E('L', "krivulja_crt", new[]{424.0,161,438,161}, ""), new E('T', "legenda", new[]{442.0,164,0}, "k = 1"), new E('K', "tocka", new[]{11.0,161,2.1}, ""), new E('T', "legenda", new[]{17.0,164,0}, "posnete točke"), new E('K', "iskana", new[]{86.0,161,3.2}, ""), new E('T', "legenda", new[]{93.0,164,0}, "iskano mesto in kota"),
        };
        /// <summary>
        /// Cell sketch. The plan outlines the cells of the points, then fills the pieces of the
        /// queried point's new cell with delez0 to delez3, whose opacity rises from 0.12 to 0.42,
        /// and outlines that cell after the pieces so its border paints on top. The five percent
        /// labels 4, 20, 24, 37 and 15 add up to 100. In the cross-section the third curve is bold,
        /// filled and marked at x = 342.04, and the legend bolds its entry.
        /// </summary>
        internal static readonly E[] RisbaNaravni =
        {
            new E('T', "naslov", new[]{8.0,8,0}, "TLORIS"), new E('T', "naslov", new[]{228.0,8,0}, "PREREZ PO OSI PROFILA (nadvišano)"),
            new E('P', "okvir", new[]{8.0,140,191.33,140,191.33,30,8,30}, ""),
            new E('L', "os", new[]{15.33,88.67,184.0,88.67}, ""),
            new E('P', "celica", new[]{35.06,63.38,8,65.82,8,30,44.96,30}, ""), new E('P', "celica", new[]{35.06,63.38,44.96,30,58.21,30,74.68,60.62,74.48,61.2,49.18,77.01}, ""), new E('P', "celica", new[]{35.06,63.38,49.18,77.01,48.28,100.55,46.11,103.02,8,102.53,8,65.82}, ""), new E('P', "celica", new[]{173.16,110.67,191.33,107.88,191.33,140,164.29,140}, ""), new E('P', "celica", new[]{46.11,103.02,51.01,140,8,140,8,102.53}, ""), new E('P', "celica", new[]{46.11,103.02,48.28,100.55,87.38,100.95,86.98,140,51.01,140}, ""), new E('P', "celica", new[]{101.10,49.10,74.68,60.62,58.21,30,102.45,30}, ""), new E('P', "celica", new[]{87.38,100.95,93.29,95.30,98.14,94.39,129.57,121.56,128.76,140,86.98,140}, ""), new E('P', "celica", new[]{49.18,77.01,74.48,61.2,93.29,95.3,87.38,100.95,48.28,100.55}, ""), new E('P', "celica", new[]{74.48,61.2,74.68,60.62,101.1,49.1,113.66,61.06,113.75,78.69,98.14,94.39,93.29,95.3}, ""), new E('P', "celica", new[]{151.46,33.87,144.07,48.65,113.66,61.06,101.1,49.1,102.45,30,151.4,30}, ""), new E('P', "celica", new[]{113.75,78.69,149.46,90.21,150.01,94.35,129.57,121.56,98.14,94.39}, ""), new E('P', "celica", new[]{188.82,66.80,151.46,33.87,151.4,30,191.33,30,191.33,67.07}, ""), new E('P', "celica", new[]{151.4,86.01,149.46,90.21,113.75,78.69,113.66,61.06,144.07,48.65}, ""), new E('P', "celica", new[]{144.07,48.65,151.46,33.87,188.82,66.8,151.4,86.01}, ""), new E('P', "celica", new[]{129.57,121.56,150.01,94.35,173.16,110.67,164.29,140,128.76,140}, ""), new E('P', "celica", new[]{173.16,110.67,150.01,94.35,149.46,90.21,151.4,86.01,188.82,66.8,191.33,67.07,191.33,107.88}, ""),
            new E('P', "delez0", new[]{78.80,100.86,87.38,100.95,87.31,107.79}, ""),
            new E('P', "delez1", new[]{87.31,107.79,87.38,100.95,93.29,95.3,98.14,94.39,106.19,101.35}, ""),
            new E('P', "delez2", new[]{83.97,78.44,93.29,95.3,87.38,100.95,78.8,100.86}, ""),
            new E('P', "delez3", new[]{83.97,78.44,112.39,80.05,98.14,94.39,93.29,95.3,83.97,78.44}, ""),
            new E('P', "delez1", new[]{112.39,80.05,106.19,101.35,98.14,94.39,112.39,80.05}, ""),
            new E('P', "celica_q", new[]{83.97,78.44,112.39,80.05,106.19,101.35,87.31,107.79,78.8,100.86}, ""),
            new E('K', "tocka", new[]{69.97,118.37,2.1}, ""), new E('K', "tocka", new[]{27.62,81.52,2.1}, ""), new E('K', "tocka", new[]{27.07,124.05,2.1}, ""), new E('K', "tocka", new[]{154.85,120.93,2.1}, ""), new E('K', "tocka", new[]{121.12,42.28,2.1}, ""), new E('K', "tocka", new[]{82.25,39.53,2.1}, ""), new E('K', "tocka", new[]{123.13,97.1,2.1}, ""), new E('K', "tocka", new[]{162.92,63.18,2.1}, ""), new E('K', "tocka", new[]{95.27,69.42,2.1}, ""), new E('K', "tocka", new[]{24.5,46.87,2.1}, ""), new E('K', "tocka", new[]{104.43,118.73,2.1}, ""), new E('K', "tocka", new[]{52.92,55.30,2.1}, ""), new E('K', "tocka", new[]{176.67,89.95,2.1}, ""), new E('K', "tocka", new[]{181.98,41.55,2.1}, ""), new E('K', "tocka", new[]{70.33,83.17,2.1}, ""), new E('K', "tocka", new[]{132.12,69.23,2.1}, ""), new E('K', "tocka", new[]{182.72,129.37,2.1}, ""), new E('T', "oznaka_p", new[]{63.02,129.89,2}, "4 %"), new E('T', "oznaka_p", new[]{107.99,132.14,0}, "20 %"), new E('T', "oznaka_p", new[]{59.62,83.69,2}, "24 %"), new E('T', "oznaka_p", new[]{95.89,61.43,1}, "37 %"), new E('T', "oznaka_p", new[]{133.69,103.17,0}, "15 %"),
            new E('K', "iskana", new[]{94.17,88.67,3.2}, ""),
            new E('L', "osnovnica", new[]{228.0,130,472,130}, ""),
            new E('L', "krivulja_tiha", new[]{243.91,122.14,245.24,123.22,246.57,123.21,247.89,122.71,249.22,122.23,250.54,121.74,251.87,121.26,253.2,120.77,254.52,120.29,255.85,119.79,257.17,119.32,258.5,118.77,259.83,118.2,261.15,117.63,262.48,117.05,263.8,116.49,265.13,115.92,266.46,115.34,267.78,114.77,269.11,114.2,270.43,113.64,271.76,113.06,273.09,112.49,274.41,111.92,275.74,111.34,277.07,110.77,278.39,110.21,279.72,109.64,281.04,109.06,282.37,108.49,283.7,107.91,285.02,107.34,286.35,106.78,287.67,106.21,289,105.63,290.33,105.06,291.65,104.49,292.98,103.93,294.3,103.35,295.63,102.78,296.96,102.2,298.28,101.63,299.61,101.06,300.93,100.5,302.26,99.92,303.59,99.35,304.91,98.78,306.24,98.2,307.57,97.64,308.89,97.05,310.22,96.48,311.54,95.91,312.87,95.33,314.2,94.74,315.52,94.1,316.85,93.27,318.17,92.45,319.5,91.6,320.83,90.77,322.15,89.94,323.48,89.1,324.8,88.27,326.13,87.44,327.46,86.61,328.78,85.76,330.11,84.93,331.43,84.1,332.76,83.26,334.09,82.43,335.41,81.6,336.74,80.76,338.07,79.93,339.39,79.1,340.72,78.27,342.04,77.42,343.37,76.59,344.7,75.76,346.02,74.92,347.35,74.09,348.67,73.26,350,72.08,351.33,70.87,352.65,69.66,353.98,68.45,355.3,67.23,356.63,66.02,357.96,64.81,359.28,63.6,360.61,62.39,361.93,61.17,363.26,59.95,364.59,58.73,365.91,57.52,367.24,56.31,368.57,55.1,369.89,53.89,371.22,52.67,372.54,51.78,373.87,51.06,375.2,50.33,376.52,49.6,377.85,48.88,379.17,48.14,380.5,47.43,381.83,46.69,383.15,45.98,384.48,45.24,385.8,44.52,387.13,43.79,388.46,43.44,389.78,43.57,391.11,43.71,392.43,43.84,393.76,43.98,395.09,44.11,396.41,44.24,397.74,44.38,399.07,44.51,400.39,44.65,401.72,44.78,403.04,44.91,404.37,45.05,405.7,45.18,407.02,45.31,408.35,45.45,409.67,45.58,411,45.72,412.33,45.85,413.65,45.98,414.98,46.12,416.3,46.25,417.63,46.39,418.96,46.52,420.28,46.65,421.61,46.79,422.93,46.92,424.26,47.06,425.59,47.19,426.91,47.32,428.24,47.46,429.57,47.59,430.89,47.73,432.22,47.86,433.54,47.99,434.87,48.13,436.2,48.26,437.52,48.4,438.85,48.53,440.17,48.66,441.5,48.8,442.83,48.93,444.15,49.07,445.48,49.2,446.8,49.32,448.13,49.47,449.46,49.6,450.78,49.74,452.11,49.87,453.43,49.99,454.76,50.14,456.09,50.27,457.41,50.41,458.74,50.95,460.07,51.51,461.39,51.29,462.72,51.73,464.04,52.37,465.37,52.99,466.7,53.63,468.02,54.25,469.35,54.89}, ""),
            new E('L', "krivulja_tiha", new[]{243.91,123,245.24,123,246.57,122.98,247.89,122.31,249.22,122.19,250.54,122.03,251.87,121.8,253.2,121.53,254.52,121.23,255.85,120.86,257.17,120.45,258.5,120,259.83,119.49,261.15,118.95,262.48,118.37,263.8,117.75,265.13,117.11,266.46,116.43,267.78,115.73,269.11,114.99,270.43,111.76,271.76,110.91,273.09,110.1,274.41,109.29,275.74,108.49,277.07,107.72,278.39,106.97,279.72,106.24,281.04,105.54,282.37,104.85,283.7,104.2,285.02,103.58,286.35,102.97,287.67,102.4,289,101.85,290.33,101.33,291.65,100.83,292.98,100.37,294.3,99.96,295.63,99.56,296.96,99.21,298.28,96.5,299.61,96.54,300.93,96.58,302.26,96.61,303.59,96.64,304.91,96.66,306.24,96.66,307.57,96.62,308.89,96.58,310.22,96.48,311.54,96.35,312.87,96.18,314.2,95.95,315.52,95.68,316.85,94.45,318.17,93.94,319.5,93.37,320.83,92.73,322.15,92.06,323.48,91.36,324.8,90.63,326.13,89.86,327.46,89.1,328.78,88.33,330.11,87.58,331.43,86.85,332.76,86.13,334.09,85.46,335.41,77.95,336.74,77.06,338.07,76.21,339.39,75.4,340.72,74.63,342.04,73.9,343.37,73.18,344.7,72.48,346.02,71.79,347.35,71.11,348.67,70.41,350,69.7,351.33,68.99,352.65,68.24,353.98,67.46,355.3,66.64,356.63,58.35,357.96,57.68,359.28,57.01,360.61,56.29,361.93,55.58,363.26,54.83,364.59,54.09,365.91,53.34,367.24,52.61,368.57,51.89,369.89,51.21,371.22,50.55,372.54,49.93,373.87,49.36,375.2,48.85,376.52,48.38,377.85,47.99,379.17,47.65,380.5,47.36,381.83,47.14,383.15,46.96,384.48,46.85,385.8,46.77,387.13,46.73,388.46,46.71,389.78,46.73,391.11,46.74,392.43,46.77,393.76,46.82,395.09,46.84,396.41,46.14,397.74,46.31,399.07,46.5,400.39,46.73,401.72,46.96,403.04,47.22,404.37,47.51,405.7,47.81,407.02,48.13,408.35,48.46,409.67,48.81,411,49.2,412.33,47.09,413.65,47.38,414.98,47.68,416.3,47.99,417.63,48.3,418.96,48.62,420.28,48.94,421.61,49.26,422.93,49.56,424.26,49.87,425.59,50.15,426.91,50.44,428.24,50.7,429.57,55.11,430.89,55.16,432.22,55.16,433.54,55.15,434.87,55.08,436.2,54.99,437.52,54.86,438.85,54.7,440.17,54.51,441.5,54.28,442.83,54.05,444.15,53.77,445.48,53.49,446.8,53.2,448.13,52.9,449.46,52.61,450.78,52.32,452.11,52.34,453.43,52.02,454.76,51.75,456.09,51.51,457.41,51.33,458.74,51.21,460.07,51.13,461.39,51.11,462.72,51.13,464.04,51.19,465.37,51.3,466.7,51.43,468.02,51.59,469.35,51.78}, ""),
            new E('P', "pod_krivuljo", new[]{243.91,130,243.91,123.33,245.24,123.38,246.57,123.16,247.89,122.62,249.22,122.07,250.54,121.53,251.87,120.97,253.2,120.43,254.52,119.87,255.85,119.32,257.17,118.74,258.5,118.18,259.83,117.63,261.15,117.07,262.48,116.51,263.8,115.95,265.13,115.39,266.46,114.83,267.78,114.28,269.11,113.72,270.43,113.16,271.76,112.6,273.09,112.04,274.41,111.5,275.74,110.94,277.07,110.39,278.39,109.84,279.72,109.29,281.04,108.73,282.37,108.18,283.7,107.63,285.02,107.08,286.35,106.53,287.67,105.98,289,105.43,290.33,104.88,291.65,104.33,292.98,103.78,294.3,103.23,295.63,102.68,296.96,102.12,298.28,101.57,299.61,101.01,300.93,100.47,302.26,99.91,303.59,99.33,304.91,98.78,306.24,98.15,307.57,97.5,308.89,96.81,310.22,96.1,311.54,95.33,312.87,94.55,314.2,93.74,315.52,92.92,316.85,92.11,318.17,91.28,319.5,90.45,320.83,89.62,322.15,88.78,323.48,87.93,324.8,87.09,326.13,86.23,327.46,85.36,328.78,84.5,330.11,83.64,331.43,82.78,332.76,81.9,334.09,81.01,335.41,80.13,336.74,79.24,338.07,78.35,339.39,77.44,340.72,76.53,342.04,75.61,343.37,74.68,344.7,73.76,346.02,72.81,347.35,71.89,348.67,70.95,350,70.01,351.33,69.07,352.65,68.13,353.98,67.19,355.3,66.23,356.63,65.29,357.96,64.33,359.28,63.36,360.61,62.39,361.93,61.41,363.26,60.42,364.59,59.44,365.91,58.43,367.24,57.44,368.57,56.44,369.89,55.43,371.22,54.44,372.54,53.44,373.87,52.43,375.2,51.45,376.52,50.44,377.85,49.47,379.17,48.53,380.5,47.6,381.83,46.76,383.15,45.98,384.48,45.37,385.8,44.92,387.13,44.65,388.46,44.48,389.78,44.43,391.11,44.48,392.43,44.6,393.76,44.81,395.09,45.07,396.41,45.39,397.74,45.75,399.07,46.1,400.39,46.47,401.72,46.82,403.04,47.19,404.37,47.54,405.7,47.89,407.02,48.22,408.35,48.58,409.67,48.91,411,49.23,412.33,49.55,413.65,49.87,414.98,50.17,416.3,50.47,417.63,50.76,418.96,51.05,420.28,51.32,421.61,51.57,422.93,51.81,424.26,52.05,425.59,52.28,426.91,52.5,428.24,52.69,429.57,52.88,430.89,53.06,432.22,53.2,433.54,53.34,434.87,53.47,436.2,53.58,437.52,53.66,438.85,53.74,440.17,53.79,441.5,53.82,442.83,53.82,444.15,53.81,445.48,53.77,446.8,53.71,448.13,53.63,449.46,53.52,450.78,53.38,452.11,53.22,453.43,53.01,454.76,52.79,456.09,52.53,457.41,52.24,458.74,51.94,460.07,51.62,461.39,51.3,462.72,51.7,464.04,52.08,465.37,52.39,466.7,52.63,468.02,52.83,469.35,53.01,469.35,130}, ""),
            new E('L', "krivulja", new[]{243.91,123.33,245.24,123.38,246.57,123.16,247.89,122.62,249.22,122.07,250.54,121.53,251.87,120.97,253.2,120.43,254.52,119.87,255.85,119.32,257.17,118.74,258.5,118.18,259.83,117.63,261.15,117.07,262.48,116.51,263.8,115.95,265.13,115.39,266.46,114.83,267.78,114.28,269.11,113.72,270.43,113.16,271.76,112.6,273.09,112.04,274.41,111.5,275.74,110.94,277.07,110.39,278.39,109.84,279.72,109.29,281.04,108.73,282.37,108.18,283.7,107.63,285.02,107.08,286.35,106.53,287.67,105.98,289,105.43,290.33,104.88,291.65,104.33,292.98,103.78,294.3,103.23,295.63,102.68,296.96,102.12,298.28,101.57,299.61,101.01,300.93,100.47,302.26,99.91,303.59,99.33,304.91,98.78,306.24,98.15,307.57,97.5,308.89,96.81,310.22,96.1,311.54,95.33,312.87,94.55,314.2,93.74,315.52,92.92,316.85,92.11,318.17,91.28,319.5,90.45,320.83,89.62,322.15,88.78,323.48,87.93,324.8,87.09,326.13,86.23,327.46,85.36,328.78,84.5,330.11,83.64,331.43,82.78,332.76,81.9,334.09,81.01,335.41,80.13,336.74,79.24,338.07,78.35,339.39,77.44,340.72,76.53,342.04,75.61,343.37,74.68,344.7,73.76,346.02,72.81,347.35,71.89,348.67,70.95,350,70.01,351.33,69.07,352.65,68.13,353.98,67.19,355.3,66.23,356.63,65.29,357.96,64.33,359.28,63.36,360.61,62.39,361.93,61.41,363.26,60.42,364.59,59.44,365.91,58.43,367.24,57.44,368.57,56.44,369.89,55.43,371.22,54.44,372.54,53.44,373.87,52.43,375.2,51.45,376.52,50.44,377.85,49.47,379.17,48.53,380.5,47.6,381.83,46.76,383.15,45.98,384.48,45.37,385.8,44.92,387.13,44.65,388.46,44.48,389.78,44.43,391.11,44.48,392.43,44.6,393.76,44.81,395.09,45.07,396.41,45.39,397.74,45.75,399.07,46.1,400.39,46.47,401.72,46.82,403.04,47.19,404.37,47.54,405.7,47.89,407.02,48.22,408.35,48.58,409.67,48.91,411,49.23,412.33,49.55,413.65,49.87,414.98,50.17,416.3,50.47,417.63,50.76,418.96,51.05,420.28,51.32,421.61,51.57,422.93,51.81,424.26,52.05,425.59,52.28,426.91,52.5,428.24,52.69,429.57,52.88,430.89,53.06,432.22,53.2,433.54,53.34,434.87,53.47,436.2,53.58,437.52,53.66,438.85,53.74,440.17,53.79,441.5,53.82,442.83,53.82,444.15,53.81,445.48,53.77,446.8,53.71,448.13,53.63,449.46,53.52,450.78,53.38,452.11,53.22,453.43,53.01,454.76,52.79,456.09,52.53,457.41,52.24,458.74,51.94,460.07,51.62,461.39,51.3,462.72,51.7,464.04,52.08,465.37,52.39,466.7,52.63,468.02,52.83,469.35,53.01}, ""),
            new E('L', "navpicnica", new[]{342.04,130,342.04,75.61}, ""), new E('K', "iskana", new[]{342.04,75.61,3.2}, ""), new E('T', "oznaka_p", new[]{335.04,69.61,2}, "303,44 m"),
            new E('L', "krivulja_tiha", new[]{228.0,161,242,161}, ""), new E('T', "legenda", new[]{246.0,164,0}, "TIN"), new E('L', "krivulja_tiha", new[]{265.0,161,279,161}, ""), new E('T', "legenda", new[]{283.0,164,0}, "IDW k = 4"), new E('L', "krivulja", new[]{332.0,161,346,161}, ""), new E('T', "legenda_p", new[]{350.0,164,0}, "naravni sosedi"), new E('K', "tocka", new[]{11.0,161,2.1}, ""), new E('T', "legenda", new[]{17.0,164,0}, "posnete točke"), new E('K', "iskana", new[]{86.0,161,3.2}, ""), new E('T', "legenda", new[]{93.0,164,0}, "iskano mesto in kota"),
        };
        /// <summary>
        /// Sampled-axis profile sketch. The plan fills the roadway left of the curb line at x =
        /// 99.67, draws the axis at y = 85 with 19 sample circles 9.17 units apart, plus surveyed
        /// points; pairs at x 99.35 and 99.99 sit on the curb. The cross-section redraws the 19
        /// samples 12.2 units apart, from 240.2 to 459.8, so the curb between the samples at 337.8
        /// and 362.2 appears as a slope, while the muted curve repeats the band result of RisbaPas
        /// for comparison.
        /// </summary>
        internal static readonly E[] RisbaVzorci =
        {
            new E('T', "naslov", new[]{8.0,8,0}, "TLORIS"), new E('T', "naslov", new[]{228.0,8,0}, "PREREZ PO OSI (nadvišano)"),
            new E('P', "okvir", new[]{8.0,140,191.33,140,191.33,30,8,30}, ""),
            new E('P', "vozisce", new[]{8.0,140,99.67,140,99.67,30,8,30}, ""),
            new E('L', "robnik", new[]{99.67,140,99.67,30}, ""),
            new E('T', "legenda", new[]{53.83,134.5,1}, "vozišče"),
            new E('T', "legenda", new[]{145.5,134.5,1}, "pločnik, breg"),
            new E('L', "os", new[]{8.0,85,191.33,85}, ""),
            new E('K', "tocka", new[]{15.38,121.67,2.1}, ""), new E('K', "tocka", new[]{13.45,103.33,2.1}, ""), new E('K', "tocka", new[]{16.02,87.15,2.1}, ""), new E('K', "tocka", new[]{16.25,64.38,2.1}, ""), new E('K', "tocka", new[]{10.11,46.04,2.1}, ""), new E('K', "tocka", new[]{39.21,121.67,2.1}, ""), new E('K', "tocka", new[]{32.84,103.33,2.1}, ""), new E('K', "tocka", new[]{32.57,89.03,2.1}, ""), new E('K', "tocka", new[]{40.95,64.38,2.1}, ""), new E('K', "tocka", new[]{35.18,46.04,2.1}, ""), new E('K', "tocka", new[]{55.85,121.67,2.1}, ""), new E('K', "tocka", new[]{57.64,103.33,2.1}, ""), new E('K', "tocka", new[]{52.27,82.2,2.1}, ""), new E('K', "tocka", new[]{57.59,64.38,2.1}, ""), new E('K', "tocka", new[]{60.16,46.04,2.1}, ""), new E('K', "tocka", new[]{79.41,121.67,2.1}, ""), new E('K', "tocka", new[]{78.63,103.33,2.1}, ""), new E('K', "tocka", new[]{71.94,84.82,2.1}, ""), new E('K', "tocka", new[]{79.59,64.38,2.1}, ""), new E('K', "tocka", new[]{77.76,46.04,2.1}, ""), new E('K', "tocka", new[]{112.82,121.67,2.1}, ""), new E('K', "tocka", new[]{122.03,103.33,2.1}, ""), new E('K', "tocka", new[]{117.68,86.65,2.1}, ""), new E('K', "tocka", new[]{120.43,64.38,2.1}, ""), new E('K', "tocka", new[]{122.17,46.04,2.1}, ""), new E('K', "tocka", new[]{145.55,121.67,2.1}, ""), new E('K', "tocka", new[]{139.77,103.33,2.1}, ""), new E('K', "tocka", new[]{144.22,83.21,2.1}, ""), new E('K', "tocka", new[]{140.32,64.38,2.1}, ""), new E('K', "tocka", new[]{145.73,46.04,2.1}, ""), new E('K', "tocka", new[]{157.10,121.67,2.1}, ""), new E('K', "tocka", new[]{157.55,103.33,2.1}, ""), new E('K', "tocka", new[]{158.42,81.88,2.1}, ""), new E('K', "tocka", new[]{166.67,64.38,2.1}, ""), new E('K', "tocka", new[]{160.85,46.04,2.1}, ""), new E('K', "tocka", new[]{182.26,121.67,2.1}, ""), new E('K', "tocka", new[]{184.55,103.33,2.1}, ""), new E('K', "tocka", new[]{183.22,83.95,2.1}, ""), new E('K', "tocka", new[]{182.81,64.38,2.1}, ""), new E('K', "tocka", new[]{185.38,46.04,2.1}, ""), new E('K', "tocka", new[]{99.35,121.67,2.1}, ""), new E('K', "tocka", new[]{99.99,121.44,2.1}, ""), new E('K', "tocka", new[]{99.35,82.25,2.1}, ""), new E('K', "tocka", new[]{99.99,82.02,2.1}, ""), new E('K', "tocka", new[]{99.35,48.33,2.1}, ""), new E('K', "tocka", new[]{99.99,48.10,2.1}, ""),
            new E('K', "vzorec", new[]{17.17,85.0,2}, ""), new E('K', "vzorec", new[]{26.33,85.0,2}, ""), new E('K', "vzorec", new[]{35.50,85.0,2}, ""), new E('K', "vzorec", new[]{44.67,85.0,2}, ""), new E('K', "vzorec", new[]{53.83,85.0,2}, ""), new E('K', "vzorec", new[]{63.00,85.0,2}, ""), new E('K', "vzorec", new[]{72.17,85.0,2}, ""), new E('K', "vzorec", new[]{81.33,85.0,2}, ""), new E('K', "vzorec", new[]{90.50,85.0,2}, ""), new E('K', "vzorec", new[]{99.67,85.0,2}, ""), new E('K', "vzorec", new[]{108.83,85.0,2}, ""), new E('K', "vzorec", new[]{118.00,85.0,2}, ""), new E('K', "vzorec", new[]{127.17,85.0,2}, ""), new E('K', "vzorec", new[]{136.33,85.0,2}, ""), new E('K', "vzorec", new[]{145.50,85.0,2}, ""), new E('K', "vzorec", new[]{154.67,85.0,2}, ""), new E('K', "vzorec", new[]{163.83,85.0,2}, ""), new E('K', "vzorec", new[]{173.00,85.0,2}, ""), new E('K', "vzorec", new[]{182.17,85.0,2}, ""),
            new E('L', "osnovnica", new[]{228.0,130,472,130}, ""),
            new E('L', "krivulja_tiha", new[]{238.68,107.36,260.7,110.32,286.93,113.76,313.1,117.2,350.0,122.0,350.0,110.0,373.97,103.68,409.29,82.56,428.2,67.68,461.2,41.68}, ""), new E('P', "pod_krivuljo", new[]{240.2,130.0,240.2,107.57,252.4,109.21,264.6,110.83,276.8,112.43,289.0,114.02,301.2,115.63,313.4,117.24,325.6,118.84,337.8,120.45,350.0,120.99,362.2,112.61,374.4,103.51,386.6,96.15,398.8,88.88,411.0,81.22,423.2,71.61,435.4,62.01,447.6,52.39,459.8,42.78,459.8,130}, ""), new E('L', "krivulja", new[]{240.2,107.57,252.4,109.21,264.6,110.83,276.8,112.43,289.0,114.02,301.2,115.63,313.4,117.24,325.6,118.84,337.8,120.45,350.0,120.99,362.2,112.61,374.4,103.51,386.6,96.15,398.8,88.88,411.0,81.22,423.2,71.61,435.4,62.01,447.6,52.39,459.8,42.78}, ""), new E('K', "vzorec", new[]{240.2,107.57,2.2}, ""), new E('K', "vzorec", new[]{252.4,109.21,2.2}, ""), new E('K', "vzorec", new[]{264.6,110.83,2.2}, ""), new E('K', "vzorec", new[]{276.8,112.43,2.2}, ""), new E('K', "vzorec", new[]{289.0,114.02,2.2}, ""), new E('K', "vzorec", new[]{301.2,115.63,2.2}, ""), new E('K', "vzorec", new[]{313.4,117.24,2.2}, ""), new E('K', "vzorec", new[]{325.6,118.84,2.2}, ""), new E('K', "vzorec", new[]{337.8,120.45,2.2}, ""), new E('K', "vzorec", new[]{350.0,120.99,2.2}, ""), new E('K', "vzorec", new[]{362.2,112.61,2.2}, ""), new E('K', "vzorec", new[]{374.4,103.51,2.2}, ""), new E('K', "vzorec", new[]{386.6,96.15,2.2}, ""), new E('K', "vzorec", new[]{398.8,88.88,2.2}, ""), new E('K', "vzorec", new[]{411.0,81.22,2.2}, ""), new E('K', "vzorec", new[]{423.2,71.61,2.2}, ""), new E('K', "vzorec", new[]{435.4,62.01,2.2}, ""), new E('K', "vzorec", new[]{447.6,52.39,2.2}, ""), new E('K', "vzorec", new[]{459.8,42.78,2.2}, ""),
            new E('T', "oznaka_p", new[]{346.0,86,2}, "robnik postane poševnica"),
            new E('L', "poudarek_crt", new[]{347.0,90,350.0,106}, ""),
            new E('L', "krivulja", new[]{228.0,161,242,161}, ""), new E('T', "legenda_p", new[]{246.0,164,0}, "vzorci na 2 m"), new E('L', "krivulja_tiha", new[]{328.0,161,342,161}, ""), new E('T', "legenda", new[]{346.0,164,0}, "točke v pasu ±1 m"),
            new E('K', "vzorec", new[]{11.0,161,2.2}, ""), new E('T', "legenda", new[]{17.0,164,0}, "vzorec na osi vsakih 2 m"),
        };
        /// <summary>
        /// Band profile sketch with the same plan as RisbaVzorci, plus a filled strip from y 80.42
        /// to 89.58 around the axis at y = 85. The ten points inside the strip are drawn
        /// emphasised, each after a dashed line to the axis so the dot covers it; the rest are
        /// muted. The cross-section uses those ten points as the profile, two at x = 350 with y 122
        /// and 110 forming a vertical step, and shows the sampled curve of RisbaVzorci muted behind
        /// it.
        /// </summary>
        internal static readonly E[] RisbaPas =
        {
            new E('T', "naslov", new[]{8.0,8,0}, "TLORIS"), new E('T', "naslov", new[]{228.0,8,0}, "PREREZ PO OSI (nadvišano)"),
            new E('P', "okvir", new[]{8.0,140,191.33,140,191.33,30,8,30}, ""),
            new E('P', "vozisce", new[]{8.0,140,99.67,140,99.67,30,8,30}, ""),
            new E('L', "robnik", new[]{99.67,140,99.67,30}, ""),
            new E('T', "legenda", new[]{53.83,134.5,1}, "vozišče"),
            new E('T', "legenda", new[]{145.5,134.5,1}, "pločnik, breg"),
            new E('P', "polnilo", new[]{8.00,89.58,191.33,89.58,191.33,80.42,8.00,80.42}, ""),
            new E('L', "os", new[]{8.0,85,191.33,85}, ""),
            new E('K', "tocka_tiha", new[]{15.38,121.67,2.1}, ""), new E('K', "tocka_tiha", new[]{13.45,103.33,2.1}, ""),
            new E('L', "poudarek_crt", new[]{16.02,87.15,16.02,85}, ""), new E('K', "tocka_p", new[]{16.02,87.15,2.1}, ""),
            new E('K', "tocka_tiha", new[]{16.25,64.38,2.1}, ""), new E('K', "tocka_tiha", new[]{10.11,46.04,2.1}, ""), new E('K', "tocka_tiha", new[]{39.21,121.67,2.1}, ""), new E('K', "tocka_tiha", new[]{32.84,103.33,2.1}, ""),
            new E('L', "poudarek_crt", new[]{32.57,89.03,32.57,85}, ""), new E('K', "tocka_p", new[]{32.57,89.03,2.1}, ""),
            new E('K', "tocka_tiha", new[]{40.95,64.38,2.1}, ""), new E('K', "tocka_tiha", new[]{35.18,46.04,2.1}, ""), new E('K', "tocka_tiha", new[]{55.85,121.67,2.1}, ""), new E('K', "tocka_tiha", new[]{57.64,103.33,2.1}, ""),
            new E('L', "poudarek_crt", new[]{52.27,82.20,52.27,85}, ""), new E('K', "tocka_p", new[]{52.27,82.20,2.1}, ""),
            new E('K', "tocka_tiha", new[]{57.59,64.38,2.1}, ""), new E('K', "tocka_tiha", new[]{60.16,46.04,2.1}, ""), new E('K', "tocka_tiha", new[]{79.41,121.67,2.1}, ""), new E('K', "tocka_tiha", new[]{78.63,103.33,2.1}, ""),
            new E('L', "poudarek_crt", new[]{71.94,84.82,71.94,85}, ""), new E('K', "tocka_p", new[]{71.94,84.82,2.1}, ""),
            new E('K', "tocka_tiha", new[]{79.59,64.38,2.1}, ""), new E('K', "tocka_tiha", new[]{77.76,46.04,2.1}, ""), new E('K', "tocka_tiha", new[]{112.82,121.67,2.1}, ""), new E('K', "tocka_tiha", new[]{122.03,103.33,2.1}, ""),
            new E('L', "poudarek_crt", new[]{117.68,86.65,117.68,85}, ""), new E('K', "tocka_p", new[]{117.68,86.65,2.1}, ""),
            new E('K', "tocka_tiha", new[]{120.43,64.38,2.1}, ""), new E('K', "tocka_tiha", new[]{122.17,46.04,2.1}, ""), new E('K', "tocka_tiha", new[]{145.55,121.67,2.1}, ""), new E('K', "tocka_tiha", new[]{139.77,103.33,2.1}, ""),
            new E('L', "poudarek_crt", new[]{144.22,83.21,144.22,85}, ""), new E('K', "tocka_p", new[]{144.22,83.21,2.1}, ""),
            new E('K', "tocka_tiha", new[]{140.32,64.38,2.1}, ""), new E('K', "tocka_tiha", new[]{145.73,46.04,2.1}, ""), new E('K', "tocka_tiha", new[]{157.10,121.67,2.1}, ""), new E('K', "tocka_tiha", new[]{157.55,103.33,2.1}, ""),
            new E('L', "poudarek_crt", new[]{158.42,81.88,158.42,85}, ""), new E('K', "tocka_p", new[]{158.42,81.88,2.1}, ""),
            new E('K', "tocka_tiha", new[]{166.67,64.38,2.1}, ""), new E('K', "tocka_tiha", new[]{160.85,46.04,2.1}, ""), new E('K', "tocka_tiha", new[]{182.26,121.67,2.1}, ""), new E('K', "tocka_tiha", new[]{184.55,103.33,2.1}, ""),
            new E('L', "poudarek_crt", new[]{183.22,83.95,183.22,85}, ""), new E('K', "tocka_p", new[]{183.22,83.95,2.1}, ""),
            new E('K', "tocka_tiha", new[]{182.81,64.38,2.1}, ""), new E('K', "tocka_tiha", new[]{185.38,46.04,2.1}, ""),
            new E('K', "tocka_tiha", new[]{99.35,121.67,2.1}, ""), new E('K', "tocka_tiha", new[]{99.99,121.44,2.1}, ""),
            new E('L', "poudarek_crt", new[]{99.35,82.25,99.35,85}, ""), new E('K', "tocka_p", new[]{99.35,82.25,2.1}, ""),
            new E('L', "poudarek_crt", new[]{99.99,82.02,99.99,85}, ""), new E('K', "tocka_p", new[]{99.99,82.02,2.1}, ""),
            new E('K', "tocka_tiha", new[]{99.35,48.33,2.1}, ""), new E('K', "tocka_tiha", new[]{99.99,48.10,2.1}, ""),
            new E('L', "osnovnica", new[]{228.0,130,472,130}, ""),
            new E('L', "krivulja_tiha", new[]{240.2,107.57,252.4,109.21,264.6,110.83,276.8,112.43,289.0,114.02,301.2,115.63,313.4,117.24,325.6,118.84,337.8,120.45,350.0,120.99,362.2,112.61,374.4,103.51,386.6,96.15,398.8,88.88,411.0,81.22,423.2,71.61,435.4,62.01,447.6,52.39,459.8,42.78}, ""), new E('P', "pod_krivuljo", new[]{238.68,130.0,238.68,107.36,260.7,110.32,286.93,113.76,313.1,117.2,350.0,122.0,350.0,110.0,373.97,103.68,409.29,82.56,428.2,67.68,461.2,41.68,461.2,130}, ""), new E('L', "krivulja", new[]{238.68,107.36,260.7,110.32,286.93,113.76,313.1,117.2,350.0,122.0,350.0,110.0,373.97,103.68,409.29,82.56,428.2,67.68,461.2,41.68}, ""),
            new E('K', "tocka_p", new[]{238.68,107.36,2.2}, ""), new E('K', "tocka_p", new[]{260.7,110.32,2.2}, ""), new E('K', "tocka_p", new[]{286.93,113.76,2.2}, ""), new E('K', "tocka_p", new[]{313.1,117.2,2.2}, ""), new E('K', "tocka_p", new[]{350.0,122.0,2.2}, ""), new E('K', "tocka_p", new[]{350.0,110.0,2.2}, ""), new E('K', "tocka_p", new[]{373.97,103.68,2.2}, ""), new E('K', "tocka_p", new[]{409.29,82.56,2.2}, ""), new E('K', "tocka_p", new[]{428.2,67.68,2.2}, ""), new E('K', "tocka_p", new[]{461.2,41.68,2.2}, ""),
            new E('T', "oznaka_p", new[]{346.0,86,2}, "robnik 15 cm"),
            new E('L', "poudarek_crt", new[]{347.0,90,350.0,106}, ""),
            new E('L', "krivulja_tiha", new[]{228.0,161,242,161}, ""), new E('T', "legenda", new[]{246.0,164,0}, "vzorci na 2 m"), new E('L', "krivulja", new[]{328.0,161,342,161}, ""), new E('T', "legenda_p", new[]{346.0,164,0}, "točke v pasu ±1 m"),
            new E('P', "polnilo", new[]{8.0,158,20,158,20,164,8,164}, ""), new E('T', "legenda", new[]{24.0,164,0}, "pas ±1 m: točke se prenesejo na os"),
        };
    }
}
