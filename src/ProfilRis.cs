/*
 * Draws a longitudinal terrain profile into model space of the active AutoCAD drawing, and marks
 * or unmarks curves as routes. Izrisi first gets the height-rod range from Obseg and KorakLetve.
 * It then stacks the table rows downward from the origin, maps chainage one-to-one onto X and
 * heights onto Y with exaggeration, and draws everything in one transaction on a locked document.
 * While Izrisi runs, the static fields _oznaka and _slogOzek are set. Dodaj uses _oznaka to tag
 * each new entity with a "PROFIL" xdata entry, and Besedilo uses _slogOzek to apply the narrow
 * width factor; both fields are cleared after the commit. OznaciTraso and OdstraniTraso link a
 * curve and its end labels through "TRASA" xdata entries, and shared helpers create layers, text
 * styles and linetypes when they are missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Galtalio
{
    /// <summary>Izris vzdolžnega profila terena (letev, teren, DMR, tabela, križanja, parcele)
    /// in označevanje tras v aktivni risbi.</summary>
    public static class ProfilRis
    {
        /// <summary>Sloji profila.</summary>
        public const string SlojTerena = "ZR-PROFIL-TEREN";
        public const string SlojTabele = "ZR-PROFIL-TABELA";
        public const string SlojMreze = "ZR-PROFIL-MREZA";
        public const string SlojTeksta = "ZR-PROFIL-TEKST";
        /// <summary>
        /// OznaciTraso gives this layer the route linetype through Sloj, and the route curve then
        /// takes colour, weight and linetype ByLayer.
        /// </summary>
        public const string SlojTrase = "ZR-PROFIL-TRASA";
        /// <summary>
        /// OdstraniTraso and Pocisti find route name labels only on this layer, and they compare
        /// the layer name case-insensitively.
        /// </summary>
        public const string SlojTraseTekst= "ZR-PROFIL-TRASA-TEKST";
        public const string SlojParcel = "ZR-PROFIL-PARCELE";   // katastrske meje + številčenje
        public const string SlojDmr = "ZR-PROFIL-DMR";           // linija digitalnega modela višin

        /// <summary>Barve in debeline črt.</summary>
        public const short BarvaDmr = 30;       // ACI 30, ločena od barve terena (3)
        /// <summary>
        /// Parcel frames and parcel texts are recoloured with this value through Pobarvaj, so they
        /// keep this colour even if the layer colour is later changed.
        /// </summary>
        public const short BarvaParcel = 6;
        /// <summary>
        /// Tanko is used for table, grid, text, crossing, parcel and route-label layers; Teren is
        /// used for the terrain layer; Trasa is used for the route layer.
        /// </summary>
        public const LineWeight Tanko = LineWeight.LineWeight005;
        public const LineWeight Teren = LineWeight.LineWeight020;
        public const LineWeight Trasa = LineWeight.LineWeight030;
        /// <summary>
        /// The route layer and the route label layer share this colour.
        /// </summary>
        public const short BarvaTrase = 6;                            // magenta
        public const string TipCrteTrase = "DASHDOT";
        /// <summary>
        /// The DMR line also uses this dashed linetype, on its own layer.
        /// </summary>
        public const string TipCrteKrizanj = "DASHED";

        /// <summary>Naslovi vrstic tabele.</summary>
        public const string NaslovNaziv = "NAZIV";
        public const string NaslovStacionaza = "STACIONAŽA";
        public const string NaslovKota = "KOTA TERENA [m nm.v.]";
        public const string NaslovDolzina = "DOLŽINA [m]";
        /// <summary>
        /// This row and the next are added to the table only when parcel segments are passed to
        /// Izrisi.
        /// </summary>
        public const string NaslovParcele = "PARCELE";
        public const string NaslovDolzinaParcele = "DOLŽINA PO PARCELI [m]";

        /// <summary>Ozek slog besedila za vrednosti (letev, kote, stacionaže) in njegov faktor širine.</summary>
        public const string SlogVrednosti = "ZR-KANAL";
        /// <summary>
        /// Besides being the width factor of the value style, this also multiplies d to give the
        /// rod width and the offset of the DMR label.
        /// </summary>
        public const double SirinaVrednosti = 0.6;

        /// <summary>Naziv profila, ki se med izrisom zapiše kot podatek "PROFIL" na vsak dodan predmet;
        /// nastavi se le znotraj Izrisi.</summary>
        private static string _oznaka;

        /// <summary>Slog, pri katerem Besedilo nastavi faktor širine SirinaVrednosti.</summary>
        private static ObjectId _slogOzek = ObjectId.Null;

        /// <summary>Kota kot niz z danim številom decimalk.</summary>
        public static string Kota(double v, int mest = 2)
        {
            // With mest 2 the pattern is "0.00", so 312.456 becomes "312.46". The invariant
            // culture keeps a dot as the decimal separator whatever the system locale is.
            return v.ToString("0." + new string('0', mest), CultureInfo.InvariantCulture);
        }

        /// <summary>Možni koraki letve.</summary>
        private static readonly double[] Koraki = { 0.5, 1, 2, 5, 10, 20, 50, 100 };

        /// <summary>Oznaka številke na letvi: pri koraku vsaj 1 m cela, sicer ena decimalka.</summary>
        public static string OznakaLetve(double z, double korak)
        {
            // The threshold sits just under 1 so that a step of 1 that carries rounding error
            // still counts as whole. With step 0.5 the label 312.5 keeps one decimal; with step 2
            // the label 314 shows none.
            return korak >= 0.999999999 ? Kota(z, 0) : Kota(z, 1);
        }

        /// <summary>Najmanjši korak letve, pri katerem ima razpon največ 8 razdelkov.</summary>
        public static double KorakLetve(double razpon)
        {
            // Steps are tried in ascending order and the first one giving at most 8 divisions
            // wins. For a span of 23: 0.5 gives 46, 1 gives 23, 2 gives 11.5, 5 gives 4.6, so the
            // result is 5.
            foreach (double k in Koraki)
                if (razpon / k <= 8) return k;
            // Spans over 800 fall back to the largest step, 100, and then produce more than 8
            // divisions.
            return Koraki[^1];
        }

        /// <summary>Spodnja meja, zgornja meja in korak letve z rezervo pod najnižjo točko,
        /// zaokroženo na cel korak.</summary>
        public static (double Min, double Max, double Korak) Obseg(double najnizja, double najvisja,
            double rezerva = 2)
        {
            // The span runs from the reserve below the lowest point to one metre above the
            // highest. Example: lowest 301.3, highest 312.8, reserve 2 gives 313.8 − 299.3 = 14.5;
            // steps 0.5 and 1 give too many divisions, and 2 gives 7.25, so the step is 2.
            double korak = KorakLetve(najvisja + 1 - (najnizja - rezerva));
            // Continuing the example: floor(299.3 / 2) × 2 = 298, so the lower limit lies on a
            // whole step below the reserve.
            double min = Math.Floor((najnizja - rezerva) / korak) * korak;
            // Half a step of headroom is added before rounding up: ceil((312.8 + 1) / 2) × 2 =
            // 314.
            double max = Math.Ceiling((najvisja + korak * 0.5) / korak) * korak;
            // This guarantees a positive range of at least one step even for degenerate input,
            // such as a highest value far below the lowest.
            if (max <= min + 1e-9) max = min + korak;
            return (min, max, korak);
        }

        /// <summary>Letev z opcijsko spodnjo/zgornjo koto — null = privzeto. Podana kota, ki ne
        /// pokrije terena, se razširi (z opozorilom); podana kota se ne zaokroži na korak.</summary>
        public static (double Min, double Max, double Korak) Obseg(double najnizja, double najvisja,
            double? zOd, double? zDo, IList<string>? opozorila)
        {
            // The default range is always computed, because it supplies whichever limit the caller
            // left null.
            var privzeto = Obseg(najnizja, najvisja);
            // With neither limit given, the fully step-aligned default is returned and no warnings
            // are added.
            if (zOd is null && zDo is null) return privzeto;

            // A given limit is used exactly as passed; only defaulted limits are later snapped to
            // the step.
            double min = zOd ?? privzeto.Min;
            double max = zDo ?? privzeto.Max;
            // A given lower limit above the lowest terrain point would cut the terrain off. It is
            // replaced by floor(lowest − 0.5), so 301.3 becomes 300, and a warning is recorded if
            // a list was passed.
            if (zOd is { } spodnja && min > najnizja)
            {
                opozorila?.Add($"Spodnja kota letve {Kota(spodnja)} je nad najnizjo koto terena ({Kota(najnizja)}); letev je razsirjena navzdol.");
                min = Math.Floor(najnizja - 0.5);
            }
            // In the same way, a given upper limit below the highest point is replaced by
            // ceil(highest + 0.5), so 312.8 becomes 314.
            if (zDo is { } zgornja && max < najvisja)
            {
                opozorila?.Add($"Zgornja kota letve {Kota(zgornja)} je pod najvisjo koto terena ({Kota(najvisja)}); letev je razsirjena navzgor.");
                max = Math.Ceiling(najvisja + 0.5);
            }
            // Given limits may be equal or inverted; in that case the range falls back to a
            // one-metre span above the lower limit.
            if (max <= min + 1e-9) max = min + 1;
            // The step is recomputed from the final span, without the extra metre that the default
            // range adds.
            double korak = KorakLetve(max - min);
            // Only limits that came from the defaults are snapped outward to the step. Given
            // limits stay as they are, even after widening. Example: zOd 300 and default max 314
            // give span 14 and step 2, and 300 stays unchanged.
            if (zOd is null) min = Math.Floor(min / korak) * korak;
            if (zDo is null) max = Math.Ceiling(max / korak) * korak;
            return (min, max, korak);
        }

        /// <summary>Izriše profil v aktivno risbo: letev, naslove, teren, DMR, kote, tabelo,
        /// križanja in parcele. Vrne število izrisanih terenskih točk.</summary>
        public static int Izrisi(IList<TockaProfila> tocke, Point3d izhodisce, NastavitveProfila n,
            IList<Krizanje>? krizanja = null, IList<OdsekParcele>? odseki = null,
            IList<string>? opozorila = null)
        {
            // With no active document, or fewer than two points, nothing is drawn and 0 is
            // returned.
            var dokument = Application.DocumentManager.MdiActiveDocument;
            if (dokument is null || tocke is null || tocke.Count < 2) return 0;
            // Only points with a terrain height decide the rod range, and at least two are needed.
            var zVisino = tocke.Where(t => t.ImaVisino).ToList();
            if (zVisino.Count < 2) return 0;

            // d is the base text height; almost every layout distance below is a multiple of it.
            double d = n.Visina, prevecanje = n.Prevecanje;
            // DMR points are used only when the setting enables them, and break points (Lomna) are
            // left out.
            var zDmr = n.Dmr ? tocke.Where(t => t.ImaDmr && !t.Lomna).ToList() : new List<TockaProfila>();

            double najnizja = zVisino.Min(t => t.Visina), najvisja = zVisino.Max(t => t.Visina);
            if (zDmr.Count > 0)
            {   // letev mora pokriti tudi DMR
                najnizja = Math.Min(najnizja, zDmr.Min(t => t.VisinaDmr));
                najvisja = Math.Max(najvisja, zDmr.Max(t => t.VisinaDmr));
            }
            // This may add warnings to opozorila when given rod limits have to be widened.
            var letev = Obseg(najnizja, najvisja, n.ZOd, n.ZDo, opozorila);
            // The last point's chainage is the horizontal extent; crossings and parcel segments
            // are clipped to it.
            double dolzina = tocke[^1].Stacionaza;   // vodoravni razpon profila

            // The table frame extends 20·d left of the origin to leave room for row titles, and
            // 3·d past the profile end.
            double leviRob = izhodisce.X - 20 * d, desniRob = izhodisce.X + dolzina + 3 * d;
            // The rod lies between 4.5·d and 4.5·d − w left of the origin, so it stays clear of
            // the reference-level symbol and the table's zero line.
            double x0 = izhodisce.X - 4.5 * d;     // začetek letve
            double w = SirinaVrednosti * d;

            // Rows are listed top to bottom. The chainage and elevation rows are taller because
            // their values are written vertically.
            var vrstice = new List<Vrstica>
            {
                new(NaslovNaziv, 2.8 * d),
                new(NaslovStacionaza, 4.8 * d),
                new(NaslovKota, 4.8 * d),
                new(NaslovDolzina, 2.8 * d),
            };
            if (odseki is not null && odseki.Count > 0)
            {
                // The parcel row height comes from the longest parcel number plus the longest
                // cadastral name. Each character is estimated at 0.62 × 0.9·d, plus 2.4·d of
                // margin, with at least 6·d. Example: d 2.5 and 12 characters give 16.74 + 6 =
                // 22.74.
                int znaki = odseki.Max(o => o.Stevilka.Length) + odseki.Max(o => o.Ko.Length);
                vrstice.Add(new(NaslovParcele, Math.Max(6 * d, znaki * 0.62 * 0.9 * d + 2.4 * d)));
                vrstice.Add(new(NaslovDolzinaParcele, 2.8 * d));
            }
            // The table hangs below the origin while the profile rises above it.
            double tokVrha = izhodisce.Y;
            // Each row gets its top at the previous row's bottom, so row edges are consecutive
            // with no gaps.
            foreach (var v in vrstice) { v.Vrh = tokVrha; tokVrha -= v.Visina; v.Dno = tokVrha; }
            // The lowest row bottom is the table's lower edge, used for the frame and the
            // zero-chainage line.
            double spodnjaTabele = tokVrha;

            // preslikava stacionaže/kote v koordinate risbe; spodnja kota letve leži na izhodišču
            double primerjalna = letev.Min;
            // Chainage maps one-to-one onto X from the origin; no horizontal scale is applied
            // here.
            Func<double, double> X = s => izhodisce.X + s;
            // The rod's lower limit maps onto the origin's Y, and heights are stretched by the
            // exaggeration. Example: prevecanje 10, z two metres above the lower limit gives Y =
            // origin.Y + 20.
            Func<double, double> Y = z => izhodisce.Y + (z - primerjalna) * prevecanje;

            // This counts drawn terrain points that have a height and are not break points,
            // whether or not their elevation labels are written.
            int izrisanih = 0;
            // This is set before any entity is added, so every Dodaj call during the drawing tags
            // its entity with "PROFIL".
            _oznaka = n.Naziv;
            // The document lock lets the drawing be changed from outside a command context; the
            // transaction groups all added entities into one commit.
            using (dokument.LockDocument())
            using (var tr = dokument.Database.TransactionManager.StartTransaction())
            {
                // Model space is opened for write once, and every helper appends to it.
                var ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(dokument.Database), OpenMode.ForWrite);
                var db = dokument.Database;
                // Sloj returns the layer name and, on existing layers, resets the lineweight while
                // keeping their colour.
                var slojTerena = Sloj(tr, db, SlojTerena, 3, Teren, null);
                var slojTabele = Sloj(tr, db, SlojTabele, 7, Tanko, null);
                var slojMreze = Sloj(tr, db, SlojMreze, 8, Tanko, null);
                var slojTeksta = Sloj(tr, db, SlojTeksta, 7, Tanko, null);

                // Titles use a full-width style, while values use the narrow style created with
                // SirinaVrednosti.
                var slogNaslovi = SlogBesedila(tr, db, "GALTALIO", "arialn.ttf", 1);
                var slogVrednosti = SlogBesedila(tr, db, SlogVrednosti, "romans.shx", SirinaVrednosti);
                // Storing the style id lets Besedilo recognise texts in the value style and set
                // their WidthFactor explicitly.
                _slogOzek = slogVrednosti;

                // The rod outline runs from the lower to the upper rod limit, mapped through Y.
                Okvir(tr, ms, slojMreze, x0, Y(letev.Min), x0 + w, Y(letev.Max));

                // izmenično zapolnjeni pasovi letve po pol koraka
                bool lihi = true;
                // Bands are half a step high, and only every other band is filled. The 1e-9
                // tolerance stops a sliver band caused by floating-point build-up. Example: 298 to
                // 314 with step 2 fills 298–299, 300–301 and so on.
                for (double z = letev.Min; z < letev.Max - 1e-9; z += letev.Korak / 2)
                {
                    // When given limits are not a multiple of half a step apart, the last band is
                    // clipped to the rod top.
                    double z2 = Math.Min(z + letev.Korak / 2, letev.Max);
                    if (lihi) Polje(tr, ms, slojMreze, x0, Y(z), x0 + w, Y(z2));
                    lihi = !lihi;
                }
                // številke letve na vsakem celem koraku
                for (double z = letev.Min + letev.Korak; z <= letev.Max + 1e-9; z += letev.Korak)
                    Besedilo(tr, ms, slojTeksta, slogVrednosti, OznakaLetve(z, letev.Korak),
                        new Point3d(x0 - 0.9 * d, Y(z), 0), d, 0, TextHorizontalMode.TextRight, TextVerticalMode.TextVerticalMid);

                // The reference level is the rod's lower limit, which is the elevation mapped onto
                // the origin's Y. Its symbol stands at the top of the table, left of the origin.
                Primerjalna(tr, ms, slojTabele, slojTeksta, slogVrednosti, primerjalna,
                    izhodisce.X - 1.9 * d, izhodisce.Y, d);

                // Title lines are the name, the label and an optional trimmed note. They are
                // written downward from the rod top at the left table edge, 1.9·d apart.
                var naslovi = new List<string> { n.Naziv, n.Oznaka };
                if (!string.IsNullOrWhiteSpace(n.Opomba)) naslovi.Add(n.Opomba.Trim());
                double yNaslov = Y(letev.Max);
                foreach (string t in naslovi)
                {
                    Besedilo(tr, ms, slojTeksta, slogVrednosti, t, new Point3d(leviRob,
                        yNaslov - 1.2 * d, 0), 1.2 * d);
                    yNaslov -= 1.9 * d;
                }

                // Terrain is drawn as one polyline per continuous run; points without a height
                // split the line. Break points stay in these runs, unlike in the DMR runs.
                foreach (var kos in Kosi(tocke))
                {
                    var pl = new Polyline();
                    pl.Layer = slojTerena;
                    for (int i = 0; i < kos.Count; i++)
                        pl.AddVertexAt(i, new Point2d(X(kos[i].Stacionaza), Y(kos[i].Visina)), 0, 0, 0);
                    Dodaj(tr, ms, pl);
                }

                // The DMR line needs at least two usable points; with fewer, neither its layer nor
                // its label is created.
                if (zDmr.Count >= 2)
                {
                    string layerDmr = Sloj(tr, db, SlojDmr, BarvaDmr, LineWeight.LineWeight013, null);
                    var (tipDmr, dolgaCrt) = TipCrte(tr, db, TipCrteKrizanj);
                    // The linetype scale makes one dash pattern span 0.01 × MeriloH drawing units.
                    // Example: MeriloH 1000 and pattern length 0.5 give scale 20, so a pattern of
                    // 10 units. A missing linetype has length 0 and keeps scale 1.
                    double meriloCrt = dolgaCrt > 1e-9 ? Math.Max(0.01, 0.01 * n.MeriloH / dolgaCrt) : 1;
                    TockaProfila? zadnja = null;

                    foreach (var kos in KosiDmr(tocke))
                    {
                        var pl = new Polyline();
                        pl.Layer = layerDmr;
                        pl.LinetypeScale = meriloCrt;
                        // If the linetype cannot be assigned, the failure is ignored and the
                        // polyline keeps its default linetype.
                        try { pl.Linetype = tipDmr; } catch (Autodesk.AutoCAD.Runtime.Exception) { }
                        for (int i = 0; i < kos.Count; i++)
                            pl.AddVertexAt(i, new Point2d(X(kos[i].Stacionaza), Y(kos[i].VisinaDmr)), 0, 0, 0);
                        Dodaj(tr, ms, pl);
                        // The last point of the last run is where the "DMR" label goes, offset to
                        // the right of it.
                        zadnja = kos[^1];
                    }
                    if (zadnja is not null)  // oznaka na zadnji točki DMR
                        Besedilo(tr, ms, layerDmr, slogVrednosti, "DMR", new Point3d(X(zadnja.Stacionaza)
                            + SirinaVrednosti * d, Y(zadnja.VisinaDmr), 0), 0.8 * d, 0,
                            TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid);
                }

                // Labels whose estimated box would crowd the previous one are skipped. The dot is
                // still drawn for every point.
                double konecZadnjeKote = double.NegativeInfinity;   // desni rob zadnje izpisane kote
                foreach (TockaProfila t in tocke)
                {
                    if (!t.ImaVisino || t.Lomna) continue;
                    // The counter rises for every drawn height point, even when KoteNaTerenu is
                    // off.
                    izrisanih++;
                    if (n.KoteNaTerenu)
                    {
                        double x = X(t.Stacionaza), y = Y(t.Visina);
                        Pika(tr, ms, slojTerena, x, y, 0.22 * d);
                        string niz = Kota(t.Visina);
                        // The width estimate uses 0.62·d per character, although the label is
                        // drawn at height 0.9·d.
                        double sirina = niz.Length * 0.62 * d;   // ocena širine besedila
                        // A label needs a gap of 0.4·d after the previous label's end. Example
                        // with d 1: a label "312.46" at x 10 ends at 14.07, so a point at x 14
                        // gets no label and one at x 15 does.
                        if (x > konecZadnjeKote + 0.4 * d)
                        {
                            Besedilo(tr, ms, slojTeksta, slogVrednosti, niz,
                                new Point3d(x + 0.35 * d, y + 0.5 * d, 0), 0.9 * d, 0,
                                TextHorizontalMode.TextLeft, TextVerticalMode.TextBase);
                            konecZadnjeKote = x + 0.35 * d + sirina;
                        }
                    }
                }

                // Chainage nodes drive the vertical grid lines, the names, the chainage values and
                // the segment lengths.
                var vozli = tocke.Where(t => t.JeStacionaza).ToList();
                // Lines through the table run from the bottom of the name row to the bottom of the
                // length row, so the name row itself is not crossed.
                var vrhVrstice = vrstice[0];
                var dnoVrstice = vrstice[3];

                // navpične črte stacionaž od terena do tabele in skozi tabelo
                foreach (TockaProfila t in vozli)
                {
                    // Nodes without a height use the origin's Y, so no line is drawn above the
                    // table for them.
                    double yTerena = t.ImaVisino ? Y(t.Visina) : izhodisce.Y;
                    // A line is drawn only when the terrain is above the origin, that is, above
                    // the rod's lower limit.
                    if (yTerena > izhodisce.Y + 1e-9)
                        Crta(tr, ms, slojMreze, new Point3d(X(t.Stacionaza), yTerena, 0),
                            new Point3d(X(t.Stacionaza), izhodisce.Y, 0));
                    Crta(tr, ms, slojMreze, new Point3d(X(t.Stacionaza), vrhVrstice.Dno, 0),
                        new Point3d(X(t.Stacionaza), dnoVrstice.Dno, 0));
                }

                // Points that are neither nodes nor break points get only a short tick across the
                // elevation row.
                var vrsticaKote = vrstice[2];
                foreach (TockaProfila t in tocke)
                {
                    if (t.JeStacionaza || t.Lomna) continue;
                    Crta(tr, ms, slojTabele, new Point3d(X(t.Stacionaza), vrsticaKote.Vrh, 0),
                        new Point3d(X(t.Stacionaza), vrsticaKote.Dno, 0));
                }

                // Node names are centred horizontally and vertically in the first row.
                foreach (TockaProfila t in vozli)
                    Besedilo(tr, ms, slojTeksta, slogVrednosti, t.Naziv,
                        new Point3d(X(t.Stacionaza), vrstice[0].Sredina, 0), d, 0,
                        TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid);

                // Chainage values are written vertically in the second row, just right of each
                // node's line.
                foreach (TockaProfila t in vozli)
                    Navpicno(tr, ms, slojTeksta, slogVrednosti, Kota(t.Stacionaza), X(t.Stacionaza), vrstice[1], d);

                // Every height point that is not a break point gets its elevation written
                // vertically in the elevation row, whatever the overlap check above decided.
                foreach (TockaProfila t in tocke)
                {
                    if (!t.ImaVisino || t.Lomna) continue;
                    Navpicno(tr, ms, slojTeksta, slogVrednosti, Kota(t.Visina), X(t.Stacionaza), vrsticaKote, d);
                }

                // Segment lengths are written between consecutive nodes. Example: nodes at 0 and
                // 25.4 give "25.40", centred at chainage 12.7.
                for (int i = 1; i < vozli.Count; i++)
                {
                    double od = vozli[i - 1].Stacionaza, doS = vozli[i].Stacionaza;
                    Besedilo(tr, ms, slojTeksta, slogVrednosti, Kota(doS - od),
                        new Point3d(X((od + doS) / 2), vrstice[3].Sredina, 0), 0.9 * d, 0,
                        TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid);
                }

                if (krizanja is not null && krizanja.Count > 0)
                {
                    // This layer uses a fixed name and white/black (ACI 7); each line is then
                    // recoloured with the crossing's own colour.
                    string slojKrizanj = Sloj(tr, db, "ZR-PROFIL-KRIZANJA", 7, Tanko, null);
                    var (tipKrizanj, dolgaKrizanj) = TipCrte(tr, db, TipCrteKrizanj);
                    // This uses the same pattern-scaling rule as the DMR line.
                    double meriloKrizanj = dolgaKrizanj > 1e-9 ? Math.Max(0.01, 0.01 * n.MeriloH / dolgaKrizanj) : 1;
                    foreach (Krizanje k in krizanja)
                    {
                        // Crossings outside 0 to the profile length, beyond a 1e-6 tolerance, are
                        // skipped.
                        if (k.Stacionaza < -1e-6 || k.Stacionaza > dolzina + 1e-6) continue;
                        double xk = X(k.Stacionaza);
                        // VisinaNa returns NaN inside terrain gaps or outside the terrain; the
                        // line then ends at the rod top.
                        double zk = VisinaNa(tocke, k.Stacionaza);
                        // Otherwise the line ends 4·d above the terrain, capped at 4·d above the
                        // rod top. Example: terrain Y 130, rod top 140 and d 2 give min(138, 148)
                        // = 138.
                        double vrh = double.IsNaN(zk) ? Y(letev.Max) : Math.Min(Y(zk) + 4 * d, Y(letev.Max) + 4 * d);
                        var crta = new Line(new Point3d(xk, izhodisce.Y, 0), new Point3d(xk, vrh, 0));
                        crta.Layer = slojKrizanj;
                        // The colour is applied only when it is an ACI index from 1 to 255;
                        // otherwise the layer colour stays.
                        Pobarvaj(crta, k.Barva);
                        crta.LinetypeScale = meriloKrizanj;
                        try { crta.Linetype = tipKrizanj; } catch (Autodesk.AutoCAD.Runtime.Exception) { }
                        Dodaj(tr, ms, crta);

                        // The label falls back to the crossing type; when both are blank, no label
                        // is written.
                        string napis = !string.IsNullOrWhiteSpace(k.Napis) ? k.Napis : k.Vrsta ?? "";
                        if (!string.IsNullOrWhiteSpace(napis))
                            Pobarvaj(Besedilo(tr, ms, slojKrizanj, slogVrednosti, napis,
                                new Point3d(xk + 1.05 * d, vrh + 0.9 * d, 0), d, Math.PI / 2), k.Barva);
                    }
                }

                if (odseki is not null && odseki.Count > 0)
                {
                    // The parcel rows are the last two, because they are added last when segments
                    // exist.
                    var vrsticaParcel = vrstice[^2];
                    var vrsticaDolzin = vrstice[^1];
                    string slojParcel = Sloj(tr, db, SlojParcel, BarvaParcel, Tanko, null);
                    foreach (OdsekParcele o in odseki)
                    {
                        // Segments are clipped to the profile; ones that end up with no width are
                        // skipped.
                        double xa = X(Math.Max(o.Od, 0));
                        double xb = X(Math.Min(o.Do, dolzina));
                        if (xb - xa < 1e-9) continue;
                        short barva = BarvaParcel;

                        // The frame encloses the segment only within the parcel row.
                        var okvir = new Polyline();
                        okvir.Layer = slojParcel;
                        okvir.Closed = true;
                        okvir.AddVertexAt(0, new Point2d(xa, vrsticaParcel.Dno), 0, 0, 0);
                        okvir.AddVertexAt(1, new Point2d(xb, vrsticaParcel.Dno), 0, 0, 0);
                        okvir.AddVertexAt(2, new Point2d(xb, vrsticaParcel.Vrh), 0, 0, 0);
                        okvir.AddVertexAt(3, new Point2d(xa, vrsticaParcel.Vrh), 0, 0, 0);
                        Pobarvaj(okvir, barva);
                        Dodaj(tr, ms, okvir);

                        // Both parcel texts are rotated 90° and placed just inside the segment's
                        // left edge.
                        double xt = xa + 1.05 * 0.9 * d;
                        // The cadastral name is right-aligned 0.4·d below the row top, so it ends
                        // near the top. The number starts 0.4·d above the row bottom.
                        if (!string.IsNullOrEmpty(o.Ko))
                            Pobarvaj(Besedilo(tr, ms, slojParcel, slogVrednosti, o.Ko,
                                new Point3d(xt, vrsticaParcel.Vrh - 0.4 * d, 0), 0.9 * d, Math.PI / 2,
                                TextHorizontalMode.TextRight, TextVerticalMode.TextBase), barva);
                        if (!string.IsNullOrEmpty(o.Stevilka))
                            Pobarvaj(Besedilo(tr, ms, slojParcel, slogVrednosti, o.Stevilka,
                                new Point3d(xt, vrsticaParcel.Dno + 0.4 * d, 0), 0.9 * d, Math.PI / 2), barva);

                        // A tick at the segment's right end separates lengths in the length row.
                        Crta(tr, ms, slojTabele, new Point3d(xb, vrsticaDolzin.Vrh, 0),
                            new Point3d(xb, vrsticaDolzin.Dno, 0));
                        // The written value is the segment's stored Dolzina, not the clipped width
                        // drawn here.
                        Pobarvaj(Besedilo(tr, ms, slojParcel, slogVrednosti, Kota(o.Dolzina),
                            new Point3d((xa + xb) / 2, vrsticaDolzin.Sredina, 0), 0.9 * d, 0,
                            TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid), barva);
                    }
                }

                // tabela: okvir, vrstice in njihovi naslovi
                Okvir(tr, ms, slojTabele, leviRob, spodnjaTabele, desniRob, izhodisce.Y);
                // Row dividers span the whole frame, and each title sits 1.2·d inside the left
                // edge.
                foreach (var v in vrstice)
                {
                    Crta(tr, ms, slojTabele, new Point3d(leviRob, v.Dno, 0), new Point3d(desniRob, v.Dno, 0));
                    Besedilo(tr, ms, slojTeksta, slogNaslovi, v.Naslov,
                        new Point3d(leviRob + 1.2 * d, v.Sredina, 0), d, 0,
                        TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid);
                }
                // This line marks chainage zero through every row except the name row.
                Crta(tr, ms, slojTabele, new Point3d(izhodisce.X, spodnjaTabele, 0),
                    new Point3d(izhodisce.X, vrhVrstice.Dno, 0));

                // If an exception escapes before this point, disposing the transaction discards
                // everything drawn.
                tr.Commit();
            }

            // Clearing these fields keeps later Besedilo and Dodaj calls, such as those from
            // OznaciTraso, from tagging "PROFIL" or applying the narrow width.
            _oznaka = null;
            _slogOzek = ObjectId.Null;

            // The regeneration makes the new entities show up in the drawing.
            dokument.Editor.Regen();
            return izrisanih;
        }

        /// <summary>Označi izbrano krivuljo kot traso: sloj, tip črte in podatek "TRASA",
        /// ime trase pa izpiše ob obeh koncih (prejšnje oznake ob koncih se pobrišejo).</summary>
        public static bool OznaciTraso(ObjectId id, NastavitveProfila n, string? staroIme = null)
        {
            var dokument = Application.DocumentManager.MdiActiveDocument;
            // A missing document or a null id returns false without touching the drawing.
            if (dokument is null || id.IsNull) return false;
            double d = n.Visina;

            using (dokument.LockDocument())
            using (var tr = dokument.Database.TransactionManager.StartTransaction())
            {
                var db = dokument.Database;
                // If the object is not a curve, the transaction is aborted and false is returned.
                var krivulja = tr.GetObject(id, OpenMode.ForWrite) as Curve;
                if (krivulja is null) { tr.Abort(); return false; }

                // The route linetype is loaded first so that Sloj can assign it to the route
                // layer.
                var (tipCrte, dolgaCrt) = TipCrte(tr, db, TipCrteTrase);
                var layerTrase = Sloj(tr, db, SlojTrase, BarvaTrase, Trasa, tipCrte);
                var layerBesedila = Sloj(tr, db, SlojTraseTekst, BarvaTrase, Tanko, null);
                // The labels use the "GALTALIO" style if it exists, otherwise the drawing's
                // current style.
                var slog = SlogBesedila(tr, db);

                krivulja.Layer = layerTrase;
                // Colour index 256 means ByLayer, so the curve shows the route layer's colour.
                krivulja.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
                krivulja.LineWeight = LineWeight.ByLayer;
                try { krivulja.Linetype = "ByLayer"; } catch (Autodesk.AutoCAD.Runtime.Exception) { }
                // The linetype scale is set only when a real pattern was found; otherwise the
                // curve keeps its current scale.
                if (dolgaCrt > 1e-9)
                    krivulja.LinetypeScale = Math.Max(0.01, 0.01 * n.MeriloH / dolgaCrt);
                // The curve is tagged with the route name so that OdstraniTraso can later find its
                // labels.
                Podatki(tr, db, krivulja, "TRASA", n.Naziv);

                // The two label positions lie 2.5·d beyond the start and the end, along the
                // curve's direction there.
                var koti = new[] { Ob(krivulja, true, 2.5 * d), Ob(krivulja, false, 2.5 * d) };
                // Old labels are removed if they carry the old or the new name, or if they lie
                // within 1.5·d of a new position, so marking a curve again does not duplicate
                // labels.
                Pocisti(tr, db, layerBesedila, koti, 1.5 * d,
                    new[] { staroIme, n.Naziv });

                var ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                foreach (var k in koti)
                {
                    var bes = Besedilo(tr, ms, layerBesedila, slog, n.Naziv,
                        k, d, 0, TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid);
                    // Each label is tagged with the same route name as the curve.
                    Podatki(tr, db, bes, "TRASA", n.Naziv);
                }

                tr.Commit();
            }

            dokument.Editor.Regen();
            return true;
        }

        /// <summary>Odstrani oznako trase: pobriše besedila na sloju imen tras s podatkom "TRASA"
        /// enakim <paramref name="naziv"/>, krivuljo pa izbriše ali ji odstrani podatke.</summary>
        public static bool OdstraniTraso(ObjectId id, string? naziv, bool izbrisi)
        {
            var dokument = Application.DocumentManager.MdiActiveDocument;
            // Without a name nothing is searched, and false is returned.
            if (dokument is null || string.IsNullOrEmpty(naziv)) return false;
            bool odstranjeno = false;

            using (dokument.LockDocument())
            using (var tr = dokument.Database.TransactionManager.StartTransaction())
            {
                var db = dokument.Database;
                var ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                // The whole of model space is scanned; only single-line texts on the route label
                // layer are looked at.
                foreach (ObjectId oid in ms)
                {
                    if (tr.GetObject(oid, OpenMode.ForRead) is not DBText bes) continue;
                    if (bes.IsErased || !string.Equals(bes.Layer, SlojTraseTekst,
                            StringComparison.OrdinalIgnoreCase)) continue;
                    // Texts match only when their "TRASA" value equals the name exactly, with case
                    // counting.
                    if (!Krizanja.Podatki(bes).TryGetValue("TRASA", out string? ime)
                        || !string.Equals(ime, naziv, StringComparison.Ordinal)) continue;
                    bes.UpgradeOpen();
                    bes.Erase();
                    odstranjeno = true;
                }

                // A null or erased id skips the curve step, so removing only the labels is
                // possible.
                if (!id.IsNull && !id.IsErased && tr.GetObject(id, OpenMode.ForWrite) is Curve krivulja)
                {
                    if (izbrisi) krivulja.Erase();
                    else
                    {   // samo ime aplikacije brez vrednosti odstrani njene podatke
                        try
                        {
                            krivulja.XData = new ResultBuffer(
                                new TypedValue((int)DxfCode.ExtendedDataRegAppName, "GALTALIO"));
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception) { }
                    }
                    // Handling a curve counts as a removal even when clearing its xdata failed.
                    odstranjeno = true;
                }

                tr.Commit();
            }

            dokument.Editor.Regen();
            // The result is false only when neither a label nor a curve was handled.
            return odstranjeno;
        }

        /// <summary>Točka za <paramref name="odmik"/> pred začetkom ali za koncem krivulje,
        /// v smeri krivulje na tem koncu.</summary>
        private static Point3d Ob(Curve krivulja, bool zacetek, double odmik)
        {
            // The total curve length comes from the distance at the end parameter.
            double dolzina = krivulja.GetDistanceAtParameter(krivulja.EndParam);
            // The sampling distance is 10% of the length, at most 1 and at least 1e-6. Example:
            // length 4 gives 0.4, length 50 gives 1.
            double korak = Math.Max(1e-6, Math.Min(1.0, dolzina * 0.1));   // blizu konca, ne na njem
            Point3d blizu, na;
            if (zacetek)
            {
                blizu = krivulja.GetPointAtDist(Math.Min(korak, dolzina));
                na = krivulja.StartPoint;
            }
            else
            {
                blizu = krivulja.GetPointAtDist(Math.Max(dolzina - korak, 0));
                na = krivulja.EndPoint;
            }
            // The vector points outward from the curve at that end, so the offset goes past the
            // end.
            Vector3d smer = na - blizu;
            // A zero-length direction falls back to the X axis, which avoids normalising a zero
            // vector.
            smer = smer.Length < 1e-9 ? Vector3d.XAxis : smer.GetNormal();
            return na + smer * odmik;
        }

        /// <summary>Pobriše besedila na sloju <paramref name="sloj"/>, ki nosijo podatek "TRASA"
        /// z enim od <paramref name="imena"/> ali ležijo v dosegu katerega od <paramref name="mesta"/>.</summary>
        private static void Pocisti(Transaction tr, Database db, string sloj,
            IList<Point3d> mesta, double doseg, IList<string> imena)
        {
            // Any AutoCAD error during cleanup is swallowed, which leaves further texts unchecked.
            try
            {
                // The old name may be null; null or empty names are dropped so they cannot match.
                var znani = (imena ?? Array.Empty<string>()).Where(i => !string.IsNullOrEmpty(i)).ToList();
                var ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId oid in ms)
                {
                    if (tr.GetObject(oid, OpenMode.ForRead) is not DBText bes) continue;
                    if (bes.IsErased || !string.Equals(bes.Layer, sloj,
                            StringComparison.OrdinalIgnoreCase)) continue;

                    bool brisi = Krizanja.Podatki(bes).TryGetValue("TRASA", out string? ime)
                              && znani.Contains(ime, StringComparer.Ordinal);
                    if (!brisi)
                    {   // poravnana besedila imajo mesto v AlignmentPoint, ostala v Position
                        // An AlignmentPoint at the origin is taken as unset, and Position is used
                        // instead.
                        var kje = bes.AlignmentPoint.DistanceTo(Point3d.Origin) > 1e-9
                            ? bes.AlignmentPoint : bes.Position;
                        // A text within the reach distance of either end position counts as an old
                        // label, whatever its data says.
                        brisi = mesta.Any(m => m.DistanceTo(kje) <= doseg);
                    }
                    if (!brisi) continue;
                    bes.UpgradeOpen();
                    bes.Erase();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }

        /// <summary>Zapiše podatke aplikacije "GALTALIO" (vir in <c>kljuc=vrednost</c>) na predmet;
        /// aplikacijo po potrebi registrira.</summary>
        private static void Podatki(Transaction tr, Database db, Entity ent,
            string kljuc, string vrednost)
        {
            // Without a value nothing is written, and any xdata already on the entity is kept.
            if (ent is null || string.IsNullOrEmpty(vrednost)) return;
            try
            {
                // An xdata application name must be registered in the drawing before use, so it is
                // added once when missing.
                var aplikacije = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                if (!aplikacije.Has("GALTALIO"))
                {
                    aplikacije.UpgradeOpen();
                    var novaAplikacija = new RegAppTableRecord { Name = "GALTALIO" };
                    aplikacije.Add(novaAplikacija);
                    tr.AddNewlyCreatedDBObject(novaAplikacija, true);
                }

                // The assignment replaces all "GALTALIO" data on the entity with just the source and
                // this one key.
                ent.XData = new ResultBuffer(
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, "GALTALIO"),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, "VIR=GALTALIO"),
                    new TypedValue((int)DxfCode.ExtendedDataAsciiString, kljuc + "=" + vrednost));
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }

        /// <summary>Vrne (ime, dolžino vzorca) tipa črte; manjkajoči tip se poskusi naložiti iz
        /// standardnih .lin datotek, sicer se vrne "Continuous".</summary>
        private static (string Ime, double Dolg) TipCrte(Transaction tr, Database db, string ime)
        {
            // The table is read first; loading happens only when the linetype is not defined yet.
            var tipiCrt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            if (!tipiCrt.Has(ime))
            {
                // The files are tried in order, and the first successful load stops the loop.
                foreach (string datoteka in new[] { "acadiso.lin", "acad.lin", "iso.lin", "default.lin" })
                {
                    try { db.LoadLineTypeFile(ime, datoteka); break; }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { }
                }
                // The table is read again after loading so that Has sees the new record.
                tipiCrt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            }
            // A pattern length of 0 tells callers to keep linetype scale 1 or leave it unchanged.
            if (!tipiCrt.Has(ime)) return ("Continuous", 0);

            var lrec = (LinetypeTableRecord)tr.GetObject(tipiCrt[ime], OpenMode.ForRead);
            return (ime, lrec.PatternLength);
        }

        /// <summary>Sloj: ustvari ga z barvo, obstoječemu pa nastavi debelino in (če je podan)
        /// tip črte.</summary>
        private static string Sloj(Transaction tr, Database db, string ime, short barva,
            LineWeight debelina, string? tipCrte = null)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            LayerTableRecord lrec;
            // An existing layer keeps its colour; only new layers get barva.
            if (lt.Has(ime))
            {
                lrec = (LayerTableRecord)tr.GetObject(lt[ime], OpenMode.ForWrite);
            }
            else
            {
                // The table is upgraded to write only when a new record has to be added.
                if (!lt.IsWriteEnabled) lt.UpgradeOpen();
                lrec = new LayerTableRecord { Name = ime, Color = Color.FromColorIndex(ColorMethod.ByAci, barva) };
                lt.Add(lrec);
                tr.AddNewlyCreatedDBObject(lrec, true);
            }
            // The lineweight is overwritten on every call, including on existing layers.
            lrec.LineWeight = debelina;
            // The linetype is assigned only when it is defined; otherwise the layer keeps its
            // current one.
            if (!string.IsNullOrEmpty(tipCrte))
            {
                try
                {
                    var tipiCrt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                    if (tipiCrt.Has(tipCrte))
                        lrec.LinetypeObjectId = tipiCrt[tipCrte];
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { }
            }
            // Returning the name lets callers assign it straight to Entity.Layer.
            return ime;
        }

        /// <summary>Linearno interpolirana kota terena na stacionaži; NaN, kjer terena ni.</summary>
        public static double VisinaNa(IList<TockaProfila> tocke, double stacionaza)
        {
            TockaProfila? prej = null;
            foreach (TockaProfila t in tocke)
            {
                // A point without a height resets the previous point, so interpolation never
                // bridges a gap.
                if (!t.ImaVisino) { prej = null; continue; }
                if (Math.Abs(t.Stacionaza - stacionaza) < 1e-9) return t.Visina;
                // Interpolation runs between the previous and the current point. Example: (10,
                // 300) and (20, 310) at chainage 13 give f 0.3 and height 303.
                if (prej is not null && prej.Stacionaza <= stacionaza && stacionaza <= t.Stacionaza)
                {
                    double odsek = t.Stacionaza - prej.Stacionaza;
                    // Two points with the same chainage would divide by zero, so the later height
                    // is returned.
                    if (odsek < 1e-12) return t.Visina;   // dvojna stacionaža
                    double f = (stacionaza - prej.Stacionaza) / odsek;
                    return prej.Visina + (t.Visina - prej.Visina) * f;
                }
                prej = t;
            }
            // NaN comes back before the first point, after the last, and inside gaps.
            return double.NaN;
        }

        /// <summary>Zaporedni kosi točk z DMR (lomne točke se preskočijo); vsak kos ima vsaj dve točki.</summary>
        private static List<List<TockaProfila>> KosiDmr(IList<TockaProfila> tocke)
        {
            var kosi = new List<List<TockaProfila>>();
            List<TockaProfila>? kos = null;
            foreach (TockaProfila t in tocke)
            {
                // Break points are skipped without splitting the run, unlike points without DMR.
                if (t.Lomna) continue;
                if (!t.ImaDmr) { kos = null; continue; }
                if (kos is null) { kos = new List<TockaProfila>(); kosi.Add(kos); }
                kos.Add(t);
            }
            // Runs with a single point are dropped, because a polyline needs two vertices.
            return kosi.Where(k => k.Count >= 2).ToList();
        }

        /// <summary>Zaporedni kosi točk s koto terena; vsak kos ima vsaj dve točki.</summary>
        private static List<List<TockaProfila>> Kosi(IList<TockaProfila> tocke)
        {
            var kosi = new List<List<TockaProfila>>();
            List<TockaProfila>? kos = null;
            foreach (TockaProfila t in tocke)
            {
                // A point without a height ends the current run; the next height point starts a
                // new one.
                if (!t.ImaVisino) { kos = null; continue; }
                if (kos is null) { kos = new List<TockaProfila>(); kosi.Add(kos); }
                kos.Add(t);
            }
            // Single-point runs are dropped, so an isolated height point gets no terrain line.
            return kosi.Where(k => k.Count >= 2).ToList();
        }

        /// <summary>Navpično besedilo v vrstici tabele ob x.</summary>
        private static void Navpicno(Transaction tr, BlockTableRecord ms, string sloj,
            ObjectId slog, string niz, double x, Vrstica vr, double d)
        {
            // The text is rotated 90° and centred in the row. Its glyphs extend toward −X from a
            // baseline 1.05·v right of x, so the text sits just right of the line at x.
            double v = 0.9 * d;
            Besedilo(tr, ms, sloj, slog, niz, new Point3d(x + 1.05 * v, vr.Sredina, 0),
                v, Math.PI / 2, TextHorizontalMode.TextCenter,
                TextVerticalMode.TextBase);
        }

        /// <summary>Znak primerjalne kote (trikotnik s konico v točki x,y) z vrednostjo
        /// <paramref name="kota"/> nad njim.</summary>
        private static void Primerjalna(Transaction tr, BlockTableRecord ms, string slojCrt,
            string slojTeksta, ObjectId slog, double kota,
            double x, double y, double d)
        {
            // The triangle is 1.6·d wide and 0.9·d high.
            double sirina = 0.8 * d;
            double vrh = y + 0.9 * d;
            // The outline's tip is at (x, y), so the symbol points down at the reference line.
            var pl = new Polyline();
            pl.Layer = slojCrt;
            pl.Closed = true;
            pl.AddVertexAt(0, new Point2d(x, y), 0, 0, 0);
            pl.AddVertexAt(1, new Point2d(x - sirina, vrh), 0, 0, 0);
            pl.AddVertexAt(2, new Point2d(x + sirina, vrh), 0, 0, 0);
            Dodaj(tr, ms, pl);
            Crta(tr, ms, slojCrt, new Point3d(x, y, 0), new Point3d(x, vrh, 0));

            // A Solid with a repeated fourth point is a filled triangle; this one fills the right
            // half of the symbol.
            var trikotnik = new Solid(new Point3d(x, y, 0), new Point3d(x, vrh, 0),
                new Point3d(x + sirina, vrh, 0), new Point3d(x + sirina, vrh, 0));
            trikotnik.Layer = slojCrt;
            Dodaj(tr, ms, trikotnik);
            // The elevation value stands 0.4·d above the symbol's top edge.
            Besedilo(tr, ms, slojTeksta, slog, Kota(kota), new Point3d(x, vrh + 0.4 * d, 0), d, 0,
                TextHorizontalMode.TextCenter, TextVerticalMode.TextBase);
        }

        /// <summary>Najde ali ustvari slog besedila s pisavo in faktorjem širine; ob napaki
        /// vrne trenutni slog risbe.</summary>
        private static ObjectId SlogBesedila(Transaction tr, Database db, string ime,
            string pisava, double sirina)
        {
            try
            {
                var tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                // An existing style is returned unchanged, even when its font or width differs
                // from the ones requested.
                if (tst.Has(ime)) return tst[ime];

                if (!tst.IsWriteEnabled) tst.UpgradeOpen();
                var novSlog = new TextStyleTableRecord { Name = ime, FileName = pisava, XScale = sirina };
                // Add returns the new record's id, which is what callers store.
                var id = tst.Add(novSlog);
                tr.AddNewlyCreatedDBObject(novSlog, true);
                return id;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }

            // On any AutoCAD error the drawing's current text style is used instead.
            return db.Textstyle;
        }

        /// <summary>Slog "GALTALIO", če obstaja, sicer trenutni slog risbe.</summary>
        private static ObjectId SlogBesedila(Transaction tr, Database db)
        {
            try
            {
                var tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                // An existing "GALTALIO" style is reused; it is never created here.
                if (tst.Has("GALTALIO")) return tst["GALTALIO"];
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
            return db.Textstyle;
        }

        /// <summary>
        /// Creates a single-line text and adds it through Dodaj, so it is tagged during profile
        /// drawing. It returns the text so callers can recolour it or attach data.
        /// </summary>
        private static DBText Besedilo(Transaction tr, BlockTableRecord ms, string sloj,
            ObjectId slog, string niz, Point3d kje, double visina, double kot = 0,
            TextHorizontalMode vodoravno = TextHorizontalMode.TextLeft,
            TextVerticalMode navpicno = TextVerticalMode.TextBase)
        {
            var bes = new DBText();
            bes.Layer = sloj;
            // A null string becomes empty text rather than failing.
            bes.TextString = niz ?? "";
            bes.Height = visina;
            bes.Rotation = kot;
            bes.Position = kje;
            if (!slog.IsNull) bes.TextStyleId = slog;
            // Texts in the narrow value style get the width factor set explicitly here.
            if (!slog.IsNull && slog == _slogOzek) bes.WidthFactor = SirinaVrednosti;
            // Left/baseline text is placed by Position alone; any other alignment also needs
            // AlignmentPoint set to the same point.
            if (vodoravno != TextHorizontalMode.TextLeft || navpicno != TextVerticalMode.TextBase)
            {
                bes.HorizontalMode = vodoravno;
                bes.VerticalMode = navpicno;
                bes.AlignmentPoint = kje;
            }
            Dodaj(tr, ms, bes);
            return bes;
        }

        /// <summary>Predmetu nastavi barvo ACI (1–255), sicer ga pusti.</summary>
        private static void Pobarvaj(Entity? ent, short barva)
        {
            // Zero, negative or out-of-range values leave the entity ByLayer.
            if (ent is null || barva <= 0 || barva > 255) return;
            try { ent.Color = Color.FromColorIndex(ColorMethod.ByAci, barva); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }

        private static void Crta(Transaction tr, BlockTableRecord ms, string sloj,
            Point3d a, Point3d b)
        {
            // The line goes through Dodaj, so it is tagged during profile drawing like every other
            // entity.
            Dodaj(tr, ms, new Line(a, b) { Layer = sloj });
        }

        /// <summary>Zaprt pravokotnik med (x1,y1) in (x2,y2).</summary>
        private static void Okvir(Transaction tr, BlockTableRecord ms, string sloj,
            double x1, double y1, double x2, double y2)
        {
            // The four corners are added counter-clockwise from (x1, y1), and the polyline is
            // closed back to the first.
            var pl = new Polyline();
            pl.Layer = sloj;
            pl.Closed = true;
            pl.AddVertexAt(0, new Point2d(x1, y1), 0, 0, 0);
            pl.AddVertexAt(1, new Point2d(x2, y1), 0, 0, 0);
            pl.AddVertexAt(2, new Point2d(x2, y2), 0, 0, 0);
            pl.AddVertexAt(3, new Point2d(x1, y2), 0, 0, 0);
            Dodaj(tr, ms, pl);
        }

        /// <summary>Zapolnjen pravokotnik med (x1,y1) in (x2,y2).</summary>
        private static void Polje(Transaction tr, BlockTableRecord ms, string sloj,
            double x1, double y1, double x2, double y2)
        {
            // Solid corners are given in zig-zag order (bottom-left, bottom-right, top-left,
            // top-right) so the fill covers the rectangle instead of forming a bow-tie.
            var solid = new Solid(new Point3d(x1, y1, 0), new Point3d(x2, y1, 0),
                new Point3d(x1, y2, 0), new Point3d(x2, y2, 0));
            solid.Layer = sloj;
            Dodaj(tr, ms, solid);
        }

        /// <summary>Zapolnjen kvadrat s polovično stranico <paramref name="r"/> okoli točke.</summary>
        private static void Pika(Transaction tr, BlockTableRecord ms, string sloj,
            double x, double y, double r)
        {
            // Example: r 0.22·d gives a filled square 0.44·d wide, centred on the point.
            Polje(tr, ms, sloj, x - r, y - r, x + r, y + r);
        }

        /// <summary>Doda predmet v prostor; med izrisom profila mu zapiše še podatek "PROFIL".</summary>
        private static void Dodaj(Transaction tr, BlockTableRecord ms, Entity ent)
        {
            // The entity must be appended to the block and registered with the transaction before
            // xdata can be set on it.
            ms.AppendEntity(ent);
            tr.AddNewlyCreatedDBObject(ent, true);
            // The tag is written only while Izrisi has _oznaka set; outside it, entities are added
            // without data.
            if (!string.IsNullOrEmpty(_oznaka))
                Podatki(tr, ms.Database, ent, "PROFIL", _oznaka);
        }

        /// <summary>
        /// Holds one table row. Height and title are fixed when the row is built, and its top and
        /// bottom are filled in by Izrisi's stacking loop.
        /// </summary>
        private class Vrstica
        {
            public Vrstica(string naslov, double visina)
            {
                Naslov = naslov;
                Visina = visina;
            }

            public string Naslov { get; }
            public double Visina { get; }
            /// <summary>
            /// Vrh and Dno are drawing Y coordinates, with Dno = Vrh − Visina after stacking.
            /// </summary>
            public double Vrh { get; set; }
            public double Dno { get; set; }
            /// <summary>
            /// Sredina is the row's vertical centre, used to centre texts in the row.
            /// </summary>
            public double Sredina => (Vrh + Dno) / 2;
        }
    }
}
