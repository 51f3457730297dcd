using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Galtalio
{
    /// <summary>
    /// Pošiljanje AutoLISP izrazov (tudi celih defunov) v odprt dokument.
    /// Med zbiranjem se niz sprehodi po oklepajih (upošteva narekovaje) in
    /// vsak izraz na vrhnji ravni se zbere posebej.
    /// </summary>
    internal static class Lisp
    {
        /// <summary>Pošlji en izraz v tekoči dokument.</summary>
        internal static void Poslji(string izraz)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || string.IsNullOrEmpty(izraz)) return;
            Poslji(doc, izraz);
        }

        // Med dolgim izračunom bi se vsak SendStringToExecute postavil v čakalno vrsto
        // posebej. Zato se izrazi med zbiranjem shranjujejo v seznam in pošljejo skupaj,
        // ko je zbiranje končano.

        /// <summary>Novi tek - začne zbiranje izrazov do KoncajZbiranje (ugnezdeno).</summary>
        internal static void ZacniZbiranje()
        {
            // Nesting is counted. Only the outermost ZacniZbiranje creates the list, so inner
            // calls add to the same batch.
            if (_globina++ == 0) _zbrano = new List<string>();
        }

        /// <summary>
        /// Konec teka - zbrane izraze pošlje čez ukazno vrstico v zaporedju, kot so nastali.
        /// Izraz, ki se ponovi, se upošteva samo enkrat - na zadnjem mestu.
        /// </summary>
        internal static void KoncajZbiranje(Document doc)
        {
            // Inner calls only decrement the depth. Sending happens when the outermost call
            // reaches depth 0, and also when the depth was already 0.
            if (_globina > 0 && --_globina > 0) return;
            List<string> zbrano = _zbrano;
            // The list is cleared before sending, so the Poslji below goes straight to
            // SendStringToExecute instead of back into the list.
            _zbrano = null;
            if (zbrano == null || zbrano.Count == 0 || doc == null) return;
            List<string> obdrzi = new List<string>();
            // Keeps an expression only at its last occurrence. For example, [a,b,a] becomes [b,a].
            for (int i = 0; i < zbrano.Count; i++)
                if (zbrano.LastIndexOf(zbrano[i]) == i) obdrzi.Add(zbrano[i]);
            Poslji(doc, string.Join("", obdrzi));
        }

        private static List<string> _zbrano;
        private static int _globina;

        /// <summary>Sprehod po oklepajih - upošteva narekovaje in pobege v nizih; velik defun je tako en sam izraz.</summary>
        internal static List<string> Razdeli(string izraz)
        {
            List<string> izid = new List<string>();
            int globina = 0;
            int odpre = -1;
            int konec = 0;
            // Adds any top-level text between the last closed expression and position do_ as its
            // own trimmed piece.
            Action<int> Zunaj = delegate(int do_)
            {
                string g = izraz.Substring(konec, do_ - konec);
                if (g.Trim() != "") izid.Add(g.Trim() + " ");
            };
            bool vNizu = false;
            for (int i = 0; i < izraz.Length; i++)
            {
                char c = izraz[i];
                if (vNizu)
                {
                    // Skips the escaped character, so \" does not end the string.
                    if (c == '\\') i++;                   // pobeg v nizu
                    else if (c == '"') vNizu = false;
                }
                else if (c == '"') vNizu = true;
                else if (c == '(')
                {
                    if (globina == 0) { Zunaj(i); odpre = i; }
                    globina++;
                }
                else if (c == ')' && globina > 0)
                {
                    if (--globina == 0)
                    {
                        // Each piece ends with a space, so string.Join("") in KoncajZbiranje keeps
                        // the pieces separated.
                        izid.Add(izraz.Substring(odpre, i - odpre + 1) + " ");
                        konec = i + 1;
                    }
                }
            }
            if (globina == 0) Zunaj(izraz.Length);
            else izid.Add(izraz.Substring(odpre));        // neuravnoteženo - gre naprej, kot je
            return izid;
        }

        internal static void Poslji(Document doc, string izraz)
        {
            if (doc == null || string.IsNullOrEmpty(izraz)) return;
            // While collecting, the expression is split into top-level pieces so that duplicates
            // can be removed per expression.
            if (_zbrano != null) { _zbrano.AddRange(Razdeli(izraz)); return; }
            doc.SendStringToExecute(izraz, true, false, true);
        }
    }
}
