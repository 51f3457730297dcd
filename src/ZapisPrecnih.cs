/*
 * Holds cross-section profile settings: left and right offsets, horizontal and vertical scales,
 * station spacing and the station list. RocneStacionaze tells whether the stations differ from
 * those PrecniJedro.Postaje produces for DolzinaOsi and Razmik. Opis joins the count, scales,
 * offsets and the missing-axis note into a one-line summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using AcGe = Autodesk.AutoCAD.Geometry;

namespace Galtalio
{
    /// <summary>
    /// Nastavitve precnih profilov.
    /// </summary>
    public class ZapisPrecnih
    {
        public string Oznaka { get; set; } = "";
        public string Naziv { get; set; } = "";
        /// <summary>Ali so v risbi narisane tudi osi.</summary>
        public bool ImaOs { get; set; }
        public double Levo { get; set; } = 5.0;
        public double Desno { get; set; } = 5.0;
        /// <summary>Dolžina osi.</summary>
        public double DolzinaOsi { get; set; }
        public double MeriloH { get; set; } = 100.0;
        public double MeriloV { get; set; } = 100.0;
        public double RazmikKot { get; set; } = 1.0;
        public double Razmik { get; set; } = 10.0;
        public List<double> Stacionaze { get; set; } = new List<double>();

        /// <summary>
        /// Ali so postaje nastavljene ročno, torej se razlikujejo od
        /// samodejnih za dani razmik (za več kot 0,01).
        /// </summary>
        public bool RocneStacionaze
        {
            get
            {
                // With no positive spacing or no stations, the list is never treated as manual.
                if (Razmik <= 0 || Stacionaze.Count == 0) return false;
                var samodejne = PrecniJedro.Postaje(DolzinaOsi, Razmik);
                // A different count alone means manual; otherwise stations are compared pairwise
                // with a 0.01 tolerance.
                if (samodejne.Count != Stacionaze.Count) return true;
                return samodejne.Zip(Stacionaze, (a, b) => Math.Abs(a - b) > 0.01).Any(x => x);
            }
        }

        /// <summary>Kratek povzetek.</summary>
        public string Opis
        {
            get
            {
                var d = new List<string>();
                d.Add(Stacionaze.Count.ToString(CultureInfo.CurrentCulture) + " profilov");
                // The vertical scale is appended only when it differs; MeriloH 100 and MeriloV 50
                // give "M 1:100/50".
                d.Add("M 1:" + MeriloH.ToString("0", CultureInfo.InvariantCulture) +
                      (Math.Abs(MeriloH - MeriloV) > 1e-9 ? "/" + MeriloV.ToString("0", CultureInfo.InvariantCulture) : ""));
                // Offsets use the current culture and show up to two decimals, so 5 appears as "5"
                // and 2.5 as "2,5" under a comma-decimal culture.
                d.Add("L " + Levo.ToString("0.##", CultureInfo.CurrentCulture) + " / D " + Desno.ToString("0.##", CultureInfo.CurrentCulture) + " m");
                if (!ImaOs) d.Add("brez osi");
                return string.Join(" · ", d);
            }
        }
    }
}
