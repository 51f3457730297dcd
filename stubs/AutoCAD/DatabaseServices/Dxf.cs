// Stand-in for the AutoCAD .NET API (AutoCAD cannot be had here): a side drawing read from a plain
// ASCII DXF (LAYER and APPID tables, blocks, entities, XData) and its insertion into another drawing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class Database
    {
        /// <summary>
        /// Both arguments are ignored and the parameterless constructor always runs. In AutoCAD,
        /// buildDefaultDrawing false gives a drawing without default contents, meant to be filled
        /// by a read such as DxfIn.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument) : this() { }

        // Zapis je skupina parov "koda, vrednost" od kode 0 do naslednje; ATTRIB-i za INSERT-om do SEQEND so njegovi.
        public void DxfIn(string fileName, string logFilename)
        {
            // logFilename is never used, so no log is written, whereas AutoCAD writes its DXF
            // import log there. Only ASCII DXF is read, as code and value line pairs. Tables other
            // than LAYER and APPID, such as LTYPE and STYLE, are skipped, while AutoCAD reads
            // every table.
            if (!File.Exists(fileName)) throw new Exception("eFileNotFound");
            string[] v = File.ReadAllLines(fileName);
            var zapisi = new List<List<(int K, string V)>>();
            for (int i = 0; i + 1 < v.Length; i += 2)
            {
                if (!int.TryParse(v[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int k)) throw new Exception("eInvalidDxfCode");
                if (k == 0) zapisi.Add(new List<(int, string)>());
                else if (zapisi.Count == 0) throw new Exception("eBadDxfSequence");
                zapisi[zapisi.Count - 1].Add((k, Regex.Replace(v[i + 1], @"\\U\+([0-9A-Fa-f]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString())));
            }
            string oddelek = "";
            BlockTableRecord blok = null;
            BlockReference vstavek = null;
            foreach (var z in zapisi)
            {
                string vrsta = z[0].V.Trim(), ime = Niz(z, 2);
                if (vrsta == "EOF") break;
                if (vrsta == "SECTION") oddelek = ime;
                else if (oddelek == "TABLES" && vrsta == "APPID") Registriraj(ime);
                else if (oddelek == "TABLES" && vrsta == "LAYER")
                {
                    var l = (LayerTableRecord)Sloji.Najdi(Sloj(ime));
                    int barva = Celo(z, 62, 7);
                    // Negativna barva: sloj je izklopljen.
                    l.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)Math.Abs(barva));
                    l.IsOff = barva < 0;
                    l.IsFrozen = (Celo(z, 70) & 1) == 1;
                    if (Tipi.Has(Niz(z, 6))) l.LinetypeObjectId = Tipi[Niz(z, 6)];
                }
                else if (oddelek == "BLOCKS" && vrsta == "BLOCK")
                {
                    blok = Bloki.Najdi(ime) as BlockTableRecord;
                    if (blok == null) Bloki.Add(blok = new BlockTableRecord { Name = ime });
                }
                else if (vrsta == "ENDBLK") blok = null;
                else if (vrsta == "SEQEND") vstavek = null;
                else if (vrsta == "ATTRIB") vstavek?.AttributeCollection.AppendAttribute((AttributeReference)Entiteta(z));
                else if (oddelek == "ENTITIES" || blok != null)
                {
                    Entity e = Entiteta(z);
                    if (e != null) (blok ?? Model).AppendEntity(e);
                    vstavek = e as BlockReference;
                }
            }
        }

        // Kot AutoCAD: sloji, aplikacije in bloki z imenom, ki ga risba ze ima, ostanejo njeni; modelni prostor vira
        // pride preslikan s transform. Ob napaki transakcija risbo vrne v prejsnje stanje.
        public void Insert(Matrix3d transform, Database dataBase, bool preserveSourceDatabase)
        {
            // preserveSourceDatabase is ignored. Source objects are only cloned and the source
            // drawing is left as it was, while in AutoCAD false lets objects be moved out of it.
            using (Transaction t = TransactionManager.StartTransaction())
            {
                foreach (SymbolTableRecord a in dataBase.Aplikacije.Zapisi.Where(a => !a.Izbrisan)) Registriraj(a.Name);
                foreach (LayerTableRecord l in dataBase.Sloji.Zapisi.Where(l => !l.Izbrisan && !Sloji.Has(l.Name)).ToList())
                {
                    var k = (LayerTableRecord)l.Clone();
                    string tip = (l.LinetypeObjectId.Objekt as SymbolTableRecord)?.Name;
                    // A linetype this drawing lacks is not brought over, and the copied layer gets
                    // ObjectId.Null instead. AutoCAD's Insert clones the referenced linetype into
                    // the target.
                    k.LinetypeObjectId = tip != null && Tipi.Has(tip) ? Tipi[tip] : ObjectId.Null;
                    Sloji.Add(k);
                }
                List<BlockTableRecord> novi = dataBase.Bloki.Zapisi.Cast<BlockTableRecord>().Where(b => !b.Izbrisan && !Bloki.Has(b.Name)).ToList();
                foreach (BlockTableRecord b in novi) Bloki.Add((BlockTableRecord)b.Clone());
                foreach (BlockTableRecord b in novi)
                    foreach (Entity e in b.Entitete.Where(e => !e.Izbrisan)) Prenesi(e, (BlockTableRecord)Bloki.Najdi(b.Name), Matrix3d.Identity);
                foreach (Entity e in dataBase.ModelSpaceEntitete()) Prenesi(e, Model, transform);
                t.Commit();
            }
        }

        // Kopija entitete v tej risbi: blok in slog besedila po imenu, atributi z njo.
        private void Prenesi(Entity e, BlockTableRecord cilj, Matrix3d m)
        {
            Entity k = Kopija(e);
            cilj.AppendEntity(k);
            if (e is BlockReference b)
                foreach (AttributeReference a in b.AttributeCollection.Seznam.Where(a => !a.Izbrisan))
                    ((BlockReference)k).AttributeCollection.AppendAttribute((AttributeReference)Kopija(a));
            k.TransformBy(m);
        }

        private Entity Kopija(Entity e)
        {
            var k = (Entity)e.Clone();
            if (k is BlockReference b) b.BlockTableRecord = Bloki[((BlockReference)e).Name];
            if (k is DBText t)
            {
                string slog = (t.TextStyleId.Objekt as SymbolTableRecord)?.Name;
                // As with linetypes, a text style this drawing lacks is not copied and gives
                // ObjectId.Null, where AutoCAD's Insert brings the style along.
                t.TextStyleId = slog != null && SlogiBesedila.Has(slog) ? SlogiBesedila[slog] : ObjectId.Null;
            }
            return k;
        }

        private void Registriraj(string ime) { if (!Aplikacije.Has(ime)) Aplikacije.Add(new RegAppTableRecord { Name = ime }); }

        // Sloj, ki ga tabela ne navaja, nastane kot v AutoCAD-u.
        private string Sloj(string ime) { if (!Sloji.Has(ime)) Sloji.Add(new LayerTableRecord { Name = ime }); return ime; }

        // Koti so v DXF v stopinjah; vrste, ki jih DXF orodij ne pisejo, se preskocijo.
        private Entity Entiteta(List<(int K, string V)> z)
        {
            Point3d T(int k) => new Point3d(Stevilo(z, k), Stevilo(z, k + 10), Stevilo(z, k + 20));
            string vrsta = z[0].V.Trim();
            Entity e;
            // Only LWPOLYLINE, TEXT, ATTDEF, ATTRIB, CIRCLE, POINT and INSERT are built. Every
            // other entity type gives null and is dropped, whereas AutoCAD reads them all.
            if (vrsta == "LWPOLYLINE")
            {
                var p = new Polyline { Closed = (Celo(z, 70) & 1) == 1, Elevation = Stevilo(z, 38) };
                double w = Stevilo(z, 43);
                // Vozel zacne koda 10; 20 je njegov y, 40/41 sirini, 42 izboklina.
                var vozli = new List<double[]>();
                foreach ((int k, string v) in z.TakeWhile(c => c.K < 1000))
                {
                    if (k == 10) vozli.Add(new[] { Dbl(v), 0, 0, w, w });
                    else if (vozli.Count > 0 && (k == 20 || k == 40 || k == 41 || k == 42)) vozli[vozli.Count - 1][k == 20 ? 1 : k == 42 ? 2 : k - 37] = Dbl(v);
                }
                for (int i = 0; i < vozli.Count; i++) p.AddVertexAt(i, new Point2d(vozli[i][0], vozli[i][1]), vozli[i][2], vozli[i][3], vozli[i][4]);
                e = p;
            }
            else if (vrsta == "TEXT" || vrsta == "ATTDEF" || vrsta == "ATTRIB")
            {
                bool skrit = (Celo(z, 70) & 1) == 1;
                DBText t = vrsta == "TEXT" ? new DBText()
                    : vrsta == "ATTDEF" ? new AttributeDefinition { Tag = Niz(z, 2), Prompt = Niz(z, 3), Invisible = skrit }
                    : new AttributeReference { Tag = Niz(z, 2), Invisible = skrit };
                t.Position = T(10);
                t.AlignmentPoint = T(11);
                t.Height = Stevilo(z, 40);
                t.TextString = Niz(z, 1);
                t.Rotation = Stevilo(z, 50) * Math.PI / 180;
                t.WidthFactor = Stevilo(z, 41, 1);
                t.HorizontalMode = (TextHorizontalMode)Celo(z, 72);
                t.VerticalMode = (TextVerticalMode)Celo(z, vrsta == "TEXT" ? 73 : 74);
                e = t;
            }
            else if (vrsta == "CIRCLE") e = new Circle(T(10), Vector3d.ZAxis, Stevilo(z, 40));
            else if (vrsta == "POINT") e = new DBPoint(T(10));
            else if (vrsta == "INSERT")
                e = new BlockReference(T(10), Bloki[Niz(z, 2)])
                {
                    Rotation = Stevilo(z, 50) * Math.PI / 180,
                    ScaleFactors = new Scale3d(Stevilo(z, 41, 1), Stevilo(z, 42, 1), Stevilo(z, 43, 1))
                };
            else return null;
            e.Layer = Sloj(Niz(z, 8, "0"));
            if (Niz(z, 62, null) != null) e.ColorIndex = Celo(z, 62);
            // XData: 1001 zacne skupino aplikacije; 1040-1042 so realna, 1070/1071 cela stevila, drugo nizi.
            int x = z.FindIndex(c => c.K == (int)DxfCode.ExtendedDataRegAppName);
            if (x >= 0)
            {
                // Point codes from 1010 up stay as separate string values, one per code. AutoCAD
                // instead gathers X, Y and Z into one Point3d value.
                TypedValue[] xd = z.Skip(x).Select(c => new TypedValue(c.K,
                    c.K >= 1040 && c.K <= 1042 ? Dbl(c.V) : c.K == 1070 ? (short)Dbl(c.V) : c.K == 1071 ? (int)Dbl(c.V) : (object)c.V)).ToArray();
                foreach (TypedValue a in xd.Where(a => a.TypeCode == (int)DxfCode.ExtendedDataRegAppName)) Registriraj((string)a.Value);
                e.XData = new ResultBuffer(xd);
            }
            return e;
        }

        private static string Niz(List<(int K, string V)> z, int k, string privzeto = "")
        {
            foreach ((int K, string V) c in z) if (c.K == k) return c.V;
            return privzeto;
        }

        private static double Dbl(string v) => double.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture);
        private static double Stevilo(List<(int K, string V)> z, int k, double privzeto = 0) { string v = Niz(z, k, null); return v == null ? privzeto : Dbl(v); }
        private static int Celo(List<(int K, string V)> z, int k, int privzeto = 0) => (int)Stevilo(z, k, privzeto);
    }
}
