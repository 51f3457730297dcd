/*
 * Defines JsonNapaka, the exception the parser throws, and Jv, the node of the value tree it
 * builds. Jv is one class for every JSON kind, with Vrsta telling which private field holds the
 * value. Nodes are created and filled through the internal factories and Dodaj. Readers use Dobi,
 * Pari, Elementi and the typed accessors, which return null, an empty list or "" rather than
 * throwing when the kind does not match.
 */
using System;
using System.Collections.Generic;

namespace Galtalio
{
    // Izjema pri razčlenjevanju JSON.
    public class JsonNapaka : Exception
    {
        public JsonNapaka(string sporocilo) : base(sporocilo) { }
    }

    // Drevo vrednosti JSON.

    public sealed class Jv
    {
        /// <summary>
        /// Only the field that matches Vrsta is meaningful; the others keep their defaults.
        /// </summary>
        private string _niz;
        private double _stevilo;
        private bool _logicna;
        private List<Jv> _elementi;
        private List<KeyValuePair<string, Jv>> _pari;
        /// <summary>
        /// Ordinal comparer, so key lookups are exact and case-sensitive.
        /// </summary>
        private Dictionary<string, int> _kazalo;   // ključ -> indeks v _pari

        // Objekt hrani pare v vrstnem redu vnosa, kazalo pa omogoča
        // iskanje po celotnem ključu.

        public JVrsta Vrsta { get; private set; }

        private Jv() { }

        /// <summary>
        /// Only arrays get _elementi, and only objects get _pari and _kazalo; scalar nodes have
        /// neither.
        /// </summary>
        internal static Jv Prazna(JVrsta v)
        {
            var j = new Jv { Vrsta = v };
            if (v == JVrsta.Polje) j._elementi = new List<Jv>();
            if (v == JVrsta.Objekt) { j._pari = new List<KeyValuePair<string, Jv>>(); j._kazalo = new Dictionary<string, int>(StringComparer.Ordinal); }
            return j;
        }
        internal static Jv ZaNiz(string s) { return new Jv { Vrsta = JVrsta.Niz, _niz = s }; }
        internal static Jv ZaStevilo(double d) { return new Jv { Vrsta = JVrsta.Stevilo, _stevilo = d }; }
        internal static Jv ZaLogicno(bool b) { return new Jv { Vrsta = JVrsta.Logicna, _logicna = b }; }
        internal static Jv Nic() { return new Jv { Vrsta = JVrsta.Nic }; }

        internal void Dodaj(Jv v) { _elementi.Add(v); }

        // Podvojen ključ prepiše obstoječi par na istem mestu.
        internal void Dodaj(string kljuc, Jv v)
        {
            // A repeated key replaces the value but keeps its first position: {"a":1,"b":2,"a":3}
            // gives a:3 followed by b:2.
            if (_kazalo.TryGetValue(kljuc, out int i)) { _pari[i] = new KeyValuePair<string, Jv>(kljuc, v); return; }
            _kazalo[kljuc] = _pari.Count;
            _pari.Add(new KeyValuePair<string, Jv>(kljuc, v));
        }

        // ---- branje

        public bool Dobi(string ime, out Jv vrednost)
        {
            vrednost = null;
            // Returns false for nodes that are not objects and for a null name.
            if (Vrsta == JVrsta.Objekt && ime != null)
            {
                if (_kazalo.TryGetValue(ime, out int i)) { vrednost = _pari[i].Value; return true; }
            }
            return false;
        }

        public bool Ima(string ime) { Jv v; return Dobi(ime, out v); }

        /// <summary>
        /// Other kinds get a new empty list, so callers can iterate any node.
        /// </summary>
        public IEnumerable<KeyValuePair<string, Jv>> Pari() { return Vrsta == JVrsta.Objekt ? _pari : new List<KeyValuePair<string, Jv>>(); }
        public IEnumerable<Jv> Elementi() { return Vrsta == JVrsta.Polje ? _elementi : new List<Jv>(); }
        /// <summary>
        /// Scalars and null report 0.
        /// </summary>
        public int Dolzina() { return Vrsta == JVrsta.Polje ? _elementi.Count : Vrsta == JVrsta.Objekt ? _pari.Count : 0; }

        public string Niz() { return Vrsta == JVrsta.Niz ? _niz : null; }
        public double? Stevilo() { return Vrsta == JVrsta.Stevilo ? _stevilo : (double?)null; }
        public bool? Logicna() { return Vrsta == JVrsta.Logicna ? _logicna : (bool?)null; }

        public string NizPri(string ime)
        {
            Jv v;
            // Gives "" when the key is missing or its value is not a string.
            return Dobi(ime, out v) && v.Vrsta == JVrsta.Niz ? v._niz : "";
        }
    }
}
