using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Galtalio
{
    /// <summary>
    /// Tabele v risbi: kote odmikov in preglednice (odmiki, presečišča).
    /// </summary>
    public static class Tabela
    {
        /// <summary>Sloj, na katerem se riše tabelo.</summary>
        public const string SlojTabel = "ZR-TABELA";
        /// <summary>Sloj, na katerem se rišejo kote odmikov.</summary>
        public const string SlojOdmikov = "ZR-ODMIKI";
        /// <summary>Sloj, na katerem se rišejo trase in presečišča.</summary>
        public const string SlojTrase = "ZR-TRASA";
        /// <summary>Ime sloga kot; pod njim se shranijo parametri kot.</summary>
        public const string ImeSloga = "GALTALIO";

        /// <summary>Število z decimalno vejico tudi pri angleških nastavitvah.</summary>
        public static string Stevilka(double v, int mest = 2)
        {
            // Formatting is always invariant and the point is then swapped for a comma, so the
            // output never depends on the machine's culture; there is no thousands separator.
            // Example: 1234.5 with mest 2 gives "1234,50".
            return v.ToString("0." + new string('0', mest), CultureInfo.InvariantCulture).Replace('.', ',');
        }

        /// <summary>Ustvari sloj, če ga še ni.</summary>
        public static string Sloj(Transaction tr, Database db, string ime, short barva)
        {
            // The table is opened for read and upgraded only when the layer must be added. An
            // existing layer keeps its own colour; barva is used only when it is created.
            var tabela = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (tabela.Has(ime)) return ime;
            tabela.UpgradeOpen();
            var sloj = new LayerTableRecord { Name = ime, Color = Color.FromColorIndex(ColorMethod.ByAci, barva) };
            tabela.Add(sloj);
            tr.AddNewlyCreatedDBObject(sloj, true);
            return ime;
        }

        /// <summary>Osnovna tabela: glava in vrstice.</summary>
        public static void Vstavi(string naslov, IList<string> glava, IList<IList<string>> vrstice,
            Point3d tocka, IList<double> sirine, double visinaTeksta = 1.0)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var rec = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);

                var tabela = new Table();
                tabela.TableStyle = doc.Database.Tablestyle;
                tabela.Layer = Sloj(tr, doc.Database, SlojTabel, 7);
                tabela.Position = tocka;
                // The two extra rows are the title row 0 and the header row 1, so data row v lands
                // in row v + 2.
                tabela.SetSize(vrstice.Count + 2, glava.Count);

                tabela.Cells[0, 0].TextString = naslov;
                tabela.Cells[0, 0].TextHeight = visinaTeksta * 1.4;

                for (int c = 0; c < glava.Count; c++)
                {
                    tabela.Cells[1, c].TextString = glava[c];
                    tabela.Cells[1, c].TextHeight = visinaTeksta;
                    tabela.Cells[1, c].Alignment = CellAlignment.MiddleCenter;
                    // Widths are optional per column; columns beyond the end of sirine keep the
                    // table style width.
                    if (sirine != null && c < sirine.Count) tabela.Columns[c].Width = sirine[c];
                }

                for (int v = 0; v < vrstice.Count; v++)
                    for (int c = 0; c < glava.Count && c < vrstice[v].Count; c++)
                    {
                        tabela.Cells[v + 2, c].TextString = vrstice[v][c] ?? "";
                        tabela.Cells[v + 2, c].TextHeight = visinaTeksta;
                        // The first column holds the parcel label and is aligned left; every other
                        // column is centred.
                        tabela.Cells[v + 2, c].Alignment = c == 0 ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter;
                    }

                // The layout is computed before the table is appended and the transaction
                // committed.
                tabela.GenerateLayout();
                rec.AppendEntity(tabela);
                tr.AddNewlyCreatedDBObject(tabela, true);
                tr.Commit();
            }
        }

        /// <summary>Odmike rišemo kot poravnane kote.</summary>
        public static void IzrisiOdmike(IList<VrsticaOdmika> odmiki, double visinaTeksta)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With an empty list the method returns before locking the document, so no layer or
            // dimension style is created.
            if (doc == null || odmiki.Count == 0) return;

            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var rec = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
                string sloj = Sloj(tr, doc.Database, SlojOdmikov, 1);
                // This call also rewrites an existing GALTALIO style, so every call reapplies its
                // sizes to all dimensions already drawn with it.
                ObjectId slogKot = SlogKot(tr, doc.Database, visinaTeksta);

                foreach (VrsticaOdmika o in odmiki)
                {
                    // A zero distance would give a dimension of zero length, so such rows are
                    // drawn only in the table.
                    if (o.Odmik < 1e-6) continue;
                    // The dimension line passes through the midpoint, so it lies on the measured
                    // segment itself with no offset; Z is forced to 0.
                    var sredina = new Point3d((o.Od.X + o.Do.X) / 2, (o.Od.Y + o.Do.Y) / 2, 0);
                    // oznaka parcele pod koto (\X)
                    string besedilo = "<> m";
                    if (!string.IsNullOrWhiteSpace(o.Parcela?.Stevilka))
                        besedilo += "\\X" + o.Parcela.Stevilka;
                    var kota = new AlignedDimension(o.Od, o.Do, sredina, besedilo, slogKot);
                    kota.Layer = sloj;
                    rec.AppendEntity(kota);
                    tr.AddNewlyCreatedDBObject(kota, true);
                }

                tr.Commit();
            }
            // The regen makes the dimension text and the reapplied style show at once.
            doc.Editor.Regen();
        }

        /// <summary>Slog kot z decimalno vejico; ustvari ga, če ga še ni.</summary>
        public static ObjectId SlogKot(Transaction tr, Database db, double h)
        {
            var tabela = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
            DimStyleTableRecord slog;
            // A new record gets all its settings before it is added to the table; an existing one
            // is opened for write and overwritten.
            bool novi = !tabela.Has(ImeSloga);
            if (novi)
            {
                tabela.UpgradeOpen();
                slog = new DimStyleTableRecord { Name = ImeSloga };
            }
            else slog = (DimStyleTableRecord)tr.GetObject(tabela[ImeSloga], OpenMode.ForWrite);

            // All sizes scale with h. Example: with h = 1.0 the arrows are 0.9 and the gap is 0.25
            // drawing units.
            slog.Dimtxt = h;            // višina besedila
            slog.Dimasz = 0.9 * h;      // puščice
            slog.Dimgap = 0.25 * h;
            slog.Dimexe = 0.6 * h;      // podaljški izven kote
            slog.Dimexo = 0.3 * h;
            slog.Dimdec = 2;            // število decimalnih mest
            // Dimzin 8 removes trailing zeros, so 3.50 is shown as "3,5" even though Dimdec is 2.
            slog.Dimzin = 8;            // brez končnih ničel
            slog.Dimdsep = ',';         // decimalno ločilo
            slog.Dimtad = 0;
            slog.Dimtih = false;        // besedilo poravnano s koto
            slog.Dimtoh = false;
            slog.Dimtofl = true;        // črta med podaljški tudi, ko je besedilo zunaj
            slog.Dimatfit = 3;
            slog.Dimscale = 1.0;        // velikost v enotah risbe
            slog.Dimlfac = 1.0;

            // slog besedila GALTALIO, če obstaja
            try { slog.Dimtxsty = SlogBesedila(tr, db); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { /* obdrži trenutni slog besedila */ }

            if (novi)
            {
                tabela.Add(slog);
                tr.AddNewlyCreatedDBObject(slog, true);
            }
            return slog.ObjectId;
        }

        /// <summary>Slog besedila GALTALIO, če obstaja, sicer trenutni slog besedila.</summary>
        private static ObjectId SlogBesedila(Transaction tr, Database db)
        {
            var tabela = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            // When the named text style is absent, the style current in the drawing is used.
            return tabela.Has(ImeSloga) ? tabela[ImeSloga] : db.Textstyle;
        }

        /// <summary>Ime trenutne risbe - brez končnice.</summary>
        public static string ImeProjekta()
        {
            string ime = null;
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                if (doc != null) ime = Path.GetFileNameWithoutExtension(doc.Name);
            }
            catch (System.Exception) { /* brez imena risbe nastane "brez imena" */ }
            // With no document, or a failure while reading its name, VarnoIme turns null into
            // "brez imena".
            return VarnoIme(ime);
        }

        /// <summary>Ime brez znakov, ki jih datotečni sistem ne prenese.</summary>
        public static string VarnoIme(string ime)
        {
            string o = (ime ?? "").Trim();
            foreach (char znak in Path.GetInvalidFileNameChars())
                o = o.Replace(znak, '-');

            // Trailing dots and spaces are removed because Windows does not keep them at the end
            // of a file or folder name.
            o = o.TrimEnd('.', ' ');
            // The name is cut to 80 characters and then trimmed again, because the cut can leave a
            // new trailing dot or space.
            if (o.Length > 80) o = o.Substring(0, 80).TrimEnd('.', ' ');
            return o.Length == 0 ? "brez imena" : o;
        }

        /// <summary>Mapa za izhodne datoteke trenutne risbe. Ime mape je ime risbe.</summary>
        public static string MapaProjekta()
        {
            string koren = Path.Combine(Katalog.Koren(), "izhod");

            // najprej Dokumenti, nato mapa izhod
            foreach (string baza in new[] { MapaDokumentov(), koren })
            {
                if (string.IsNullOrEmpty(baza)) continue;

                // Each root gets a subfolder named after the drawing, so outputs of different
                // drawings are kept apart.
                string mapa = Path.Combine(baza, ImeProjekta());
                try
                {
                    // If creation fails under the Documents folder, the loop falls through to the
                    // izhod root.
                    if (!Directory.Exists(mapa)) Directory.CreateDirectory(mapa);
                    return mapa;
                }
                catch (IOException) { /* naprej na naslednji koren */ }
                catch (UnauthorizedAccessException) { /* naprej na naslednji koren */ }
                catch (NotSupportedException) { /* naprej na naslednji koren */ }
            }

            // zadnja možnost - koren mape izhod
            if (!Directory.Exists(koren)) Directory.CreateDirectory(koren);
            // The final fallback has no catch, so an exception here reaches the caller.
            return koren;
        }

        /// <summary>Mapa GALTALIO v Dokumentih uporabnika.</summary>
        public static string MapaDokumentov()
        {
            try
            {
                string dokumenti = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                return string.IsNullOrEmpty(dokumenti) ? null : Path.Combine(dokumenti, ImeSloga);
            }
            catch (Exception) { return null; } // GetFolderPath v redkih primerih ni na voljo
        }

        /// <summary>Pot do izhodne datoteke v mapi projekta - s časovno pripono.</summary>
        public static string PotIzhoda(string predpona)
        {
            // Minutes are the finest unit, so two exports with the same prefix in the same minute
            // get the same path.
            string cas = DateTime.Now.ToString("yyyy-MM-dd_HHmm");
            return Path.Combine(MapaProjekta(), predpona + "_" + cas + ".xlsx");
        }
    }
}
