/*
 * A list row that wraps a ZapisProfila and adds the Narisan and ImaTraso flags, from which Opis
 * builds a one-line summary.
 */
using System.Globalization;

namespace Galtalio
{
    public class VrsticaProfila
    {
        public ZapisProfila Zapis { get; set; }
        public bool Narisan { get; set; }

        /// <summary>Ali je profil še povezan s traso.</summary>
        public bool ImaTraso { get; set; }

        public string Naziv => Zapis?.Naziv ?? "";
        public string Opis
        {
            get
            {
                // The parts are joined with " · ". For example, scales 1000 and 100 with 12 Tocke,
                // not drawn, give "M 1:1000/100 · 12 kot · ni v risbi". The scales use the
                // invariant culture, so their decimals always print with a point.
                var dele = new System.Collections.Generic.List<string>
                {
                    "M 1:" + Zapis.MeriloH.ToString(CultureInfo.InvariantCulture) + "/" + Zapis.MeriloV.ToString(CultureInfo.InvariantCulture),
                    Zapis.Tocke.Count.ToString(CultureInfo.CurrentCulture) + " kot"
                };
                if (!Narisan) dele.Add("ni v risbi");
                if (!ImaTraso) dele.Add("brez trase");
                return string.Join(" · ", dele);
            }
        }
    }
}
