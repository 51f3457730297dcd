// Stand-in for the AutoCAD .NET API (AutoCAD cannot be had here): entities other than curves.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Holds only some of AutoCAD's lineweights. Values such as ByBlock, ByLineWeightDefault and
    /// most widths are missing.
    /// </summary>
    public enum LineWeight
    {
        ByLayer = -1, LineWeight005 = 5, LineWeight013 = 13, LineWeight020 = 20, LineWeight030 = 30,
        LineWeight035 = 35, LineWeight050 = 50, LineWeight070 = 70
    }

    /// <summary>
    /// Only OnBothOperands exists here. AutoCAD also has ExtendThis, ExtendArgument and ExtendBoth,
    /// and IntersectWith here never extends a curve.
    /// </summary>
    public enum Intersect { OnBothOperands = 0 }
    /// <summary>
    /// AutoCAD also defines TextAlign, TextMid and TextFit (3 to 5). Here such values, as DxfIn
    /// casts them from code 72, stay unnamed, and DBText.Obseg places them like TextLeft.
    /// </summary>
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2 }
    /// <summary>
    /// AutoCAD's TextBottom and TextTop are missing. DBText.Obseg treats those values like
    /// TextBase.
    /// </summary>
    public enum TextVerticalMode { TextBase = 0, TextVerticalMid = 2 }
    public enum HatchLoopTypes { Default = 0 }
    /// <summary>
    /// AutoCAD also has UserDefined and CustomDefined, which are missing here.
    /// </summary>
    public enum HatchPatternType { PreDefined = 1 }
    public enum CellAlignment { MiddleLeft = 4, MiddleCenter = 5 }

    public abstract class Entity : DBObject
    {
        private string _sloj;
        internal Entity() { }

        public string Layer
        {
            get => _sloj ?? "0";
            set { if (Baza != null && !Baza.Sloji.Has(value)) throw new Exception("eKeyNotFound"); _sloj = value; }
        }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public int ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        public string Linetype { get; set; } = "ByLayer";
        public double LinetypeScale { get; set; } = 1;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public Transparency Transparency { get; set; }

        internal override void Dodan() { if (_sloj == null) _sloj = ((SymbolTableRecord)Baza.Clayer.Objekt).Name; }

        internal virtual IEnumerable<Point3d> Obseg() => Enumerable.Empty<Point3d>();
        public Extents3d GeometricExtents => Extents3d.Iz(Obseg());

        public virtual void TransformBy(Matrix3d transform) => throw new Exception("eNotApplicable");

        /// <summary>
        /// Works only when both entities are curves. For any other pair, including block references
        /// and text, no point is added, whereas AutoCAD intersects those too. intersectType and
        /// both markers are ignored.
        /// </summary>
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points,
            IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            if (this is Curve a && entityPointer is Curve b)
                foreach (Point3d p in Lok.Presecisca(a.Loki(), b.Loki()))
                    if (!points.Seznam.Any(q => q.DistanceTo(p) < 1e-8)) points.Add(p);
        }

        // Razdalja v ravnini XY do entitete: krivulje do najblizje tocke, drugo do obsega.
        internal virtual double RazdaljaDo(Point3d p)
        {
            Extents3d e;
            try { e = GeometricExtents; } catch (Exception) { return double.MaxValue; }
            double dx = Math.Max(0, Math.Max(e.MinPoint.X - p.X, p.X - e.MaxPoint.X));
            double dy = Math.Max(0, Math.Max(e.MinPoint.Y - p.Y, p.Y - e.MaxPoint.Y));
            return Math.Sqrt(dx * dx + dy * dy);
        }

        internal static double Xy(Point3d a, Point3d b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        // Kot in merilo, ki ju matrika da osi X pod kotom kot.
        internal static void Os(Matrix3d m, double kot, out double novKot, out double merilo)
        {
            Vector3d v = m.Vektor(new Vector3d(Math.Cos(kot), Math.Sin(kot), 0));
            novKot = Math.Atan2(v.Y, v.X);
            merilo = v.Length;
        }
    }

    public class BlockReference : Entity
    {
        private AttributeCollection _atributi;
        internal BlockReference() { _atributi = new AttributeCollection(this); }
        public BlockReference(Point3d position, ObjectId blockTableRecord) : this() { Position = position; BlockTableRecord = blockTableRecord; }
        internal override string DxfIme => "INSERT";
        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; set; }
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        /// <summary>
        /// Always false, and DynamicBlockTableRecord always gives the block the reference points
        /// to. Dynamic blocks are therefore never recognized, as they would be in AutoCAD.
        /// </summary>
        public bool IsDynamicBlock => false;
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public string Name => (BlockTableRecord.Objekt as BlockTableRecord)?.Name;
        public AttributeCollection AttributeCollection => _atributi;

        internal override IEnumerable<DBObject> Podrejeni() => _atributi.Seznam;
        internal override void Razkleni() { base.Razkleni(); _atributi = new AttributeCollection(_atributi.Lastnik) { Seznam = new List<AttributeReference>(_atributi.Seznam) }; }
        internal override void Odklopi() => _atributi = new AttributeCollection(this);

        internal Matrix3d Preslikava => Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
            * Matrix3d.Iz(new Vector3d(ScaleFactors.X, 0, 0), new Vector3d(0, ScaleFactors.Y, 0), new Vector3d(0, 0, ScaleFactors.Z), Point3d.Origin);

        internal override IEnumerable<Point3d> Obseg()
        {
            var t = new List<Point3d>();
            if (BlockTableRecord.Objekt is BlockTableRecord btr)
            {
                Matrix3d m = Preslikava;
                foreach (Entity e in btr.Entitete.Where(e => !e.Izbrisan))
                    try { t.AddRange(e.GeometricExtents.Oglisca().Select(p => p.TransformBy(m))); } catch (Exception) { }
            }
            foreach (AttributeReference a in _atributi.Seznam.Where(a => !a.Izbrisan && !a.Invisible))
                try { t.AddRange(a.Obseg()); } catch (Exception) { }
            return t;
        }

        public override void TransformBy(Matrix3d transform)
        {
            Os(transform, Rotation, out double kot, out double f);
            Position = Position.TransformBy(transform);
            Rotation = kot;
            ScaleFactors = new Scale3d(ScaleFactors.X * f, ScaleFactors.Y * f, ScaleFactors.Z * f);
            foreach (AttributeReference a in _atributi.Seznam) a.TransformBy(transform);
        }

        internal override double RazdaljaDo(Point3d p) => Xy(Position, p);
    }

    public sealed class AttributeCollection : IEnumerable
    {
        internal List<AttributeReference> Seznam = new List<AttributeReference>();
        internal readonly BlockReference Lastnik;
        internal AttributeCollection(BlockReference lastnik) { Lastnik = lastnik; }

        internal ObjectId AppendAttribute(AttributeReference atribut)
        {
            Lastnik.Zabelezi();
            Seznam.Add(atribut);
            if (Lastnik.Baza != null) return Lastnik.Baza.Dodaj(atribut);
            return ObjectId.Null;
        }

        public IEnumerator GetEnumerator() => Seznam.Where(a => !a.Izbrisan).Select(a => (object)a.ObjectId).ToList().GetEnumerator();
    }

    public class DBText : Entity
    {
        public DBText() { }
        internal override string DxfIme => "TEXT";
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public ObjectId TextStyleId { get; set; }

        internal override void Dodan() { base.Dodan(); if (TextStyleId.IsNull) TextStyleId = Baza.Textstyle; }

        private Point3d Sidro => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase ? Position : AlignmentPoint;

        // Sirina besedila je ocenjena na 0,6 visine na znak.
        internal override IEnumerable<Point3d> Obseg()
        {
            // For example, height 2.5, width factor 1 and the 4 characters of "ABCD" give w = 6.
            // AutoCAD measures the real glyphs instead, so these extents differ from its own.
            double w = 0.6 * Height * WidthFactor * (TextString ?? "").Length, h = Height;
            double x0 = HorizontalMode == TextHorizontalMode.TextCenter ? -w / 2 : HorizontalMode == TextHorizontalMode.TextRight ? -w : 0;
            double y0 = VerticalMode == TextVerticalMode.TextVerticalMid ? -h / 2 : 0;
            Matrix3d m = Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Sidro);
            Point3d s = Sidro;
            return new[] { (x0, y0), (x0 + w, y0), (x0 + w, y0 + h), (x0, y0 + h) }
                .Select(k => new Point3d(s.X + k.Item1, s.Y + k.Item2, s.Z).TransformBy(m)).ToList();
        }

        public override void TransformBy(Matrix3d transform)
        {
            Os(transform, Rotation, out double kot, out double f);
            Position = Position.TransformBy(transform);
            AlignmentPoint = AlignmentPoint.TransformBy(transform);
            Rotation = kot;
            Height *= f;
        }

        internal override double RazdaljaDo(Point3d p) => Xy(Sidro, p);
    }

    public class AttributeReference : DBText
    {
        /// <summary>
        /// The constructor is internal here, while AutoCAD's AttributeReference has a public
        /// constructor.
        /// </summary>
        internal AttributeReference() { }
        internal override string DxfIme => "ATTRIB";
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
    }

    // Atribut v bloku; ustvari ga le DxfIn (ATTDEF), vticnik ga ne bere.
    public class AttributeDefinition : DBText
    {
        /// <summary>
        /// The constructor and Tag, Prompt and Invisible are internal here, but public in AutoCAD.
        /// </summary>
        internal AttributeDefinition() { }
        internal override string DxfIme => "ATTDEF";
        internal string Tag { get; set; } = "";
        internal string Prompt { get; set; } = "";
        internal bool Invisible { get; set; }
    }

    public class MText : Entity
    {
        /// <summary>
        /// The constructor is internal here, while AutoCAD's MText has a public constructor.
        /// </summary>
        internal MText() { }
        internal override string DxfIme => "MTEXT";
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public string Contents { get; set; } = "";
        public string Text => Regex.Replace(Regex.Replace(Contents ?? "", @"\\P", "\r\n"), @"\\[A-Za-z][^;\\{}]*;|[{}]|\\[LlOoKk]", "");

        internal override IEnumerable<Point3d> Obseg()
        {
            string[] vrstice = Text.Split('\n');
            double w = 0.6 * TextHeight * vrstice.Max(v => v.TrimEnd('\r').Length), h = TextHeight * (1 + 1.66 * (vrstice.Length - 1));
            return new[] { Location, new Point3d(Location.X + w, Location.Y - h, Location.Z) };
        }

        public override void TransformBy(Matrix3d transform)
        {
            Os(transform, 0, out _, out double f);
            Location = Location.TransformBy(transform);
            TextHeight *= f;
        }

        internal override double RazdaljaDo(Point3d p) => Xy(Location, p);
    }

    public class DBPoint : Entity
    {
        public DBPoint(Point3d position) { Position = position; }
        internal override string DxfIme => "POINT";
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> Obseg() => new[] { Position };
        public override void TransformBy(Matrix3d transform) => Position = Position.TransformBy(transform);
        internal override double RazdaljaDo(Point3d p) => Xy(Position, p);
    }

    public class Hatch : Entity
    {
        internal List<List<Point2d>> Zanke = new List<List<Point2d>>();
        public Hatch() { }
        internal override string DxfIme => "HATCH";
        public HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;
        public string PatternName { get; private set; } = "";
        public bool Associative { get; set; }
        public double PatternAngle { get; set; }
        public double PatternScale { get; set; } = 1;
        internal override void Razkleni() { base.Razkleni(); Zanke = Zanke.Select(z => new List<Point2d>(z)).ToList(); }

        public void SetHatchPattern(HatchPatternType patternType, string patternName) { PatternType = patternType; PatternName = patternName; }
        /// <summary>
        /// loopType and bulgeCollection are ignored. Only the vertices are kept, so arc segments
        /// become straight and every loop is treated alike, unlike AutoCAD.
        /// </summary>
        public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertexCollection, DoubleCollection bulgeCollection) =>
            Zanke.Add(new List<Point2d>(vertexCollection.Seznam));
        /// <summary>
        /// Only checks that a loop exists, and underEstimateNumLines is ignored. AutoCAD computes
        /// the hatch pattern lines here.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { if (Zanke.Count == 0) throw new Exception("eInvalidInput"); }

        internal override IEnumerable<Point3d> Obseg() => Zanke.SelectMany(z => z).Select(t => new Point3d(t.X, t.Y, 0)).ToList();

        public override void TransformBy(Matrix3d transform)
        {
            Zanke = Zanke.Select(z => z.Select(t => { Point3d q = new Point3d(t.X, t.Y, 0).TransformBy(transform); return new Point2d(q.X, q.Y); }).ToList()).ToList();
        }
    }

    public class Solid : Entity
    {
        internal Point3d[] Oglisca;
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4) { Oglisca = new[] { pointer1, pointer2, pointer3, pointer4 }; }
        internal override string DxfIme => "SOLID";
        internal override void Razkleni() { base.Razkleni(); Oglisca = (Point3d[])Oglisca.Clone(); }
        internal override IEnumerable<Point3d> Obseg() => Oglisca;
        public override void TransformBy(Matrix3d transform) => Oglisca = Oglisca.Select(p => p.TransformBy(transform)).ToArray();
    }

    // Le vrsta: nic je ne ustvari.
    public class Region : Entity
    {
        /// <summary>
        /// Region keeps the base TransformBy, which throws eNotApplicable, while AutoCAD regions
        /// can be transformed.
        /// </summary>
        internal Region() { }
    }

    public class AlignedDimension : Entity
    {
        internal Point3d Tocka1, Tocka2, TockaKote;
        internal string Besedilo;
        internal ObjectId Slog;
        public AlignedDimension(Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
        {
            Tocka1 = line1Point; Tocka2 = line2Point; TockaKote = dimensionLinePoint; Besedilo = dimensionText; Slog = dimensionStyle;
        }
        internal override string DxfIme => "DIMENSION";
        internal override IEnumerable<Point3d> Obseg() => new[] { Tocka1, Tocka2, TockaKote };
        public override void TransformBy(Matrix3d transform)
        {
            Tocka1 = Tocka1.TransformBy(transform); Tocka2 = Tocka2.TransformBy(transform); TockaKote = TockaKote.TransformBy(transform);
        }
    }

    public class Table : BlockReference
    {
        internal Cell[,] Celice = new Cell[0, 0];
        internal Column[] Stolpci = new Column[0];
        public Table() { }
        internal override string DxfIme => "ACAD_TABLE";
        public ObjectId TableStyle { get; set; }
        public CellRange Cells => new CellRange(this, 0, 0, Celice.GetLength(0) - 1, Celice.GetLength(1) - 1);
        public ColumnsCollection Columns => new ColumnsCollection(Stolpci);

        public void SetSize(int numRows, int numCols)
        {
            var nove = new Cell[numRows, numCols];
            for (int r = 0; r < numRows; r++)
                for (int c = 0; c < numCols; c++)
                    nove[r, c] = r < Celice.GetLength(0) && c < Celice.GetLength(1) ? Celice[r, c] : new Cell(this, r, c);
            Celice = nove;
            Stolpci = Enumerable.Range(0, numCols).Select(c => c < Stolpci.Length ? Stolpci[c] : new Column()).ToArray();
        }

        /// <summary>
        /// The body is empty. AutoCAD recomputes the table's layout and graphics here, while Obseg
        /// works out the size directly from columns and cells.
        /// </summary>
        public void GenerateLayout() { }

        internal override void Razkleni()
        {
            base.Razkleni();
            var k = new Cell[Celice.GetLength(0), Celice.GetLength(1)];
            for (int r = 0; r < k.GetLength(0); r++)
                for (int c = 0; c < k.GetLength(1); c++) k[r, c] = Celice[r, c].Kopija();
            Celice = k;
            Stolpci = Stolpci.Select(s => new Column { Width = s.Width }).ToArray();
        }

        // Vrstica je visoka dvakratno visino besedila (privzeto 2,5), tabela raste od Position navzdol.
        internal override IEnumerable<Point3d> Obseg()
        {
            double w = Stolpci.Sum(s => s.Width), h = 0;
            for (int r = 0; r < Celice.GetLength(0); r++)
            {
                double v = 2.5;
                for (int c = 0; c < Celice.GetLength(1); c++) v = Math.Max(v, Celice[r, c].Visina ?? 0);
                h += 2 * v;
            }
            Matrix3d m = Preslikava;
            return new[] { new Point3d(0, 0, 0), new Point3d(w, 0, 0), new Point3d(0, -h, 0), new Point3d(w, -h, 0) }.Select(p => p.TransformBy(m)).ToList();
        }
    }

    public class CellRange
    {
        private readonly Table _t;
        private readonly int _r0, _c0, _r1, _c1;
        internal CellRange(Table t, int r0, int c0, int r1, int c1) { _t = t; _r0 = r0; _c0 = c0; _r1 = r1; _c1 = c1; }

        public Cell this[int row, int column] =>
            row < 0 || column < 0 || row >= _t.Celice.GetLength(0) || column >= _t.Celice.GetLength(1) ? throw new Exception("eInvalidIndex") : _t.Celice[row, column];

        private IEnumerable<Cell> Vse()
        {
            for (int r = _r0; r <= _r1; r++) for (int c = _c0; c <= _c1; c++) yield return _t.Celice[r, c];
        }

        private T? Enaka<T>(Func<Cell, T?> f) where T : struct
        {
            List<T?> v = Vse().Select(f).Distinct().ToList();
            return v.Count == 1 ? v[0] : null;
        }

        public double? TextHeight { get => Enaka(c => c.Visina); set { foreach (Cell c in Vse()) c.Visina = value; } }
        public CellAlignment? Alignment { get => Enaka(c => c.Poravnava); set { foreach (Cell c in Vse()) c.Poravnava = value; } }
    }

    public sealed class Cell : CellRange
    {
        internal double? Visina;
        internal CellAlignment? Poravnava;
        private readonly Table _t; private readonly int _r, _c;
        internal Cell(Table t, int r, int c) : base(t, r, c, r, c) { _t = t; _r = r; _c = c; }
        public string TextString { get; set; } = "";
        internal Cell Kopija() => new Cell(_t, _r, _c) { Visina = Visina, Poravnava = Poravnava, TextString = TextString };
    }

    public sealed class Column
    {
        internal Column() { }
        public double Width { get; set; } = 63.5;
    }

    public sealed class ColumnsCollection
    {
        private readonly Column[] _s;
        internal ColumnsCollection(Column[] s) { _s = s; }
        public Column this[int index] => _s[index];
    }
}
