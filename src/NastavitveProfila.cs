/*
 * Plain settings object with defaults; the only logic derives Prevecanje and Oznaka from the
 * integer scale denominators MeriloH and MeriloV.
 */
using System.Globalization;

namespace Galtalio
{
    /// <summary>Nastavitve risanja vzdolznega profila.</summary>
    public class NastavitveProfila
    {
        public double? ZOd { get; set; }
        public double? ZDo { get; set; }
        public bool Dmr { get; set; }

        public double Prevecanje
        {
            get
            {
                // Ratio of horizontal to vertical denominator, e.g. MeriloH 500 and MeriloV 100
                // give 5.0; the cast avoids integer division, and a zero or negative MeriloV falls
                // back to 1.
                if (MeriloV > 0) return (double)MeriloH / MeriloV;
                return 1d;
            }
        }

        public string Oznaka
        {
            get
            {
                // Invariant culture keeps locale separators out of the label, e.g. the defaults
                // give "M 1:100/100".
                return "M 1:" + MeriloH.ToString(CultureInfo.InvariantCulture) + "/" +
                    MeriloV.ToString(CultureInfo.InvariantCulture);
            }
        }

        public string Naziv { get; set; } = "P1";
        public string Opomba { get; set; } = "";
        public int MeriloH { get; set; } = 100;
        public int MeriloV { get; set; } = 100;
        public double Razmik { get; set; } = 5d;
        public double Visina { get; set; } = 0.35;
        public string Predpona { get; set; } = "";
        public bool OznaciKrizanja { get; set; } = true;
        public bool OznaciParcele { get; set; } = true;
        public bool OznaciStavbe { get; set; } = true;
        public bool KoteNaTerenu { get; set; } = true;
    }
}
