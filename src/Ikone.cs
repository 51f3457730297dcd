/*
 * Builds toolbar icons from the path strings held in the constants below. Lik splits a string at
 * each "|" and parses every part as WPF path markup. It widens the stroke parts with a round pen,
 * then either unites each part with the figure built so far or cuts it out, so the parts act in
 * the order written. Naredi draws that figure in one colour over a transparent 24x24 frame, scales
 * it to the requested pixel size and returns a frozen DrawingImage. The colour is BarvaSvetla or
 * BarvaTemna, chosen by Slog.Svetla(), unless the caller passes one in.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Globalization;
using Wpf = System.Windows;

namespace Galtalio
{
    /// <summary>
    /// Ikone orodne palete v vektorskem zapisu. Vsaka je en niz: dele ločimo z "|", začetek vsakega
    /// dela pa z znakom "F" (polna ploskev), "S" z debelino (kontura), "X" z debelino (odrez) ali "O" (odrez ploskve).
    /// </summary>
    internal static class Ikone
    {
        /// <summary>
        /// All coordinates lie in a 24x24 canvas, the frame that Naredi scales. Here the filled
        /// outline comes first, and the 1.6-wide strokes of the second part are then cut out of it.
        /// A cut placed before any added part would leave the result null and remove nothing.
        /// </summary>
        public const string Parcela =
            "F M3 7 L13 3 L21 8 L19 20 L5 19 Z" +
            " | X1.6 M13 3 L12 12 L19 20 M12 12 L5 19";

        public const string Obmocje =
            "S2.6 M3 8 V3 H8 M16 3 H21 V8 M21 16 V21 H16 M8 21 H3 V16" +
            " | F M9 9 H15 V15 H9 Z";

        public const string Ortofoto =
            "S2 M3.5 5 H20.5 V19 H3.5 Z" +
            " | F M3.5 19 V15.5 L8.5 10.5 L12.5 14.5 L16 11.5 L20.5 15.5 V19 Z" +
            " | F M14.1 8.3 A1.9 1.9 0 1 0 17.9 8.3 A1.9 1.9 0 1 0 14.1 8.3 Z";

        /// <summary>
        /// Order matters here. The O part cuts a disc of radius 5.9 centred at (6, 6) out of the
        /// figure built so far. The F part then adds back a disc of radius 5 at the same centre,
        /// which leaves an empty ring 0.9 wide between them. The final X strokes are cut from that
        /// new disc.
        /// </summary>
        public const string Pof =
            "S2 M3.5 5 H20.5 V19 H3.5 Z" +
            " | F M3.5 19 V15.5 L8.5 10.5 L12.5 14.5 L16 11.5 L20.5 15.5 V19 Z" +
            " | O M0.1 6 A5.9 5.9 0 1 0 11.9 6 A5.9 5.9 0 1 0 0.1 6 Z" +
            " | F M1 6 A5 5 0 1 0 11 6 A5 5 0 1 0 1 6 Z" +
            " | X1.6 M6 3.5 V8.5 M3.5 6 H8.5";

        public const string Teren =
            "F M2 21.5 V16 C6 10 9 17 13 11 C16 6.5 19 8 22 4.5 V21.5 Z" +
            " | X1.6 M2 19 C6 14.5 9 20.5 13 15.5 C16 12 19 13 22 10";

        public const string Osvezi =
            "S2.6 M19.5 12 A7.5 7.5 0 1 1 16 5.6" +
            " | F M21.5 2 V9.5 H14 Z";

        /// <summary>
        /// The first part holds two closed subpaths; everything between two "|" goes through one
        /// Geometry.Parse call and uses one mode letter.
        /// </summary>
        public const string Brisi =
            "F M3.5 5.5 H20.5 V8.5 H3.5 Z" +
            " M9 5.5 V3 H15 V5.5 Z" +
            " | F M5.5 10 H18.5 L17.3 21.5 H6.7 Z" +
            " | X1.6 M10 12.5 V19 M14 12.5 V19";

        public const string Paleta =
            "F M3 3 H21 V21 H3 Z" +
            " | X1.6 M3 12.5 H21" +
            " | X1.8 M6 7.5 H13 M6 17 H13";

        public const string Loceno =
            "F M3 3 H10.5 V21 H3 Z" +
            " M13.5 5 H21 V15.5 H13.5 Z";

        public const string Sloji =
            "F M12 2.5 L21.5 7.8 L12 13 L2.5 7.8 Z" +
            " | S2.3 M3 12 L12 17 L21 12 M3 16.5 L12 21.5 L21 16.5";

        public const string Seznam =
            "F M3 3 H21 V21 H3 Z" +
            " | X1.8 M7 8 H17 M7 12 H17 M7 16 H13";

        public const string Trasa =
            "F M3 21 V18 L9 12 L14 15 L21 6 V21 Z" +
            " | S2 M18 3.5 H22 M20 1.5 V5.5" +
            " | X1.4 M9 12 V21";

        public const string Profil =
            "F M3 21 V14 L8 10.5 L13 12 L20.5 6.5 V21 Z" +
            " | S2 M2 3 V21" +
            " | X1.4 M3 17.5 H21";

        /// <summary>
        /// This uses the same ring method as Pof. Each O circle has radius 3.3 and each F circle
        /// radius 2.6, both centred at (8, 10.4) and (16, 7.2), so the stroked curves and lines get
        /// a 0.7-wide gap around both discs.
        /// </summary>
        public const string Krizanje =
            "S2.2 M2 16 C7 16 8 5 13 5 C18 5 19 16 22 16" +
            " | S2.2 M8 2 V22 M16 2 V22" +
            " | O M4.7 10.4 A3.3 3.3 0 1 0 11.3 10.4 A3.3 3.3 0 1 0 4.7 10.4 Z" +
            " M12.7 7.2 A3.3 3.3 0 1 0 19.3 7.2 A3.3 3.3 0 1 0 12.7 7.2 Z" +
            " | F M5.4 10.4 A2.6 2.6 0 1 0 10.6 10.4 A2.6 2.6 0 1 0 5.4 10.4 Z" +
            " M13.4 7.2 A2.6 2.6 0 1 0 18.6 7.2 A2.6 2.6 0 1 0 13.4 7.2 Z";

        public const string Odmik =
            "F M3.5 6 H14 V20.5 H3.5 Z" +
            " | S2 M18.5 6 V20.5 M16 6 H21 M16 20.5 H21" +
            " | X1.6 M7 10 H10.5 M7 14 H10.5";

        public const string Uredi =
            "S2.2 M2 18 H11 M2 14 H8 M2 10 H14" +
            " | F M13 20 L20 13 L23 16 L16 23 L12.5 23.5 Z";

        public const string Sluznost =
            "F M3 3 H15 L21 9 V21 H3 Z" +
            " | X1.4 M15 3 V9 H21" +
            " | X1.7 M6.5 12.5 H17.5 M6.5 16 H17.5 M6.5 19 H12.5";

        public const string Legenda =
            "F M3 4 H21 V20 H3 Z" +
            " | X1.4 M3 9.3 H21 M3 14.7 H21 M10 4 V20";

        public const string Koordinate =
            "F M6 2.5 A3.6 3.6 0 0 1 9.6 6.1 C9.6 8.8 6 12.5 6 12.5 S2.4 8.8 2.4 6.1 A3.6 3.6 0 0 1 6 2.5 Z" +
            " M18 7.5 A3.6 3.6 0 0 1 21.6 11.1 C21.6 13.8 18 17.5 18 17.5 S14.4 13.8 14.4 11.1 A3.6 3.6 0 0 1 18 7.5 Z" +
            " | O M4.7 6.1 A1.3 1.3 0 1 0 7.3 6.1 A1.3 1.3 0 1 0 4.7 6.1 Z" +
            " M16.7 11.1 A1.3 1.3 0 1 0 19.3 11.1 A1.3 1.3 0 1 0 16.7 11.1 Z" +
            " | S2 M3 21 H21 M8.5 16 H13.5 M11.5 14 L13.8 16 L11.5 18";

        public const string Racun =
            "F M7.5 7.5 A4.5 4.5 0 1 0 16.5 7.5 A4.5 4.5 0 1 0 7.5 7.5 Z" +
            " | F M3.5 21.5 C3.5 16.5 7.5 13.5 12 13.5 C16.5 13.5 20.5 16.5 20.5 21.5 Z";

        public const string Info =
            "F M2 12 A10 10 0 1 0 22 12 A10 10 0 1 0 2 12 Z" +
            " | X2.2 M12 11 V17.5 M12 7 V7.6";

        /// <summary>
        /// The 4.5-wide X stroke cuts a broad notch out of the filled rectangle. The S part comes
        /// after it, so its thinner stroked lines are added back on top of that notch.
        /// </summary>
        public const string Odjava =
            "F M3.5 3 H11 V21 H3.5 Z" +
            " | X4.5 M8 12 H11.5" +
            " | S2.3 M14.5 7.5 L19 12 L14.5 16.5 M19 12 H7.5";

        public const string Shp =
            "F M5 2 H14 L20 8 V22 H5 Z" +
            " | X1.4 M14 2 V8 H20" +
            " | O M8.5 18.5 L10 12.5 L14.5 13.5 L16.5 18.5 Z";

        public const string ShpIzvoz =
            "F M5 2 H14 L20 8 V22 H5 Z" +
            " | X1.4 M14 2 V8 H20" +
            " | X2 M8 15.5 H15.5 M12.5 12.3 L15.7 15.5 L12.5 18.7";

        public const string LandCover =
            "F M3 3 H21 V21 H3 Z" +
            " | X1.6 M9 3 V21 M15 3 V21 M3 9 H21 M3 15 H21" +
            " | O M10.6 4.6 H13.4 V7.4 H10.6 Z M4.6 16.6 H7.4 V19.4 H4.6 Z M16.6 10.6 H19.4 V13.4 H16.6 Z";

        public const string Precni =
            "F M2 8 L8 12 L12 13 L16 11.5 L22 7 V16 H2 Z" +
            " | X1.5 M12 10.5 V16" +
            " | S1.6 M12 2.5 V5 M12 7 V9.5" +
            " | S1.6 M2 19.5 H22";

        public const string Prerezi =
            "F M2 5 H6 L9 13 H15 L18 5 H22 V21 H2 Z" +
            " | X1.4 M2 17.5 H22 | S1.8 M8.4 9.5 H15.6";

        public const string Karte =
            "F M2 6.5 C5 3.5 8 9.5 12 6.5 C16 3.5 19 9.5 22 6.5 V11.5 C19 14.5 16 8.5 12 11.5 C8 14.5 5 8.5 2 11.5 Z" +
            " | S2 M3 16 H21 M3 20.5 H15";

        /// <summary>
        /// The parts run cut, add, cut. The first O shape clears room in the filled outline, the
        /// slightly smaller F shape fills that room again, and the last O removes a small disc from
        /// the new fill.
        /// </summary>
        public const string Zemljevid =
            "F M2 5.5 L8 3.5 L16 5.5 L22 3.5 V18.5 L16 20.5 L8 18.5 L2 20.5 Z" +
            " | X1.4 M8 3.5 V18.5 M16 5.5 V20.5" +
            " | O M12 4.6 C9.1 4.6 7.2 6.7 7.2 9.3 C7.2 12.7 12 17.6 12 17.6 C12 17.6 16.8 12.7 16.8 9.3 C16.8 6.7 14.9 4.6 12 4.6 Z" +
            " | F M12 6 C10 6 8.6 7.5 8.6 9.3 C8.6 11.8 12 15.6 12 15.6 C12 15.6 15.4 11.8 15.4 9.3 C15.4 7.5 14 6 12 6 Z" +
            " | O M10.7 9.2 A1.3 1.3 0 1 0 13.3 9.2 A1.3 1.3 0 1 0 10.7 9.2 Z";

        public const string Kote =
            "F M12 9.5 L8 3 H16 Z" +
            " | S2 M2 11.5 H22" +
            " | F M5 14 H19 V21.5 H5 Z" +
            " | X1.5 M9 17.8 H15";

        public const string Hms =
            "F M4 7 C7 2.5 15 2.5 19.5 6 C22.5 10 21 17.5 15 20.5 C9 22.5 3.5 19 2.5 13 C2.2 10.5 2.8 8.5 4 7 Z" +
            " | O M12 7 C10.2 9.9 8.8 11.8 8.8 13.8 A3.2 3.2 0 0 0 15.2 13.8 C15.2 11.8 13.8 9.9 12 7 Z";

        /// <summary>
        /// These are #RRGGBB strings that Naredi turns into a Color with ColorConverter; a string
        /// it cannot parse makes that call throw.
        /// </summary>
        public const string BarvaTemna = "#DADDE2";
        public const string BarvaSvetla = "#3A3F47";

        internal static Geometry Lik(string pot)
        {
            // Stays null until the first part that adds area. A string with no usable parts
            // therefore returns null, and Naredi then draws only the frame.
            Geometry rezultat = null;
            foreach (string del in pot.Split('|'))
            {
                string d = del.Trim();
                // The mode token ends at the first space. A part without a space, such as the
                // empty part after a trailing "|", gets -1 here and is skipped.
                int dolzina = d.IndexOf(' ');
                if (dolzina < 1) continue;

                string nacin = d.Substring(0, dolzina);
                // The "F1 " prefix selects the nonzero fill rule, so overlapping subpaths in one
                // part stay filled instead of alternating.
                Geometry obris = Geometry.Parse("F1 " + d.Substring(dolzina + 1));

                // For S and X, the digits after the letter give the pen width, read with the
                // invariant culture so that "1.6" parses the same everywhere. For example, "X1.6"
                // yields a 1.6-wide outline of the path rather than the path itself. F and O use
                // the path's own area.
                Geometry predlog = nacin[0] == 'S' || nacin[0] == 'X'
                    ? obris.GetWidenedPathGeometry(Pero(double.Parse(nacin.Substring(1), CultureInfo.InvariantCulture)))
                    : obris;

                // X and O subtract from the figure, while F and S add to it; any other mode letter
                // also adds, without widening.
                if (nacin[0] == 'X' || nacin[0] == 'O')
                    rezultat = rezultat == null ? null : Geometry.Combine(rezultat, predlog,
                        GeometryCombineMode.Exclude, null);
                else
                    rezultat = rezultat == null ? predlog : Geometry.Combine(rezultat, predlog,
                        GeometryCombineMode.Union, null);
            }

            // Freezing makes the geometry read-only, so it can be shared between drawings and
            // threads.
            if (rezultat != null)
                rezultat.Freeze();
            return rezultat;
        }

        /// <summary>
        /// Icon for the ribbon: the figure from Lik in the theme colour (BarvaSvetla on AutoCAD's
        /// light theme, BarvaTemna on the dark one), the 24x24 canvas scaled to px.
        /// </summary>
        internal static ImageSource Naredi(string pot, int px) =>
            Naredi(pot, px, (Color)ColorConverter.ConvertFromString(Slog.Svetla() ? BarvaSvetla : BarvaTemna));

        /// <summary>The figure from Lik in the given colour, the 24x24 canvas scaled to px.</summary>
        internal static ImageSource Naredi(string pot, int px, Color barva)
        {
            // Scales the 24-unit canvas to px. For px = 32 the factor is 32 / 24 ≈ 1.333, so a
            // point at (12, 12) lands at (16, 16).
            var skupina = new DrawingGroup { Transform = new ScaleTransform(px / 24.0, px / 24.0) };
            // The transparent frame keeps the whole canvas, so an icon is not cropped to its figure.
            skupina.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Wpf.Rect(0, 0, 24, 24))));
            // When Lik returns null, only the transparent frame is drawn, which gives a blank icon
            // of the full size.
            Geometry lik = Lik(pot);
            if (lik != null)
                skupina.Children.Add(new GeometryDrawing(Copic(barva), null, lik));
            var slika = new DrawingImage(skupina);
            slika.Freeze();
            return slika;
        }

        private static Brush Copic(Color barva)
        {
            var c = new SolidColorBrush(barva);
            c.Freeze();
            return c;
        }

        private static Pen Pero(double debelina)
        {
            // Only the pen's width, caps and join matter here, because Lik uses the pen only for
            // GetWidenedPathGeometry; the black brush never shows. The round caps and joins give
            // rounded ends and corners to the stroked and cut parts.
            var p = new Pen(Brushes.Black, debelina)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            p.Freeze();
            return p;
        }
    }
}
