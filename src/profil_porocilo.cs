/*
 * Builds a one-line text summary that compares surveyed heights with DMR heights along the
 * profile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Galtalio
{
    public static partial class Profil
    {
        /// <summary>Povzetek razlik geodet - DMR na tockah z obema visinama: povprecna,
        /// povprecna absolutna in najvecja razlika s stacionazo.</summary>
        public static string PovzetekDmr(IEnumerable<TockaProfila> tocke)
        {
            // Break points and points missing either height are excluded; an empty set returns a
            // fixed message instead of averaging nothing.
            List<TockaProfila> skupnoMerjene = tocke.Where(t => !t.Lomna && t.ImaVisino && t.ImaDmr).ToList();
            if (skupnoMerjene.Count == 0)
                return "Primerjalni DMR: ni tock z obema visinama (posnetek in DMR se ne prekrivata).";
            CultureInfo inv = CultureInfo.InvariantCulture;
            List<double> razlike = skupnoMerjene.Select(t => t.Visina - t.VisinaDmr).ToList();
            // The largest difference is chosen by absolute value but reported with its sign;
            // differences +0.10 and -0.30 give average -0.10, mean absolute 0.20 and largest
            // -0.30.
            TockaProfila najvecja = skupnoMerjene.OrderByDescending(t => Math.Abs(t.Visina - t.VisinaDmr)).First();
            string Z(double z) => (z >= 0 ? "+" : "") + z.ToString("0.00", inv);
            return "Primerjalni DMR (geodet - DMR) na " + skupnoMerjene.Count.ToString(inv) + " tockah: povprecno " +
                Z(razlike.Average()) + " m, povprecno absolutno " + razlike.Average(Math.Abs).ToString("0.00", inv) +
                " m, najvec " + Z(najvecja.Visina - najvecja.VisinaDmr) + " m na stacionazi " + najvecja.Stacionaza.ToString("0.00", inv) + ".";
        }
    }
}
