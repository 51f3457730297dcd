// Stand-in for the AutoCAD .NET API (AutoCAD cannot be had here): the in-memory drawing, ids,
// handles, transactions, objects, dictionaries, XData and symbol tables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1 }

    public enum DxfCode
    {
        Operator = -4, Start = 0, Text = 1, Real = 40, HardPointerId = 340,
        ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001
    }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId
    {
        internal readonly DBObject Objekt;
        internal ObjectId(DBObject o) { Objekt = o; }
        public static ObjectId Null => default;
        public bool IsNull => Objekt == null;
        public bool IsErased => Objekt != null && Objekt.Izbrisan;
        public bool IsValid => Objekt != null && Objekt.Baza != null;
        public Handle Handle => Objekt == null ? new Handle(0) : Objekt.Handle;
        public RXClass ObjectClass => Objekt == null ? null : new RXClass(Objekt.DxfIme);
        public static bool operator ==(ObjectId a, ObjectId b) => ReferenceEquals(a.Objekt, b.Objekt);
        public static bool operator !=(ObjectId a, ObjectId b) => !ReferenceEquals(a.Objekt, b.Objekt);
        public override bool Equals(object obj) => obj is ObjectId o && o == this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Objekt);
        public override string ToString() => "(" + Handle.Value + ")";
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
        public override bool Equals(object obj) => obj is TypedValue t && t.TypeCode == TypeCode && Equals(t.Value, Value);
        public override int GetHashCode() => TypeCode;
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    public sealed class ResultBuffer : DisposableWrapper, IEnumerable
    {
        internal readonly List<TypedValue> Seznam;
        public ResultBuffer(params TypedValue[] values) { Seznam = new List<TypedValue>(values ?? new TypedValue[0]); }
        public ResultBufferEnumerator GetEnumerator() => new ResultBufferEnumerator(Seznam);
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static bool operator ==(ResultBuffer a, ResultBuffer b) =>
            ReferenceEquals(a, b) || (a is not null && b is not null && a.Seznam.SequenceEqual(b.Seznam));
        public static bool operator !=(ResultBuffer a, ResultBuffer b) => !(a == b);
        public override bool Equals(object obj) => obj is ResultBuffer r && r == this;
        public override int GetHashCode() => Seznam.Count;
    }

    public sealed class ResultBufferEnumerator : IEnumerator
    {
        private readonly List<TypedValue> _s; private int _i = -1;
        internal ResultBufferEnumerator(List<TypedValue> s) { _s = s; }
        public TypedValue Current => _s[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _s.Count;
        void IEnumerator.Reset() => _i = -1;
    }

    public abstract class DBObject : RXObject
    {
        internal Database Baza;
        internal long Rocaj;
        internal bool Izbrisan;
        internal List<TypedValue> Xpodatki = new List<TypedValue>();

        internal DBObject() { }
        internal virtual string DxfIme => "";
        internal virtual IEnumerable<DBObject> Podrejeni() => Enumerable.Empty<DBObject>();
        internal virtual void Dodan() { }

        public Database Database => Baza;
        public Handle Handle => new Handle(Rocaj);
        public ObjectId ObjectId => Baza == null ? ObjectId.Null : new ObjectId(this);
        public bool IsErased => Izbrisan;
        public void Erase() { Zabelezi(); Izbrisan = true; }
        public bool IsWriteEnabled => Baza == null || Baza.TransactionManager.Odprt(this);
        public void UpgradeOpen() { if (IsWriteEnabled) throw new Exception("eWasOpenForWrite"); Zabelezi(); }
        internal void Zabelezi() => Baza?.TransactionManager.Zabelezi(this);

        public ResultBuffer XData
        {
            get => Xpodatki.Count == 0 ? null : new ResultBuffer(Xpodatki.ToArray());
            set
            {
                if (value == null) return;
                List<TypedValue> v = value.Seznam;
                for (int i = 0, j; i < v.Count; i = j)
                {
                    if (v[i].TypeCode != (int)DxfCode.ExtendedDataRegAppName) throw new Exception("eBadDxfSequence");
                    string app = v[i].Value as string;
                    if (Baza != null && !Baza.Aplikacije.Has(app)) throw new Exception("eRegappIdNotFound");
                    for (j = i + 1; j < v.Count && v[j].TypeCode != (int)DxfCode.ExtendedDataRegAppName; j++) { }
                    Zabelezi();
                    int k = Skupina(app, out int n);
                    if (k >= 0) Xpodatki.RemoveRange(k, n);
                    if (j - i > 1) Xpodatki.AddRange(v.GetRange(i, j - i));
                }
            }
        }

        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            int k = Skupina(applicationName, out int n);
            return k < 0 ? null : new ResultBuffer(Xpodatki.GetRange(k, n).ToArray());
        }

        private int Skupina(string app, out int n)
        {
            n = 0;
            int k = Xpodatki.FindIndex(t => t.TypeCode == (int)DxfCode.ExtendedDataRegAppName &&
                string.Equals(t.Value as string, app, StringComparison.OrdinalIgnoreCase));
            if (k < 0) return -1;
            for (n = 1; k + n < Xpodatki.Count && Xpodatki[k + n].TypeCode != (int)DxfCode.ExtendedDataRegAppName; n++) { }
            return k;
        }

        // Posnetek stanja za razveljavitev transakcije: plitva kopija, ki ji Razkleni zamenja spremenljive zbirke.
        internal DBObject Kopija() { var k = (DBObject)MemberwiseClone(); k.Razkleni(); return k; }
        internal virtual void Razkleni() { Xpodatki = new List<TypedValue>(Xpodatki); }

        internal void Obnovi(DBObject posnetek)
        {
            for (Type t = GetType(); t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(this, f.GetValue(posnetek));
        }

        public override object Clone()
        {
            DBObject k = Kopija();
            k.Baza = null; k.Rocaj = 0; k.Izbrisan = false;
            k.Odklopi();
            return k;
        }
        internal virtual void Odklopi() { }
    }

    public sealed class DBObjectCollection : DisposableWrapper, IEnumerable
    {
        internal readonly List<DBObject> Seznam = new List<DBObject>();
        internal DBObjectCollection() { }
        internal void Add(DBObject o) => Seznam.Add(o);
        public IEnumerator GetEnumerator() => Seznam.GetEnumerator();
    }

    public sealed partial class Database : RXObject
    {
        private long _naslednji = 0x20;
        private readonly Dictionary<long, DBObject> _poRocaju = new Dictionary<long, DBObject>();
        internal readonly BlockTable Bloki;
        internal readonly BlockTableRecord Model;
        internal readonly LayerTable Sloji;
        internal readonly LinetypeTable Tipi;
        internal readonly TextStyleTable SlogiBesedila;
        internal readonly DimStyleTable SlogiKot;
        internal readonly RegAppTable Aplikacije;
        internal readonly DBDictionary Imeniki;

        internal Database()
        {
            TransactionManager = new TransactionManager();
            Dodaj(Bloki = new BlockTable());
            Bloki.Add(Model = new BlockTableRecord { Name = "*Model_Space" });
            Bloki.Add(new BlockTableRecord { Name = "*Paper_Space" });
            Dodaj(Tipi = new LinetypeTable());
            foreach (string ime in new[] { "ByBlock", "ByLayer", "Continuous" }) Tipi.Add(new LinetypeTableRecord { Name = ime });
            Dodaj(Sloji = new LayerTable());
            Clayer = Sloji.Add(new LayerTableRecord { Name = "0" });
            Dodaj(SlogiBesedila = new TextStyleTable());
            Textstyle = SlogiBesedila.Add(new TextStyleTableRecord { Name = "Standard", FileName = "txt" });
            Dodaj(SlogiKot = new DimStyleTable());
            SlogiKot.Add(new DimStyleTableRecord { Name = "Standard" });
            Dodaj(Aplikacije = new RegAppTable());
            Aplikacije.Add(new RegAppTableRecord { Name = "ACAD" });
            Dodaj(Imeniki = new DBDictionary());
            var postavitve = new DBDictionary();
            Imeniki.SetAt("ACAD_LAYOUT", postavitve);
            postavitve.SetAt("Model", new Layout());
            postavitve.SetAt("Layout1", new Layout());
            var slogiTabel = new DBDictionary();
            Imeniki.SetAt("ACAD_TABLESTYLE", slogiTabel);
            Tablestyle = slogiTabel.SetAt("Standard", new SlogTabele());
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId => Bloki.ObjectId;
        public ObjectId LayerTableId => Sloji.ObjectId;
        public ObjectId LinetypeTableId => Tipi.ObjectId;
        public ObjectId TextStyleTableId => SlogiBesedila.ObjectId;
        public ObjectId DimStyleTableId => SlogiKot.ObjectId;
        public ObjectId RegAppTableId => Aplikacije.ObjectId;
        public ObjectId NamedObjectsDictionaryId => Imeniki.ObjectId;
        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId Tablestyle { get; set; }
        public bool TileMode { get; set; } = true;

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier) =>
            _poRocaju.TryGetValue(objHandle.Value, out DBObject o) ? o.ObjectId : throw new Exception("eUnknownHandle");

        // Dolzine vzorcev nekaj tipov crt iz acad.lin (v palcih; datoteke *iso* v mm).
        private static readonly Dictionary<string, double> _vzorci = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["BORDER"] = 1.75, ["CENTER"] = 2.0, ["DASHDOT"] = 1.0, ["DASHED"] = 0.75, ["DIVIDE"] = 1.25,
            ["DOT"] = 0.25, ["HIDDEN"] = 0.375, ["PHANTOM"] = 2.5, ["DASHED2"] = 0.375, ["CENTER2"] = 1.125, ["HIDDEN2"] = 0.1875
        };

        /// <summary>
        /// The file is never read in this stub. Only names in the table above load, with their
        /// pattern length taken from it and multiplied by 25.4 when the file name contains iso.
        /// AutoCAD reads the linetype from the named file.
        /// </summary>
        public void LoadLineTypeFile(string lineTypeName, string filename)
        {
            if (!_vzorci.TryGetValue(lineTypeName, out double d)) throw new Exception("eUndefinedLineType");
            if (Tipi.Has(lineTypeName)) throw new Exception("eDuplicateRecordName");
            bool iso = (filename ?? "").IndexOf("iso", StringComparison.OrdinalIgnoreCase) >= 0;
            Tipi.Add(new LinetypeTableRecord { Name = lineTypeName.ToUpperInvariant(), PatternLength = iso ? d * 25.4 : d });
        }

        internal ObjectId Dodaj(DBObject o)
        {
            if (o.Baza != null) throw new Exception("eAlreadyInDb");
            o.Baza = this; o.Izbrisan = false; o.Rocaj = _naslednji++;
            _poRocaju[o.Rocaj] = o;
            TransactionManager.Dodan(o);
            o.Dodan();
            foreach (DBObject p in o.Podrejeni().ToList()) if (p.Baza == null) Dodaj(p);
            return o.ObjectId;
        }

        internal void Odstrani(DBObject o) { _poRocaju.Remove(o.Rocaj); o.Baza = null; o.Izbrisan = true; }

        internal IEnumerable<Entity> ModelSpaceEntitete() => Model.Entitete.Where(e => !e.Izbrisan).ToList();
    }

    public class TransactionManager : RXObject
    {
        internal readonly List<Transaction> Sklad = new List<Transaction>();
        internal TransactionManager() { }
        public Transaction StartTransaction() { var t = new Transaction(this); Sklad.Add(t); return t; }
        public OpenCloseTransaction StartOpenCloseTransaction() { var t = new OpenCloseTransaction(this); Sklad.Add(t); return t; }
        internal void Zabelezi(DBObject o) { if (Sklad.Count > 0) Sklad[Sklad.Count - 1].Zabelezi(o); }
        internal void Dodan(DBObject o) { if (Sklad.Count > 0) Sklad[Sklad.Count - 1].Dodani.Add(o); }
        internal bool Odprt(DBObject o) => Sklad.Any(t => t.Dodani.Contains(o) || t.Posnetki.ContainsKey(o));
    }

    public class Transaction : RXObject
    {
        private readonly TransactionManager _upravitelj;
        internal readonly Dictionary<DBObject, DBObject> Posnetki = new Dictionary<DBObject, DBObject>(ReferenceEqualityComparer.Instance);
        internal readonly HashSet<DBObject> Dodani = new HashSet<DBObject>(ReferenceEqualityComparer.Instance);
        private bool _koncana;
        internal Transaction(TransactionManager upravitelj) { _upravitelj = upravitelj; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.IsNull) throw new Exception("eNullObjectId");
            DBObject o = id.Objekt;
            if (o.Izbrisan && !openErased) throw new Exception("eWasErased");
            // Only ForWrite records a snapshot for Abort. Nothing in this stub stops changes to an
            // object opened ForRead, since Erase and the setters here do not check IsWriteEnabled;
            // AutoCAD throws eNotOpenForWrite.
            if (mode == OpenMode.ForWrite) Zabelezi(o);
            return o;
        }

        /// <summary>
        /// Empty in this stub: a new object joins the innermost open transaction when the database
        /// adds it. In AutoCAD, this call is what hands a new object to the transaction.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }

        internal void Zabelezi(DBObject o)
        {
            if (!_koncana && !Dodani.Contains(o) && !Posnetki.ContainsKey(o)) Posnetki[o] = o.Kopija();
        }

        public void Commit()
        {
            if (_koncana) return;
            Koncaj();
            List<Transaction> s = _upravitelj.Sklad;
            if (s.Count == 0) return;
            Transaction zunanja = s[s.Count - 1];
            foreach (var p in Posnetki)
                if (!zunanja.Dodani.Contains(p.Key) && !zunanja.Posnetki.ContainsKey(p.Key)) zunanja.Posnetki[p.Key] = p.Value;
            zunanja.Dodani.UnionWith(Dodani);
        }

        public void Abort()
        {
            if (_koncana) return;
            Koncaj();
            foreach (var p in Posnetki) p.Key.Obnovi(p.Value);
            foreach (DBObject o in Dodani) o.Baza?.Odstrani(o);
        }

        private void Koncaj() { _koncana = true; _upravitelj.Sklad.Remove(this); }
        internal override void Zapri() => Abort();
    }

    public class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager upravitelj) : base(upravitelj) { }
    }

    public sealed class SymbolUtilityServices
    {
        private SymbolUtilityServices() { }
        public static ObjectId GetBlockModelSpaceId(Database databasePointer) => databasePointer.Model.ObjectId;
    }

    public struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; set; }
        public ObjectId Value { get; set; }
    }

    public class DbDictionaryEnumerator : IEnumerator
    {
        private readonly List<DBDictionaryEntry> _s; private int _i = -1;
        internal DbDictionaryEnumerator(List<DBDictionaryEntry> s) { _s = s; }
        public DBDictionaryEntry Current => _s[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _s.Count;
        void IEnumerator.Reset() => _i = -1;
    }

    public class DBDictionary : DBObject, IEnumerable
    {
        internal SortedList<string, DBObject> Vnosi = new SortedList<string, DBObject>(StringComparer.OrdinalIgnoreCase);
        public DBDictionary() { }
        internal override string DxfIme => "DICTIONARY";
        internal override IEnumerable<DBObject> Podrejeni() => Vnosi.Values;
        internal override void Razkleni() { base.Razkleni(); Vnosi = new SortedList<string, DBObject>(Vnosi, StringComparer.OrdinalIgnoreCase); }
        internal override void Odklopi() => Vnosi.Clear();

        private DBObject Najdi(string kljuc) => kljuc != null && Vnosi.TryGetValue(kljuc, out DBObject o) && !o.Izbrisan ? o : null;
        public bool Contains(string entryName) => Najdi(entryName) != null;
        public ObjectId GetAt(string entryName) => (Najdi(entryName) ?? throw new Exception("eKeyNotFound")).ObjectId;

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            Zabelezi();
            if (Vnosi.TryGetValue(searchKey, out DBObject stari) && !ReferenceEquals(stari, newValue)) stari.Erase();
            Vnosi[searchKey] = newValue;
            if (Baza != null && newValue.Baza == null) return Baza.Dodaj(newValue);
            return newValue.ObjectId;
        }

        public ObjectId Remove(string key)
        {
            DBObject o = Najdi(key) ?? throw new Exception("eKeyNotFound");
            Zabelezi();
            Vnosi.Remove(key);
            return o.ObjectId;
        }

        public DbDictionaryEnumerator GetEnumerator() => new DbDictionaryEnumerator(
            Vnosi.Where(v => !v.Value.Izbrisan).Select(v => new DBDictionaryEntry(v.Key, v.Value.ObjectId)).ToList());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Xrecord : DBObject
    {
        public Xrecord() { }
        internal override string DxfIme => "XRECORD";
        public ResultBuffer Data { get; set; }
    }

    internal sealed class SlogTabele : DBObject
    {
        internal override string DxfIme => "TABLESTYLE";
    }

    // Simbolne tabele.
    public class SymbolTableEnumerator : IEnumerator
    {
        private readonly List<ObjectId> _s; private int _i = -1;
        internal SymbolTableEnumerator(List<ObjectId> s) { _s = s; }
        public ObjectId Current => _s[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _s.Count;
        void IEnumerator.Reset() => _i = -1;
    }

    public abstract class SymbolTable : DBObject
    {
        internal List<SymbolTableRecord> Zapisi = new List<SymbolTableRecord>();
        internal SymbolTable() { }
        internal override string DxfIme => "TABLE";
        internal override IEnumerable<DBObject> Podrejeni() => Zapisi;
        internal override void Razkleni() { base.Razkleni(); Zapisi = new List<SymbolTableRecord>(Zapisi); }
        internal override void Odklopi() => Zapisi.Clear();

        internal SymbolTableRecord Najdi(string ime) =>
            Zapisi.Find(z => !z.Izbrisan && string.Equals(z.Name, ime, StringComparison.OrdinalIgnoreCase));
        public bool Has(string key) => Najdi(key) != null;
        public ObjectId this[string key] => (Najdi(key) ?? throw new Exception("eKeyNotFound")).ObjectId;

        public ObjectId Add(SymbolTableRecord value)
        {
            if (string.IsNullOrEmpty(value.Name)) throw new Exception("eInvalidInput");
            if (Has(value.Name)) throw new Exception("eDuplicateRecordName");
            Zabelezi();
            Zapisi.Add(value);
            if (Baza != null) return Baza.Dodaj(value);
            return ObjectId.Null;
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        internal SymbolTableRecord() { }
        public string Name { get; set; }
    }

    public sealed class BlockTable : SymbolTable { internal BlockTable() { } }
    public sealed class LayerTable : SymbolTable, IEnumerable
    {
        internal LayerTable() { }
        public SymbolTableEnumerator GetEnumerator() => new SymbolTableEnumerator(Zapisi.Where(z => !z.Izbrisan).Select(z => z.ObjectId).ToList());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public sealed class LinetypeTable : SymbolTable { internal LinetypeTable() { } }
    public sealed class TextStyleTable : SymbolTable { internal TextStyleTable() { } }
    public sealed class DimStyleTable : SymbolTable { internal DimStyleTable() { } }
    public sealed class RegAppTable : SymbolTable { internal RegAppTable() { } }

    public sealed class BlockTableRecordEnumerator : IEnumerator
    {
        private readonly List<ObjectId> _s; private int _i = -1;
        internal BlockTableRecordEnumerator(List<ObjectId> s) { _s = s; }
        public ObjectId Current => _s[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _s.Count;
        void IEnumerator.Reset() => _i = -1;
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        internal List<Entity> Entitete = new List<Entity>();
        public BlockTableRecord() { }
        internal override string DxfIme => "BLOCK_RECORD";
        internal override IEnumerable<DBObject> Podrejeni() => Entitete;
        internal override void Razkleni() { base.Razkleni(); Entitete = new List<Entity>(Entitete); }
        internal override void Odklopi() => Entitete.Clear();

        public ObjectId AppendEntity(Entity entity)
        {
            if (entity.Baza != null) throw new Exception("eAlreadyInDb");
            Zabelezi();
            Entitete.Add(entity);
            if (Baza != null) return Baza.Dodaj(entity);
            return ObjectId.Null;
        }

        public BlockTableRecordEnumerator GetEnumerator() =>
            new BlockTableRecordEnumerator(Entitete.Where(e => !e.Izbrisan).Select(e => e.ObjectId).ToList());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public LayerTableRecord() { }
        internal override string DxfIme => "LAYER";
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public LineWeight LineWeight { get; set; } = (LineWeight)(-3);
        public ObjectId LinetypeObjectId { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsOff { get; set; }
        internal override void Dodan() { if (LinetypeObjectId.IsNull) LinetypeObjectId = Baza.Tipi["Continuous"]; }
    }

    public class LinetypeTableRecord : SymbolTableRecord
    {
        internal LinetypeTableRecord() { }
        internal override string DxfIme => "LTYPE";
        public double PatternLength { get; set; }
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public TextStyleTableRecord() { }
        internal override string DxfIme => "STYLE";
        public double XScale { get; set; } = 1;
        public string FileName { get; set; } = "";
    }

    public class RegAppTableRecord : SymbolTableRecord
    {
        public RegAppTableRecord() { }
        internal override string DxfIme => "APPID";
    }

    public class DimStyleTableRecord : SymbolTableRecord
    {
        public DimStyleTableRecord() { }
        internal override string DxfIme => "DIMSTYLE";
        public ObjectId Dimtxsty { get; set; }
        public bool Dimtih { get; set; } = true;
        public bool Dimtoh { get; set; } = true;
        public bool Dimtofl { get; set; }
        public char Dimdsep { get; set; } = '.';
        public double Dimasz { get; set; } = 0.18;
        public double Dimexe { get; set; } = 0.18;
        public double Dimexo { get; set; } = 0.0625;
        public double Dimgap { get; set; } = 0.09;
        public double Dimlfac { get; set; } = 1;
        public double Dimscale { get; set; } = 1;
        public double Dimtxt { get; set; } = 0.18;
        public int Dimatfit { get; set; } = 3;
        public int Dimdec { get; set; } = 4;
        public int Dimtad { get; set; }
        public int Dimzin { get; set; }
        internal override void Dodan() { if (Dimtxsty.IsNull) Dimtxsty = Baza.Textstyle; }
    }

    public abstract class AbstractViewTableRecord : SymbolTableRecord
    {
        internal AbstractViewTableRecord() { }
        public Point2d CenterPoint { get; set; }
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double Height { get; set; } = 100;
        public double Width { get; set; } = 100;
        public double ViewTwist { get; set; }
    }

    public class ViewTableRecord : AbstractViewTableRecord
    {
        internal ViewTableRecord() { }
        internal override string DxfIme => "VIEW";
    }

    public struct Extents2d
    {
        public Extents2d(Point2d minimum, Point2d maximum) { MinPoint = minimum; MaxPoint = maximum; }
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }

    public struct Extents3d
    {
        internal Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }

        internal static Extents3d Iz(IEnumerable<Point3d> tocke)
        {
            List<Point3d> t = tocke.ToList();
            if (t.Count == 0) throw new Exception("eNullExtents");
            return new Extents3d(new Point3d(t.Min(p => p.X), t.Min(p => p.Y), t.Min(p => p.Z)),
                new Point3d(t.Max(p => p.X), t.Max(p => p.Y), t.Max(p => p.Z)));
        }
        internal IEnumerable<Point3d> Oglisca() => new[] {
            MinPoint, new Point3d(MaxPoint.X, MinPoint.Y, MinPoint.Z), new Point3d(MinPoint.X, MaxPoint.Y, MinPoint.Z),
            new Point3d(MaxPoint.X, MaxPoint.Y, MinPoint.Z), new Point3d(MinPoint.X, MinPoint.Y, MaxPoint.Z),
            new Point3d(MaxPoint.X, MinPoint.Y, MaxPoint.Z), new Point3d(MinPoint.X, MaxPoint.Y, MaxPoint.Z), MaxPoint };
    }
}
