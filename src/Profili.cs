/*
 * Keeps profile records in the drawing's named objects dictionary under GALTALIO_PROFILI, with one
 * Xrecord per profile name. Shrani turns ZapisProfila.Zapisi text into text pieces through Razbij,
 * and Preberi joins them back with Sestavi before ZapisProfila.Preberi parses them. Read methods
 * use open-close transactions and pass false to Slovar, so they never create the dictionary;
 * Shrani creates it when needed, and every writing method locks the active document. Pobrisi and
 * VRisbi scan model space for entities on layers accepted by JeIzris whose PROFIL value equals the
 * name exactly. Every public method works on the active document and returns an empty or default
 * result when there is none.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Galtalio
{
    /// <summary>
    /// Slovar profilov v glavni bazi risbe: pod <c>NAMED_OBJECTS</c> podslovar
    /// <c>GALTALIO_PROFILI</c>, v njem pa <c>XRECORD</c> na profil.
    /// </summary>
    public static class Profili
    {
        /// <summary>Slovar profilov v glavni bazi risbe.</summary>
        public const string ImeSlovarja = "GALTALIO_PROFILI";

        /// <summary>Največja dolžina enega besedilnega koščka v Xrecordu.</summary>
        private const int DolzinaKosa = 250;
        /// <summary>
        /// Key looked up in the string map that Krizanja.Podatki returns for an entity; its value
        /// is compared with the profile name in Pobrisi and VRisbi.
        /// </summary>
        public const string Kljuc = "PROFIL";

        /// <summary>
        /// Finds the GALTALIO_PROFILI dictionary under the named objects dictionary. It is created
        /// only when ustvari is true, and otherwise ObjectId.Null is returned. The parent is
        /// upgraded to write only at the moment of creation.
        /// </summary>
        private static ObjectId Slovar(Transaction tr, Database db, bool ustvari)
        {
            var imenovani = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (imenovani.Contains(ImeSlovarja)) return imenovani.GetAt(ImeSlovarja);
            if (!ustvari) return ObjectId.Null;
            // The named objects dictionary was opened for read, so it must be upgraded before
            // SetAt; callers passing false never modify the database here.
            imenovani.UpgradeOpen();
            var novi = new DBDictionary();
            imenovani.SetAt(ImeSlovarja, novi);
            // Registers the new dictionary with the transaction, so it is committed or rolled back
            // together with the rest of the caller's changes.
            tr.AddNewlyCreatedDBObject(novi, true);
            return novi.ObjectId;
        }

        /// <summary>Imena vseh shranjenih profilov, po abecedi.</summary>
        public static List<string> Imena()
        {
            var imena = new List<string>();
            var dok = Application.DocumentManager.MdiActiveDocument;
            if (dok == null) return imena;
            using (var tr = dok.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var slo = Slovar(tr, dok.Database, false);
                // With no dictionary the loop is skipped and an empty list is returned.
                if (!slo.IsNull)
                    foreach (DBDictionaryEntry vnos in (DBDictionary)tr.GetObject(slo, OpenMode.ForRead))
                        imena.Add(vnos.Key);
                tr.Commit();
            }
            // Sorts case-insensitively in the current culture, so "b" and "B" sit next to each
            // other regardless of dictionary order.
            imena.Sort(StringComparer.CurrentCultureIgnoreCase);
            return imena;
        }

        /// <summary>Profil po imenu; <c>null</c>, če ga ni.</summary>
        public static ZapisProfila Preberi(string naziv)
        {
            var dok = Application.DocumentManager.MdiActiveDocument;
            if (dok == null || string.IsNullOrEmpty(naziv)) return null;
            using (var tr = dok.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var slo = Slovar(tr, dok.Database, false);
                if (slo.IsNull) { tr.Commit(); return null; }
                var dic = (DBDictionary)tr.GetObject(slo, OpenMode.ForRead);
                if (!dic.Contains(naziv)) { tr.Commit(); return null; }
                // An entry that is not an Xrecord yields null text, and ZapisProfila.Preberi
                // returns null for null or blank text.
                var xr = tr.GetObject(dic.GetAt(naziv), OpenMode.ForRead) as Xrecord;
                var besedilo = xr == null ? null : Sestavi(xr.Data);
                tr.Commit();
                return ZapisProfila.Preberi(besedilo);
            }
        }

        /// <summary>Shrani profil; če z istim imenom že obstaja, ga prepiše.</summary>
        public static void Shrani(ZapisProfila zapis)
        {
            var dok = Application.DocumentManager.MdiActiveDocument;
            if (dok == null || zapis == null || string.IsNullOrEmpty(zapis.Naziv)) return;
            // The document is locked before the write transaction, as AutoCAD requires when
            // changing a document outside a command's own context.
            using (dok.LockDocument())
            using (var tr = dok.Database.TransactionManager.StartTransaction())
            {
                var slo = Slovar(tr, dok.Database, true);
                if (slo.IsNull) { tr.Abort(); return; }
                var dic = (DBDictionary)tr.GetObject(slo, OpenMode.ForWrite);
                // The text is stored as group-1 pieces of at most 250 characters, because Xrecord
                // text values are length-limited.
                var xr = new Xrecord { Data = Razbij(zapis.Zapisi()) };
                // Removing first and then setting replaces an existing profile of the same name
                // with the new Xrecord.
                if (dic.Contains(zapis.Naziv)) dic.Remove(zapis.Naziv);
                dic.SetAt(zapis.Naziv, xr);
                // The new Xrecord must be added to the transaction after SetAt, so it is committed
                // with the dictionary change.
                tr.AddNewlyCreatedDBObject(xr, true);
                tr.Commit();
            }
        }

        /// <summary>
        /// Removes only the stored entry; drawn entities stay in place, and Pobrisi erases those.
        /// If the dictionary is missing, the transaction aborts and nothing is created.
        /// </summary>
        public static void Odstrani(string naziv)
        {
            var dok = Application.DocumentManager.MdiActiveDocument;
            if (dok == null || string.IsNullOrEmpty(naziv)) return;
            using (dok.LockDocument())
            using (var tr = dok.Database.TransactionManager.StartTransaction())
            {
                var slo = Slovar(tr, dok.Database, false);
                if (slo.IsNull) { tr.Abort(); return; }
                var dic = (DBDictionary)tr.GetObject(slo, OpenMode.ForWrite);
                if (dic.Contains(naziv)) dic.Remove(naziv);
                tr.Commit();
            }
        }

        /// <summary>
        /// Briše izris, ki ga je narisal profil s tem imenom: entitete v modelnem prostoru na
        /// slojih izrisa, ki nosijo ime profila. Vrne število pobrisanih entitet.
        /// </summary>
        public static int Pobrisi(string naziv)
        {
            var dok = Application.DocumentManager.MdiActiveDocument;
            if (dok == null || string.IsNullOrEmpty(naziv)) return 0;
            int n = 0;
            using (dok.LockDocument())
            using (var tr = dok.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(dok.Database), OpenMode.ForRead))
                {
                    // Entities are opened for read and upgraded only after every test passes, so
                    // non-matching entities are never opened for write.
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null || ent.IsErased || !JeIzris(ent.Layer)) continue;
                    if (!Krizanja.Podatki(ent).TryGetValue(Kljuc, out var ime)) continue;
                    // The name match is ordinal and case-sensitive, unlike the case-insensitive
                    // layer test.
                    if (!string.Equals(ime, naziv, StringComparison.Ordinal)) continue;
                    ent.UpgradeOpen();
                    ent.Erase();
                    n++;
                }
                tr.Commit();
            }
            return n;
        }

        /// <summary>Ali izris profila s tem imenom obstaja v modelnem prostoru.</summary>
        public static bool VRisbi(string naziv)
        {
            var dok = Application.DocumentManager.MdiActiveDocument;
            if (dok == null || string.IsNullOrEmpty(naziv)) return false;
            using (var tr = dok.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(dok.Database), OpenMode.ForRead))
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null || ent.IsErased || !JeIzris(ent.Layer)) continue;
                    if (!Krizanja.Podatki(ent).TryGetValue(Kljuc, out var ime)) continue;
                    if (!string.Equals(ime, naziv, StringComparison.Ordinal)) continue;
                    // Returns at the first match, so one drawn entity is enough for true.
                    tr.Commit();
                    return true;
                }
                tr.Commit();
            }
            return false;
        }

        /// <summary>
        /// Ali sloj pripada izrisu profila: sloji <c>ZR-PROFIL-</c>, razen <c>ZR-PROFIL-TRASA</c>.
        /// </summary>
        public static bool JeIzris(string sloj)
        {
            if (string.IsNullOrEmpty(sloj)) return false;
            // The TRASA test must come first because that layer also starts with ZR-PROFIL-.
            // "ZR-PROFIL-TRASA2" is rejected, while "zr-profil-kote" is accepted because both
            // tests ignore case.
            if (sloj.StartsWith(@"ZR-PROFIL-TRASA", StringComparison.OrdinalIgnoreCase)) return false;
            return sloj.StartsWith(@"ZR-PROFIL-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Besedilo v košce po največ <see cref="DolzinaKosa"/> znakov.</summary>
        public static ResultBuffer Razbij(string besedilo)
        {
            var kosi = new List<TypedValue>();
            besedilo = besedilo ?? "";
            // Example: 600 characters give pieces of 250, 250 and 100, each stored as group code 1
            // (DxfCode.Text).
            for (int i = 0; i < besedilo.Length; i += DolzinaKosa)
                kosi.Add(new TypedValue(1, besedilo.Substring(i, Math.Min(DolzinaKosa, besedilo.Length - i))));
            // Empty or null text still produces one empty piece, so the Xrecord never gets an
            // empty data buffer.
            if (kosi.Count == 0) kosi.Add(new TypedValue(1, ""));
            return new ResultBuffer(kosi.ToArray());
        }

        /// <summary>
        /// Joins the group-1 values in buffer order and ignores other group codes. A null buffer
        /// gives null and an empty buffer gives "", and ZapisProfila.Preberi rejects both.
        /// </summary>
        public static string Sestavi(ResultBuffer zbir)
        {
            if (zbir == null) return null;
            var s = new System.Text.StringBuilder();
            foreach (var tv in zbir)
                if (tv.TypeCode == (int)DxfCode.Text) s.Append(tv.Value as string ?? "");
            return s.ToString();
        }
    }
}
