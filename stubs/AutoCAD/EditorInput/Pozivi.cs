// Stand-in for the AutoCAD .NET API (AutoCAD cannot be had here): prompt options, results, selection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// Only four statuses exist here, while AutoCAD's PromptStatus also has Error and other members
    /// that these prompts never return.
    /// </summary>
    public enum PromptStatus { None = 5000, OK = 5100, Cancel = -5002, Keyword = -5005 }

    public sealed class KeywordCollection
    {
        internal readonly List<string> Seznam = new List<string>();
        internal KeywordCollection() { }
        public string Default { get; set; }
        public void Add(string globalName) => Seznam.Add(globalName);

        // Cela beseda ali njen začetek, ne glede na velikost črk.
        internal string Najdi(string vnos) =>
            Seznam.FirstOrDefault(k => string.Equals(k, vnos, StringComparison.OrdinalIgnoreCase))
            ?? Seznam.FirstOrDefault(k => k.StartsWith(vnos, StringComparison.OrdinalIgnoreCase));
    }

    public abstract class PromptOptions
    {
        internal PromptOptions(string message) { Message = message; }
        internal string Message { get; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public class PromptCornerOptions : PromptOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; }
        public Point3d BasePoint { get; set; }
        public bool AllowNone { get; set; }
    }

    public class PromptPointOptions : PromptCornerOptions
    {
        public PromptPointOptions(string message) : base(message, Point3d.Origin) { }
        public bool UseBasePoint { get; set; }
    }

    public class PromptNumericalOptions : PromptOptions
    {
        internal PromptNumericalOptions(string message) : base(message) { }
        public bool AllowNegative { get; set; } = true;
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool UseDefaultValue { get; set; }
    }

    public sealed class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
    }

    public sealed class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
    }

    public sealed class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
    }

    public sealed class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
    }

    public sealed class PromptEntityOptions : PromptOptions
    {
        internal readonly List<KeyValuePair<Type, bool>> Razredi = new List<KeyValuePair<Type, bool>>();
        internal string Zavrnitev = "\nInvalid selection.";
        public PromptEntityOptions(string message) : base(message) { }
        /// <summary>
        /// AutoCAD throws if AddAllowedClass is called before SetRejectMessage, but this stub keeps
        /// no such order and accepts the classes in any sequence.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => Razredi.Add(new KeyValuePair<Type, bool>(type, exactMatch));
        public void SetRejectMessage(string message) => Zavrnitev = message;

        internal bool Dovoljen(Entity e) =>
            Razredi.Count == 0 || Razredi.Any(r => r.Value ? e.GetType() == r.Key : r.Key.IsInstanceOfType(e));
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult = null) { Status = status; StringResult = stringResult; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string kljuc = null, Point3d tocka = default) : base(status, kljuc) { Value = tocka; }
        public Point3d Value { get; }
    }

    public sealed class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, string kljuc = null, double vrednost = 0) : base(status, kljuc) { Value = vrednost; }
        public double Value { get; set; }
    }

    public sealed class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, string kljuc = null, int vrednost = 0) : base(status, kljuc) { Value = vrednost; }
        public int Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, string kljuc = null, ObjectId id = default, Point3d tocka = default) : base(status, kljuc)
        {
            ObjectId = id;
            PickedPoint = tocka;
        }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public abstract class SelectionSet
    {
        private readonly ObjectId[] _idji;
        internal SelectionSet(ObjectId[] idji) { _idji = idji; }
        public ObjectId[] GetObjectIds() => (ObjectId[])_idji.Clone();
        public int Count => _idji.Length;
    }

    internal sealed class Izbor : SelectionSet
    {
        internal Izbor(ObjectId[] idji) : base(idji) { }
    }

    public sealed class SelectionFilter
    {
        private readonly TypedValue[] _pogoji;
        public SelectionFilter(TypedValue[] value) { _pogoji = value; }

        // Kode DXF 0 (vrsta), 8 (sloj), 1001 (XData aplikacije) in -4 (<or, <and, <not ... >).
        internal bool Ustreza(Entity e)
        {
            int i = 0;
            return Skupina(e, ref i, false);
        }

        private bool Skupina(Entity e, ref int i, bool ali)
        {
            bool izid = !ali;
            while (i < _pogoji.Length)
            {
                TypedValue t = _pogoji[i++];
                bool r;
                if (t.TypeCode == -4)
                {
                    // Only grouping operators are read here. A <xor group is combined like <and,
                    // and the relational operators that AutoCAD accepts under code -4 are not
                    // supported.
                    string op = ((string)t.Value).Trim().ToLowerInvariant();
                    if (op.EndsWith(">")) return izid;
                    r = Skupina(e, ref i, op == "<or");
                    if (op == "<not") r = !r;
                }
                else r = Pogoj(e, t);
                izid = ali ? izid || r : izid && r;
            }
            return izid;
        }

        private static bool Pogoj(Entity e, TypedValue t)
        {
            string vzorec = t.Value as string ?? "";
            switch (t.TypeCode)
            {
                case 0: return Vzorec(e.ObjectId.ObjectClass.DxfName, vzorec);
                case 8: return Vzorec(e.Layer, vzorec);
                case 1001:
                    if (e.XData == null) return false;
                    foreach (TypedValue x in e.XData)
                        if (x.TypeCode == 1001 && Vzorec(x.Value as string, vzorec)) return true;
                    return false;
                // Any other DXF group code fails the match, whereas AutoCAD's selection filters
                // can test many more codes.
                default: return false;
            }
        }

        /// <summary>
        /// Only the comma, * and ? act as wildcards here, while AutoCAD's wildcard matching also
        /// knows characters such as #, @, ~ and brackets.
        /// </summary>
        internal static bool Vzorec(string niz, string vzorec) =>
            vzorec.Split(',').Any(d => Regex.IsMatch(niz ?? "",
                "^" + Regex.Escape(d.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));
    }
}
