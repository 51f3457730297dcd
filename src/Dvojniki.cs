/*
 * Removes, after a re-import into the drawing, model-space entities that duplicate ones already
 * there. The user enters the hex handle of the last entity that existed before the import, and
 * every entity with a larger handle value counts as new. Odstrani picks the layers that hold new
 * entities and for which Katalog.KljucZaSloj returns non-null, then has Naredi and Podatki build
 * an Odtis fingerprint for every entity on those layers. DvojnikiJedro.ZaBrisanje decides from
 * those values alone which handles to drop, and Odstrani erases them in the same transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio
{
    /// <summary>
    /// Briše dvojnike, ki nastanejo pri ponovnem uvozu v risbo.
    /// </summary>
    public static class UkaziDvojnikov
    {
        /// <summary>
        /// Registered application name whose XData string values become part of each fingerprint.
        /// </summary>
        private const string Aplikacija = "GALTALIO";

        [CommandMethod("ZRDVOJNIKI")]
        public static void Pocisti()
        {
            // When Prijava.Zahtevaj returns false the command ends before any prompt.
            if (!Prijava.Zahtevaj())
                return;

            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;

            Editor ed = doc.Editor;

            // meja med "starimi" in "novimi" entitetami (Handle v šestnajstiškem zapisu)
            PromptResult pr = ed.GetString("\nRocaj zadnje entitete pred uvozom <0>: ");
            if (pr.Status != PromptStatus.OK)
                return;

            long meja = 0;
            string vnos = (pr.StringResult ?? "").Trim();
            // Empty or non-hex input leaves meja at 0, which Odstrani treats as nothing to do; for
            // example "1A3F" parses to 6719.
            if (vnos.Length > 0 && !long.TryParse(vnos, NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out meja))
            {
                meja = 0;
            }

            try
            {
                // A message appears only when something was erased.
                int n = Odstrani(doc.Database, meja);
                if (n > 0)
                    ed.WriteMessage("\nZe v risbi: {0} entitet tega uvoza je bilo odvec in so odstranjene.\n", n);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // Only AutoCAD runtime exceptions are reported here; any other exception
                // propagates.
                ed.WriteMessage("\nIskanje dvojnikov ni uspelo: " + ex.Message + "\n");
            }
        }

        /// <returns>število odstranjenih entitet</returns>
        public static int Odstrani(Database db, long meja)
        {
            // Without a positive boundary there is no split between old and new, so the method
            // returns before opening a transaction.
            if (meja <= 0)
                return 0;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms =
                    (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

                // Every model-space id is kept so that the second pass can fingerprint old
                // entities as well as new ones.
                List<ObjectId> ids = new List<ObjectId>();
                HashSet<string> sloji = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, bool> katalog = new Dictionary<string, bool>(
                    StringComparer.OrdinalIgnoreCase);

                foreach (ObjectId id in ms)
                {
                    ids.Add(id);

                    // Old entities are skipped here, so only new entities decide which layers are
                    // examined.
                    if (id.Handle.Value <= meja)
                        continue;

                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null)
                        continue;

                    bool izKataloga;
                    // Caches the lookup result per layer name, case-insensitively, so
                    // Katalog.KljucZaSloj runs once per distinct layer.
                    if (!katalog.TryGetValue(e.Layer, out izKataloga))
                        katalog[e.Layer] = izKataloga = Katalog.KljucZaSloj(e.Layer) != null;
                    if (izKataloga)
                        sloji.Add(e.Layer);
                }

                if (sloji.Count == 0)
                {
                    // Nothing was modified, so committing only ends the read-only transaction.
                    tr.Commit();
                    return 0;
                }

                // najprej se zapiše odtis vseh entitet na teh slojih
                List<Odtis> vse = new List<Odtis>();
                // ZaBrisanje returns handle values only, and this map turns them back into
                // ObjectIds for erasing.
                Dictionary<long, ObjectId> poRocaju = new Dictionary<long, ObjectId>();
                foreach (ObjectId id in ids)
                {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || !sloji.Contains(e.Layer))
                        continue;

                    Odtis o = Naredi(e);
                    // Entities that Naredi cannot fingerprint are left out and are therefore never
                    // erased.
                    if (o == null)
                        continue;

                    o.Rocaj = id.Handle.Value;
                    // Uses the same test as the first pass, so Nova matches the layer selection.
                    o.Nova = o.Rocaj > meja;
                    vse.Add(o);
                    poRocaju[o.Rocaj] = id;
                }

                HashSet<long> zaBrisanje = DvojnikiJedro.ZaBrisanje(vse);

                int brisano = 0;
                foreach (long rocaj in zaBrisanje)
                {
                    ObjectId id;
                    if (!poRocaju.TryGetValue(rocaj, out id))
                        continue;

                    // An entity that cannot be opened for write or erased is skipped, and brisano
                    // counts only successful erases.
                    try
                    {
                        Entity e = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                        e.Erase();
                        brisano++;
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        // zaklenjen/neizbrisljiv objekt se preskoči
                    }
                }

                // The erases take effect only on this commit; an exception before it disposes the
                // transaction and undoes them.
                tr.Commit();
                return brisano;
            }
        }

        /// <remarks>
        /// Odtis je:
        ///  * tip in geometrija objekta (na tisočinko enote);
        ///  * GALTALIO podatek iz XData;
        ///  * obseg, če ga objekt ima.
        /// </remarks>
        private static Odtis Naredi(Entity e)
        {
            // Podatki is filled first because every branch below, including the one returning
            // null, shares it.
            Odtis o = new Odtis { ImeSloja = e.Layer ?? "", Podatki = Podatki(e) };

            try
            {
                // GeometricExtents throws for some entities; ImaObseg then stays false and X1 to
                // Y2 stay 0.
                Extents3d ex = e.GeometricExtents;
                o.X1 = ex.MinPoint.X;
                o.Y1 = ex.MinPoint.Y;
                o.X2 = ex.MaxPoint.X;
                o.Y2 = ex.MaxPoint.Y;
                o.ImaObseg = true;
            }
            catch (System.Exception)
            {
                // nekateri objekti obsega nimajo
            }

            StringBuilder sb = new StringBuilder();

            if (e is Polyline pl)
            {
                o.Tip = "LWPOLYLINE";
                // For a closed polyline with vertices (0,0) and (1.5,2), bulge 0.5 on the second,
                // the shape reads "Z;0,0;1500,2000b500", before the extents are appended.
                sb.Append(pl.Closed ? 'Z' : 'O');
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    Point3d t = pl.GetPoint3dAt(i);
                    sb.Append(';').Append(DvojnikiJedro.Mm(t.X)).Append(',').Append(DvojnikiJedro.Mm(t.Y));
                    double b = pl.GetBulgeAt(i);
                    // Bulges within 1e-9 of zero count as straight segments, so tiny noise does
                    // not make otherwise equal polylines differ.
                    if (Math.Abs(b) > 1e-9)
                        sb.Append('b').Append(DvojnikiJedro.Mm(b));
                }
            }
            else if (e is DBText dt)
            {
                o.Tip = "TEXT";
                o.Besedilo = dt.TextString ?? "";
                sb.Append(DvojnikiJedro.Mm(dt.Position.X)).Append(',')
                  .Append(DvojnikiJedro.Mm(dt.Position.Y)).Append(',')
                  .Append(DvojnikiJedro.Mm(dt.Height));
            }
            else if (e is MText mt)
            {
                o.Tip = "MTEXT";
                o.Besedilo = mt.Contents ?? "";
                sb.Append(DvojnikiJedro.Mm(mt.Location.X)).Append(',')
                  .Append(DvojnikiJedro.Mm(mt.Location.Y)).Append(',')
                  .Append(DvojnikiJedro.Mm(mt.TextHeight));
            }
            else if (e is DBPoint po)
            {
                o.Tip = "POINT";
                sb.Append(DvojnikiJedro.Mm(po.Position.X)).Append(',')
                  .Append(DvojnikiJedro.Mm(po.Position.Y));
            }
            else if (e is Hatch h)
            {
                o.Tip = "HATCH";
                // A hatch is described only by its pattern name plus its extents.
                sb.Append(h.PatternName ?? "");
            }
            else
            {
                // ostalo: po vrsti (LINE, ARC, CIRCLE, ...)
                o.Tip = e.GetType().Name.ToUpperInvariant();
                // Other types are compared only by their type name and extents, so without extents
                // there is nothing to match.
                if (!o.ImaObseg)
                    return null;   // brez geometrije in brez obsega - ni kaj primerjati
            }

            if (o.ImaObseg)
            {
                // Extents follow a '|' in thousandths, so two entities differing by less than
                // about half a thousandth produce the same shape string.
                sb.Append('|').Append(DvojnikiJedro.Mm(o.X1)).Append(',').Append(DvojnikiJedro.Mm(o.Y1))
                  .Append(',').Append(DvojnikiJedro.Mm(o.X2)).Append(',').Append(DvojnikiJedro.Mm(o.Y2));
            }
            o.Oblika = sb.ToString();
            return o;
        }

        /// <summary>
        /// GALTALIO besedilne vrednosti iz XData, ločene z '|'.
        /// </summary>
        private static string Podatki(Entity e)
        {
            ResultBuffer rb = null;
            try
            {
                rb = e.GetXDataForApplication(Aplikacija);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // podatkov aplikacije ni mogoče prebrati
            }

            // A missing or unreadable XData gives an empty string, which keeps the entity out of
            // steps 2 and 3 of ZaBrisanje.
            if (rb == null)
                return "";

            StringBuilder sb = new StringBuilder();
            using (rb)
            {
                foreach (TypedValue tv in rb)
                {
                    // Only ASCII string values are joined; other type codes, such as the
                    // registered application name, are skipped.
                    if (tv.TypeCode != (int)DxfCode.ExtendedDataAsciiString)
                        continue;

                    if (sb.Length > 0)
                        sb.Append('|');
                    sb.Append(tv.Value?.ToString() ?? "");
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>Odtis entitete - obliko izračuna <see cref="UkaziDvojnikov"/>, izenačitev pa <see cref="DvojnikiJedro"/>.</summary>
    public sealed class Odtis
    {
        /// <summary>
        /// ZaBrisanje reports its decisions through this value, and Odstrani maps it back to an
        /// ObjectId.
        /// </summary>
        public long Rocaj;          // Handle, pri novih večji od meje
        public bool Nova;           // entiteta iz uvoza
        public string ImeSloja = "";
        public string Tip = "";     // LWPOLYLINE, TEXT, MTEXT, POINT, HATCH, ...
        public string Podatki = ""; // GALTALIO XData
        public string Besedilo = ""; // samo pri besedilu
        public string Oblika = "";  // geometrija
        public bool ImaObseg;
        public double X1, Y1, X2, Y2;

        /// <summary>
        /// The layer name is uppercased so layers compare case-insensitively, while type and data
        /// compare exactly.
        /// </summary>
        internal string Kljuc => ImeSloja.ToUpperInvariant() + "|" + Tip + "|" + Podatki;
        /// <summary>
        /// The full fingerprint used for exact matches in step 1.
        /// </summary>
        internal string Vse => Kljuc + "|" + Besedilo + "|" + Oblika;
    }

    /// <summary>
    /// Izenačevanje dvojnikov - ločeno od AutoCAD-a.
    /// </summary>
    public static class DvojnikiJedro
    {
        /// <summary>
        /// Slack, in drawing units, used only by Vsebuje.
        /// </summary>
        public const double Toleranca = 0.01;

        /// <returns>Handleji entitet, ki so odvečne</returns>
        public static HashSet<long> ZaBrisanje(IList<Odtis> vse)
        {
            HashSet<long> brisi = new HashSet<long>();

            List<Odtis> stare = vse.Where(o => !o.Nova).ToList();       // že v risbi
            List<Odtis> nove = vse.Where(o => o.Nova).ToList();         // iz uvoza
            // Duplicates need both sides, so an import with no old or no new entities on the
            // chosen layers erases nothing.
            if (nove.Count == 0 || stare.Count == 0)
                return brisi;

            Dictionary<string, List<Odtis>> starePoOdtisu = new Dictionary<string, List<Odtis>>(
                StringComparer.Ordinal);
            foreach (Odtis o in stare)
            {
                List<Odtis> s;
                // Identical old entities share one list under their common fingerprint.
                if (!starePoOdtisu.TryGetValue(o.Vse, out s))
                    starePoOdtisu[o.Vse] = s = new List<Odtis>();
                s.Add(o);
            }

            // 1) nova entiteta je identična že obstoječi
            HashSet<Odtis> zam = new HashSet<Odtis>();
            foreach (Odtis n in nove)
            {
                List<Odtis> s;
                if (!starePoOdtisu.TryGetValue(n.Vse, out s))
                    continue;

                // Every new entity matching some old one is marked, and each matched old entity
                // goes into zam so step 2 cannot erase it; Odtis has no Equals override, so zam
                // compares by reference.
                brisi.Add(n.Rocaj);
                foreach (Odtis z in s)
                    zam.Add(z);
            }

            // 2) entiteta s podatki in obsegom (brez besedila), ena stara in ena nova:
            //    odstrani se tista, ki jo obseg druge vsebuje
            HashSet<string> zamenjana = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> obdrzana = new HashSet<string>(StringComparer.Ordinal);
            // Candidates carry data and extents but no text; they are grouped by layer, type and
            // data.
            foreach (IGrouping<string, Odtis> sk in vse
                         .Where(o => o.Podatki.Length > 0 && o.ImaObseg
                             && o.Besedilo.Length == 0 && !DvojnikiJedro.JeNapis(o.Tip))
                         .GroupBy(o => o.Kljuc, StringComparer.Ordinal))
            {
                List<Odtis> s = sk.Where(o => !o.Nova).ToList();
                List<Odtis> n = sk.Where(o => o.Nova).ToList();

                // Only a group with exactly one old and one new entity is decided, and only if
                // step 1 did not already settle either of them.
                if (s.Count == 1 && n.Count == 1
                    && !zam.Contains(s[0]) && !brisi.Contains(n[0].Rocaj))
                {
                    // For old extents (0,0)-(10,10) and new (0.005,0)-(9.995,10), the old contains
                    // the new within 0.01, so the new one is erased; with equal extents this
                    // branch also wins, keeping the old one.
                    if (DvojnikiJedro.Vsebuje(s[0], n[0]))
                    {
                        brisi.Add(n[0].Rocaj);
                        obdrzana.Add(s[0].Podatki);
                    }
                    else if (DvojnikiJedro.Vsebuje(n[0], s[0]))
                    {
                        brisi.Add(s[0].Rocaj);
                        zamenjana.Add(s[0].Podatki);
                    }
                }
            }

            // 3) napisi z istimi podatki sledijo odločitvi iz 2)
            foreach (IGrouping<string, Odtis> sk in vse
                         .Where(o => DvojnikiJedro.JeNapis(o.Tip)
                             && o.Podatki.Length > 0
                             && (zamenjana.Contains(o.Podatki) || obdrzana.Contains(o.Podatki)))
                         .GroupBy(o => o.Kljuc + "|" + o.Besedilo, StringComparer.Ordinal))
            {
                // Texts already marked for erasing are left out, so only one old and one new
                // survivor count as a pair.
                List<Odtis> s = sk.Where(o => !o.Nova && !brisi.Contains(o.Rocaj)).ToList();
                List<Odtis> n = sk.Where(o => o.Nova && !brisi.Contains(o.Rocaj)).ToList();
                if (s.Count == 1 && n.Count == 1)
                    brisi.Add(zamenjana.Contains(s[0].Podatki) ? s[0].Rocaj : n[0].Rocaj);
            }

            return brisi;
        }

        internal static bool JeNapis(string tip)
        {
            return tip == "TEXT" || tip == "MTEXT";
        }

        internal static bool Vsebuje(Odtis a, Odtis b)
        {
            // Each side may stick out by up to Toleranca; only X and Y are compared.
            return b.X1 >= a.X1 - Toleranca && b.Y1 >= a.Y1 - Toleranca
                && b.X2 <= a.X2 + Toleranca && b.Y2 <= a.Y2 + Toleranca;
        }

        /// <summary>Celo število v tisočinkah, neodvisno od lokalnih nastavitev.</summary>
        public static string Mm(double v)
        {
            // Rounds to whole thousandths, so 2.5 becomes "2500" and 0.0017 becomes "2"; the
            // invariant culture keeps the text independent of local settings.
            return Math.Round(v * 1000.0).ToString("0", CultureInfo.InvariantCulture);
        }
    }
}
