using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;

namespace Galtalio
{
    /// <summary>
    /// Polja oznak v situaciji, izbrana za omrezje (KANAL, VODOVOD): shranjena v slovarju risbe,
    /// prebrana za okno in predana racunu kot del "oznake".
    /// </summary>
    public static class OznakeSituacije
    {
        private const string ImeSlovarja = "GALTALIO_OZNAKE";

        /// <summary>Polja, ki jih oznaka lahko pokaze (kljuc, napis), za tocke in cevi omrezja.</summary>
        public static string[][] Polja(string mreza, bool cevi) => (mreza, cevi) switch
        {
            ("KANAL", false) => new[] { new[] { "IME", "Ime jaška" }, new[] { "KP", "Kota pokrova" }, new[] { "KD", "Kota dna" }, new[] { "GLOBINA", "Globina" } },
            ("KANAL", true) => new[] { new[] { "DN", "DN" }, new[] { "MATERIAL", "Material" }, new[] { "PADEC", "Padec ‰" }, new[] { "DOLZINA", "Dolžina" } },
            (_, false) => new[] { new[] { "IME", "Ime vozlišča" }, new[] { "KOTA", "Kota" }, new[] { "TLAK", "Tlak" } },
            _ => new[] { new[] { "DN", "DN" }, new[] { "MATERIAL", "Material" }, new[] { "DOLZINA", "Dolžina" }, new[] { "HITROST", "Hitrost" } },
        };

        /// <summary>Polja, ki jih racun pokaze sam, ko risba izbire nima.</summary>
        private static string[] Privzeta(string mreza, bool cevi) => (mreza, cevi) switch
        {
            ("KANAL", false) => new[] { "IME", "KP", "KD" },
            ("KANAL", true) => new[] { "DN", "MATERIAL", "PADEC", "DOLZINA" },
            (_, false) => new[] { "IME", "TLAK" },
            _ => new[] { "DN", "MATERIAL", "DOLZINA" },
        };

        /// <summary>
        /// Izbrana polja omrezja; brez zapisa v risbi so izbrana vsa polja, ki jih racun sicer
        /// pokaze sam.
        /// </summary>
        public static void Preberi(Database db, string mreza, out string[] tocke, out string[] cevi)
        {
            string[] zapis = Zapis(db, mreza);
            tocke = zapis != null ? Razbij(zapis[0]) : Privzeta(mreza, false);
            cevi = zapis != null ? Razbij(zapis[1]) : Privzeta(mreza, true);
        }

        public static void Shrani(Database db, string mreza, string[] tocke, string[] cevi)
        {
            using (Application.DocumentManager.MdiActiveDocument.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var imeniki = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary imenik;
                if (imeniki.Contains(ImeSlovarja))
                    imenik = (DBDictionary)tr.GetObject(imeniki.GetAt(ImeSlovarja), OpenMode.ForWrite);
                else
                {
                    imeniki.UpgradeOpen();
                    imenik = new DBDictionary();
                    imeniki.SetAt(ImeSlovarja, imenik);
                    tr.AddNewlyCreatedDBObject(imenik, true);
                }
                // One Xrecord per network: the point fields, then the pipe fields, each as one
                // comma-separated text.
                var zapis = new Xrecord
                {
                    Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, string.Join(",", tocke)),
                                            new TypedValue((int)DxfCode.Text, string.Join(",", cevi)))
                };
                if (imenik.Contains(mreza)) imenik.Remove(mreza);
                imenik.SetAt(mreza, zapis);
                tr.AddNewlyCreatedDBObject(zapis, true);
                tr.Commit();
            }
        }

        /// <summary>
        /// Del za "oznake" v vhodu racuna: ,"tocke":[...],"cevi":[...]; prazen, ko risba izbire
        /// nima in racun pokaze svoja privzeta polja.
        /// </summary>
        public static string Json(Database db, string mreza)
        {
            string[] zapis = Zapis(db, mreza);
            if (zapis == null) return "";
            string Seznam(string s) => "[" + string.Join(",", Razbij(s).Select(HidroJedro.Niz)) + "]";
            return ",\"tocke\":" + Seznam(zapis[0]) + ",\"cevi\":" + Seznam(zapis[1]);
        }

        /// <summary>Shranjeni besedili (tocke, cevi) ali null, ko zapisa ni.</summary>
        private static string[] Zapis(Database db, string mreza)
        {
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var imeniki = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!imeniki.Contains(ImeSlovarja)) { tr.Commit(); return null; }
                var imenik = (DBDictionary)tr.GetObject(imeniki.GetAt(ImeSlovarja), OpenMode.ForRead);
                if (!imenik.Contains(mreza)) { tr.Commit(); return null; }
                var besedila = new List<string>();
                ResultBuffer podatki = (tr.GetObject(imenik.GetAt(mreza), OpenMode.ForRead) as Xrecord)?.Data;
                if (podatki != null)
                    foreach (TypedValue v in podatki)
                        if (v.TypeCode == (int)DxfCode.Text) besedila.Add(v.Value?.ToString() ?? "");
                tr.Commit();
                return new[] { besedila.ElementAtOrDefault(0) ?? "", besedila.ElementAtOrDefault(1) ?? "" };
            }
        }

        private static string[] Razbij(string s) => s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
