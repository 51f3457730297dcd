/*
 * Bridges the palette and the active AutoCAD drawing. Preberi reads the layer table and classifies
 * each name with Katalog into groups and subgroups. It then adds catalog entries the drawing
 * lacks, attaches import commands and sorts the result for display. NastaviSloj writes the on and
 * frozen flags back, OdstraniPodatke hands layer names to a Lisp routine, and Osnova and
 * Spremljevalci work out companion layers from name suffixes. Each method that opens the drawing's
 * database first checks for an active document and returns empty or does nothing without one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AcRuntime = Autodesk.AutoCAD.Runtime;

namespace Galtalio
{
    public static class Risba
    {
        /// <summary>
        /// Companion suffixes: a layer named base + "-" + one of these belongs to the base layer,
        /// compared without regard to case.
        /// </summary>
        internal static readonly string[] Pripone =
            { "SRAF", "IME", "OZNAKE", "ST", "TEKST", "SMER" };

        // Imena slojev v risbi.
        public static List<string> Imena()
        {
            List<string> sloji = new List<string>();
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return sloji;

            // The table is only read, so a lightweight open-close transaction is used.
            using (OpenCloseTransaction t = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in (LayerTable)t.GetObject(doc.Database.LayerTableId, OpenMode.ForRead))
                    sloji.Add(((LayerTableRecord)t.GetObject(id, OpenMode.ForRead)).Name);
                t.Commit();
            }
            return sloji;
        }

        /// <summary>
        /// The group name the catalog assigns to a layer name, without looking at the drawing.
        /// </summary>
        public static string SkupinaZa(string ime)
        {
            return Katalog.Razvrsti(ime).Skupina;
        }

        // ----- Sloji: katalog + risba -----

        public static List<Skupina> Preberi()
        {
            // Finds a subgroup by name ignoring case, or creates one linked to its group, so
            // repeated names share one subgroup.
            Podskupina NajdiPod(Skupina skupina, string ime)
            {
                Podskupina obstojeca = skupina.Podskupine.FirstOrDefault(p =>
                    string.Equals(p.Ime, ime, StringComparison.OrdinalIgnoreCase));
                if (obstojeca != null) return obstojeca;

                var nova = new Podskupina { Ime = ime, Starsevska = skupina };
                skupina.Podskupine.Add(nova);
                return nova;
            }

            List<Skupina> skupine = new List<Skupina>();
            Dictionary<string, Skupina> poImenu = new Dictionary<string, Skupina>(StringComparer.OrdinalIgnoreCase);
            // Same find-or-create for groups: the dictionary makes lookups case-insensitive, and
            // the list keeps first-seen order until the final sort.
            Skupina Najdi(string ime)
            {
                if (poImenu.TryGetValue(ime, out var s)) return s;
                var nova = new Skupina { Ime = ime, Predpona = "" };
                poImenu[ime] = nova; skupine.Add(nova); return nova;
            }

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return skupine;

            using (OpenCloseTransaction t = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in (LayerTable)t.GetObject(doc.Database.LayerTableId, OpenMode.ForRead))
                {
                    LayerTableRecord sr = (LayerTableRecord)t.GetObject(id, OpenMode.ForRead);
                    string  ime = sr.Name;
                    Katalog.Pravilo r = Katalog.Razvrsti(ime);
                    // Layers the catalog gives no prefix for are left out of the palette entirely.
                    if (r.Predpona.Length == 0) continue;

                    Skupina   skupina    = Najdi(r.Skupina);
                    Podskupina podskupina = NajdiPod(skupina, r.Podskupina);
                    Brush barva = VBarvo(sr.Color);

                    Sloj sloj = new Sloj
                    {
                        Ime = ime,
                        Prikaz = Katalog.PrikaznoIme(ime),
                        Barva = barva,
                        Simbol = Simboli.Za(Katalog.Simbol(ime), barva),
                        Opis = ime,
                    };
                    // Napolni is used instead of the setters, so reading the drawing does not
                    // write the same flags back into it.
                    sloj.Napolni(!sr.IsOff, sr.IsFrozen);
                    sloj.Starsevska = skupina;
                    sloj.Podstarsevska = podskupina;
                    // Each layer goes into both its subgroup list and its group list.
                    podskupina.Sloji.Add(sloj);
                    skupina.Sloji.Add(sloj);
                }
                t.Commit();
            }

            // Catalog entries not found among the drawing's classified layers; entries without a
            // group or subgroup land under "Drugo".
            foreach (NaVoljo n in Katalog.Manjkajoci(
                skupine.SelectMany(s => s.Sloji).Select(s => s.Ime).ToList()))
            {
                Skupina   skupina    = Najdi(n.Skupina ?? "Drugo");
                Podskupina podskupina = NajdiPod(skupina, n.Podskupina ?? "Drugo");
                // The key is copied to a local, so each command keeps the key of its own entry.
                string k = n.Kljuc;
                n.Uvozi = new Ukaz(_ => Katalog.SproziUvoz(k));
                podskupina.NaVoljo.Add(n);
                skupina.NaVoljo.Add(n);
            }

            foreach (Sloj sloj in skupine.SelectMany(s => s.Sloji))
            {
                // Layers without a catalog key keep Izrisi null, so their SeDaIzrisati is false.
                string k = Katalog.KljucZaSloj(sloj.Ime);
                if (k is null) continue;
                sloj.Kljuc = k;
                sloj.Izrisi = new Ukaz(_ => Katalog.SproziUvoz(k));
            }

            foreach (Skupina s in skupine)
            {
                // Subgroups are ordered by catalog sequence, with ties broken by name. The
                // collection is cleared and refilled because ObservableCollection has no in-place
                // sort.
                List<Podskupina> kazala = s.Podskupine
                    .OrderBy(p => Katalog.Zaporedje(s.Ime, p.Ime))
                    .ThenBy(p => p.Ime, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                s.Podskupine.Clear();
                foreach (Podskupina p in kazala)
                {
                    // Layers inside a subgroup sort by display name with Slovenian rules and no
                    // regard to case, so č, š and ž follow c, s and z instead of landing after z
                    // as raw code points would.
                    List<Sloj> v = p.Sloji
                        .OrderBy(x => x.Prikaz, StringComparer.Create(new System.Globalization.CultureInfo("sl-SI"), ignoreCase: true))
                        .ToList();
                    p.Sloji.Clear();
                    foreach (Sloj x in v) p.Sloji.Add(x);
                    s.Podskupine.Add(p);
                }
            }

            // Groups sort by the sequence of their first subgroup, which after the sort above is
            // their lowest. A group without subgroups goes last.
            skupine = skupine.OrderBy(s =>
                s.Podskupine.Count == 0 ? int.MaxValue
                    : Katalog.Zaporedje(s.Ime, s.Podskupine[0].Ime)).ToList();

            // Groups with neither layers nor available entries are dropped.
            return skupine.Where(s => s.Sloji.Count > 0 || s.NaVoljo.Count > 0).ToList();
        }

        /// <summary>
        /// Collects import keys in order, layers first and then available entries. When a layer has
        /// no stored key, the catalog's key is used. Empty keys are skipped and duplicates are
        /// dropped ignoring case, so A, a, B gives "A,B".
        /// </summary>
        public static string KljuciZa(
            IEnumerable<Sloj> sloji, IEnumerable<NaVoljo> naVoljo)
        {
            var kljuci = new List<string>();
            void Dodaj(string k)
            {
                if (string.IsNullOrEmpty(k)) return;
                if (!kljuci.Contains(k, StringComparer.OrdinalIgnoreCase))
                    kljuci.Add(k);
            }

            foreach (Sloj s in sloji) Dodaj(s.Kljuc ?? Katalog.KljucZaSloj(s.Ime));
            foreach (NaVoljo v in naVoljo) Dodaj(v.Kljuc);
            return string.Join(",", kljuci);
        }

        /// <summary>
        /// Example: for "ROB-IME" the base is "ROB". With layers ROB, ROB-IME, ROB-SMER and ROBX in
        /// the drawing, the result is the first three. The given name is appended if the drawing
        /// lacks it, so the list is never empty.
        /// </summary>
        public static List<string> Spremljevalci(string ime)
        {
            string osnova = Osnova(ime);
            List<string> vse = Imena();
            List<string> d = new List<string>();
            foreach (string s in vse)
            {
                if (string.Equals(s, osnova, StringComparison.OrdinalIgnoreCase))
                { d.Add(s); continue; }

                if (Pripone.Any(p => string.Equals(
                        s, osnova + "-" + p, StringComparison.OrdinalIgnoreCase)))
                    d.Add(s);
            }
            if (!d.Contains(ime, StringComparer.OrdinalIgnoreCase)) d.Add(ime);
            return d;
        }

        /// <summary>
        /// Strips one trailing suffix, and only when it is in Pripone. "ROB-SMER" gives "ROB",
        /// "ROB-X" stays whole, a name starting with the dash stays whole, and null gives an empty
        /// string.
        /// </summary>
        public static string Osnova(string ime)
        {
            int i = (ime ?? "").LastIndexOf('-');
            if (i <= 0) return ime ?? "";
            string pripona = ime.Substring(i + 1);
            if (!Pripone.Any(p => string.Equals(p, pripona, StringComparison.OrdinalIgnoreCase)))
                return ime;
            return ime.Substring(0, i);
        }

        public static void OdstraniPodatke(IEnumerable<string> sloji)
        {
            // Names containing a double quote are dropped because each name is written inside
            // quotes in the Lisp expression. Blank names and case-insensitive duplicates are
            // dropped too, and nothing is sent when no name remains.
            var imena = (sloji ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s) && !s.Contains("\""))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (imena.Count == 0) return;

            // For A and B this sends (zr:odstrani-sloje '("A" "B")).
            Lisp.Poslji("(zr:odstrani-sloje '("
                + string.Join(" ", imena.Select(s => "\"" + s + "\""))
                + ")) ");
        }

        /// <summary>
        /// Fingerprint of the layer list: the length of all names joined with ';', then '|', then
        /// the hash of that text. For layers 0 and A this gives "4|" followed by the hash of
        /// "0;A;".
        /// </summary>
        public static string Podpis()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return "";

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            using (OpenCloseTransaction t = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in (LayerTable)t.GetObject(doc.Database.LayerTableId, OpenMode.ForRead))
                    sb.Append(((LayerTableRecord)t.GetObject(id, OpenMode.ForRead)).Name).Append(';');
                t.Commit();
            }
            return sb.Length + "|" + sb.ToString().GetHashCode();
        }

        private static Brush VBarvo(Autodesk.AutoCAD.Colors.Color barva)
        {
            try
            {
                // Any failure while reading the color falls back to a gray brush. The brush is
                // frozen, which lets WPF share it across threads without change tracking.
                System.Drawing.Color c = barva.ColorValue;
                var copic = new SolidColorBrush(System.Windows.Media.Color.FromRgb(c.R, c.G, c.B));
                copic.Freeze();
                return copic;
            }
            catch { return System.Windows.Media.Brushes.Gray; }
        }

        public static void NastaviSloj(string ime, bool prizgan, bool zamrznjen)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            try
            {
                // Writing to the layer table needs the document lock. A name not in the table ends
                // the call without changes.
                using (doc.LockDocument())
                using (Transaction t = doc.Database.TransactionManager.StartTransaction())
                {
                    LayerTable lt = (LayerTable)t.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                    if (!lt.Has(ime)) { t.Commit(); return; }

                    LayerTableRecord str = (LayerTableRecord)t.GetObject(lt[ime], OpenMode.ForWrite);
                    string trenutna =
                        ((LayerTableRecord)t.GetObject(doc.Database.Clayer, OpenMode.ForRead)).Name;

                    // Off is always applied; freezing is skipped for the current layer.
                    str.IsOff = !prizgan;

                    // Trenutnega sloja se ne zamrzne: risba bi hipoma postala prazna
                    if (!string.Equals(trenutna, ime, StringComparison.OrdinalIgnoreCase))
                        str.IsFrozen = zamrznjen;
                    t.Commit();
                }
                // Regen makes the new visibility show on screen. Only AutoCAD runtime exceptions
                // are swallowed; other exception types still propagate.
                doc.Editor.Regen();
            }
            catch (AcRuntime.Exception) { }
        }
    }
}
