// Stand-in for the AutoCAD .NET API (AutoCAD cannot be had here): the editor answers prompts from an input reader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class Editor
    {
        // Vrstica je odgovor na en poziv: prazna = Enter, *Cancel* ali konec vhoda = preklic,
        // točka = x,y[,z], entiteta se izbere s točko.
        internal static TextReader Vhod = Console.In;
        internal static TextWriter Izhod = Console.Out;
        /// <summary>
        /// A pick hits within one drawing unit, whereas AutoCAD sizes its pick aperture in screen
        /// pixels.
        /// </summary>
        internal const double Dopust = 1.0;

        private readonly Document _dokument;
        private ObjectId[] _izbrani = new ObjectId[0];
        private readonly ViewTableRecord _pogled = new ViewTableRecord
        {
            ViewDirection = Vector3d.ZAxis, Width = 420, Height = 297,
        };

        internal Editor(Document dokument) { _dokument = dokument; }

        public Matrix3d CurrentUserCoordinateSystem { get; set; }

        public void WriteMessage(string message) => Izhod.Write(message);
        public void WriteMessage(string message, params object[] parameter) => Izhod.Write(string.Format(message, parameter));

        /// <summary>
        /// Does nothing here, unlike AutoCAD, which regenerates the drawing display.
        /// </summary>
        public void Regen() { }

        public ViewTableRecord GetCurrentView()
        {
            var v = new ViewTableRecord();
            Prepisi(_pogled, v);
            return v;
        }

        public void SetCurrentView(ViewTableRecord value) => Prepisi(value, _pogled);

        private static void Prepisi(ViewTableRecord od, ViewTableRecord v)
        {
            v.CenterPoint = od.CenterPoint;
            v.Target = od.Target;
            v.ViewDirection = od.ViewDirection;
            v.Height = od.Height;
            v.Width = od.Width;
            v.ViewTwist = od.ViewTwist;
        }

        // Vrne null ob preklicu.
        private static string Beri(string poziv)
        {
            Izhod.Write(poziv);
            string v = Vhod.ReadLine();
            Izhod.WriteLine(v ?? "");
            if (v == null || v.Trim().Equals("*Cancel*", StringComparison.OrdinalIgnoreCase)) return null;
            return v;
        }

        private static bool Tocka(string v, out Point3d p)
        {
            p = default;
            string[] d = v.Split(',');
            double[] s = new double[3];
            if (d.Length < 2 || d.Length > 3) return false;
            for (int i = 0; i < d.Length; i++)
                if (!double.TryParse(d[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out s[i])) return false;
            p = new Point3d(s[0], s[1], s[2]);
            return true;
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions options) => GetCorner(options);

        public PromptPointResult GetCorner(PromptCornerOptions options)
        {
            while (true)
            {
                string v = Beri(options.Message);
                if (v == null) return new PromptPointResult(PromptStatus.Cancel);
                v = v.Trim();
                if (v == "") return new PromptPointResult(PromptStatus.None);
                if (Tocka(v, out Point3d p)) return new PromptPointResult(PromptStatus.OK, null, p);
                string k = options.Keywords.Najdi(v);
                if (k != null) return new PromptPointResult(PromptStatus.Keyword, k);
                Izhod.Write("\nInvalid point.");
            }
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            PromptStatus s = Stevilo(options, options.DefaultValue, false, out double d, out string k);
            return new PromptDoubleResult(s, k, d);
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            // The Enter default is fixed at 0, unlike AutoCAD, where PromptIntegerOptions carries
            // its own DefaultValue.
            PromptStatus s = Stevilo(options, 0, true, out double d, out string k);
            return new PromptIntegerResult(s, k, (int)d);
        }

        private static PromptStatus Stevilo(PromptNumericalOptions o, double privzeto, bool celo, out double d, out string k)
        {
            d = 0;
            k = null;
            while (true)
            {
                string v = Beri(o.Message);
                if (v == null) return PromptStatus.Cancel;
                v = v.Trim();
                if (v == "")
                {
                    if (!o.UseDefaultValue) return PromptStatus.None;
                    d = privzeto;
                    return PromptStatus.OK;
                }
                bool je;
                if (celo) { je = int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n); d = n; }
                else je = double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                if (je)
                {
                    if ((d < 0 && !o.AllowNegative) || (d == 0 && !o.AllowZero))
                    {
                        Izhod.Write("\nValue must be positive and nonzero.");
                        continue;
                    }
                    return PromptStatus.OK;
                }
                k = o.Keywords.Najdi(v);
                if (k != null) return PromptStatus.Keyword;
                Izhod.Write(celo ? "\nRequires an integer value." : "\nRequires numeric value.");
            }
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string v = Beri(options.Message);
                if (v == null) return new PromptResult(PromptStatus.Cancel);
                v = v.Trim();
                if (v == "")
                    return string.IsNullOrEmpty(options.Keywords.Default)
                        ? new PromptResult(PromptStatus.None)
                        : new PromptResult(PromptStatus.OK, options.Keywords.Default);
                string k = options.Keywords.Najdi(v);
                if (k != null) return new PromptResult(PromptStatus.OK, k);
                Izhod.Write("\nInvalid option keyword.");
            }
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

        public PromptResult GetString(PromptStringOptions options)
        {
            string v = Beri(options.Message);
            if (v == null) return new PromptResult(PromptStatus.Cancel);
            return new PromptResult(PromptStatus.OK, options.AllowSpaces ? v : v.Trim().Split(' ')[0]);
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string v = Beri(options.Message);
                if (v == null) return new PromptEntityResult(PromptStatus.Cancel);
                v = v.Trim();
                if (v == "") return new PromptEntityResult(PromptStatus.None);
                if (!Tocka(v, out Point3d p))
                {
                    string k = options.Keywords.Najdi(v);
                    if (k != null) return new PromptEntityResult(PromptStatus.Keyword, k);
                    Izhod.Write("\n*Invalid selection*");
                    continue;
                }
                Entity e = Poberi(p);
                if (e == null) Izhod.Write("\nNothing selected.");
                else if (!options.Dovoljen(e)) Izhod.Write(options.Zavrnitev);
                else return new PromptEntityResult(PromptStatus.OK, null, e.ObjectId, p);
            }
        }

        // Najbližja entiteta modelnega prostora znotraj dopusta; ob enaki razdalji blok, sicer zadnja narisana.
        private Entity Poberi(Point3d p) =>
            _dokument.Database.ModelSpaceEntitete().Reverse()
                .Select(e => new { e, d = e.RazdaljaDo(p) })
                .Where(x => x.d <= Dopust).OrderBy(x => x.d).ThenBy(x => !(x.e is BlockReference)).Select(x => x.e).FirstOrDefault();

        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            var izbrane = new List<ObjectId>();
            while (true)
            {
                string v = Beri(options.MessageForAdding ?? "\nSelect objects: ");
                if (v == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
                v = v.Trim();
                if (v == "") break;
                // Only single picked points and * or ALL are understood, while AutoCAD's object
                // selection also offers windows, crossings and other modes.
                if (v == "*" || v.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                {
                    izbrane = _dokument.Database.ModelSpaceEntitete()
                        .Where(e => filter == null || filter.Ustreza(e)).Select(e => e.ObjectId).ToList();
                    Izhod.Write(izbrane.Count + " found");
                    break;
                }
                Entity en = Tocka(v, out Point3d p) ? Poberi(p) : null;
                bool nova = en != null && (filter == null || filter.Ustreza(en)) && !izbrane.Contains(en.ObjectId);
                if (nova) izbrane.Add(en.ObjectId);
                Izhod.Write(nova ? "1 found" : "0 found");
            }
            return izbrane.Count == 0
                ? new PromptSelectionResult(PromptStatus.None, null)
                : new PromptSelectionResult(PromptStatus.OK, new Izbor(izbrane.ToArray()));
        }

        // Predizbira se porabi, ko jo ukaz prebere.
        public PromptSelectionResult SelectImplied()
        {
            ObjectId[] idji = _izbrani.Where(i => !i.IsErased).ToArray();
            _izbrani = new ObjectId[0];
            return idji.Length == 0
                ? new PromptSelectionResult(PromptStatus.None, null)
                : new PromptSelectionResult(PromptStatus.OK, new Izbor(idji));
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects) => _izbrani = (ObjectId[])selectedObjects.Clone();
    }
}
