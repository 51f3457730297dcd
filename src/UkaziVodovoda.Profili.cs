/*
 * Edits and computes the water-supply network in model space, where segments are polylines and
 * nodes are block references. Preberi reads them, and Konec with the Dopust tolerance links them
 * by matching end points. Changes are made in a transaction or through NastaviVod, Zapisi and
 * Pobrisi, and the user is then told to run Izracunaj. Because nodes and segments are linked only
 * by coordinates, moving or merging a node also means rewriting segment end points. Each public
 * command checks Prijava.Zahtevaj, an active document and Dovoljeno, then prints the message
 * string returned by its helper.
 */
namespace Galtalio
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.Runtime;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static partial class UkaziVodovoda
    {
        // ---------------------------------------------- odklop voda (vod se ne izbrise)
        // Odklop je mozen samo, ce je en konec voda prikljucen na natanko en drug vod.
        private static string OdklopiVod(Autodesk.AutoCAD.ApplicationServices.Document doc, string ime)
        {
            var db = doc.Database;
            var elementi = Preberi(db);
            // An end counts only if it meets an end of a segment with a different VOD name, so the
            // pieces of one named line split into several segments are never taken as connected to
            // each other.
            var dvojni = KonciVoda(elementi, ime)
                .Where(k => elementi.Any(e => e.Vrsta == "VOD" && Konec(e, new Tc(k.Item1.X, k.Item1.Y))
                    && !string.Equals(V(e.P, "VOD"), ime, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Exactly one such end is needed because OdmakniKonec moves a single end; with two or
            // more the user must pick the end through Loci vod.
            if (dvojni.Count == 0) return "Vod " + ime + " ni prikljucen na drug vod.";
            if (dvojni.Count > 1) return "Vod " + ime + " je prikljucen na vec vodov - uporabi Loci vod in klikni konec, ki ga odklopis.";
            return OdmakniKonec(db, elementi, dvojni[0].Item2, dvojni[0].Item3);
        }

        // ---------------------------------------------- brisanje vodov (in osirotelih vozlisc)
        private static string IzbrisiVod(Database db, string ime)
        {
            var elementi = Preberi(db);
            // Names match case-insensitively and a null name is treated as empty, so an empty name
            // selects every segment without a VOD label.
            var odseki = elementi.Where(e => e.Vrsta == "VOD" && string.Equals(V(e.P, "VOD"), ime ?? "", StringComparison.OrdinalIgnoreCase)).ToList();
            if (odseki.Count == 0) return "";
            var ostali = elementi.Where(e => e.Vrsta == "VOD" && !odseki.Contains(e)).ToList();
            // A node is orphaned when a deleted segment ends on it and no remaining segment does;
            // a node where the deleted line meets another line stays.
            var osirotel = elementi.Where(e => e.Vrsta == "VOZLISCE")
                .Where(v => odseki.Any(o => Konec(o, new Tc(v.X, v.Y))) && !ostali.Any(o => Konec(o, new Tc(v.X, v.Y)))).ToList();
            // Handles of everything being deleted; label objects whose ZA entry holds one of them
            // are deleted too.
            var rocaji = new HashSet<string>(odseki.Concat(osirotel).Select(e => e.Rocaj), StringComparer.OrdinalIgnoreCase);
            var idji = odseki.Concat(osirotel).Select(e => e.Id).ToList();
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Only entities on the label layer are checked, and the ZA value is compared with
                // the handles case-insensitively.
                foreach (ObjectId id in ms)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null || !ent.Layer.Equals(SlojOznake, StringComparison.OrdinalIgnoreCase)) continue;
                    string za;
                    if (Podatki.Slovar(ent).TryGetValue("ZA", out za) && rocaji.Contains(za)) idji.Add(id);
                }
                // The scan only reads, so this transaction is closed before Pobrisi erases the
                // collected ids.
                tr.Commit();
            }
            Pobrisi(db, idji);
            return (ime == "" ? "Vodi brez oznake" : "Vod " + ime) + " izbrisan: " + odseki.Count + " odsekov, " + osirotel.Count + " vozlisc. Razveljavis z UNDO.";
        }

        // ---------------------------------------------- premik vozlisca (potegni v situaciji, vodi sledijo)
        private static string PremakniVozlisce(Autodesk.AutoCAD.ApplicationServices.Document doc, Element v)
        {
            var ed = doc.Editor; var db = doc.Database;
            var ucs = ed.CurrentUserCoordinateSystem;
            // The node position is in world coordinates, so it is turned into the current UCS for
            // the rubber-band base point, and the picked point is turned back at the next step.
            var r = ed.GetPoint(new PromptPointOptions("\nNovo mesto vozlisca " + V(v.P, "IME") + ": ")
            {
                UseBasePoint = true,
                BasePoint = new Point3d(v.X, v.Y, 0).TransformBy(ucs.Inverse()),
            });
            if (r.Status != PromptStatus.OK) return "";
            var np = r.Value.TransformBy(ucs);
            var t = new Tc(np.X, np.Y);
            var stara = new Tc(v.X, v.Y);
            var elementi = Preberi(db);
            // A drop within 0.5 drawing units of another node is refused; joining two nodes is
            // left to Povezi.
            if (elementi.Any(e => e.Vrsta == "VOZLISCE" && e.Id != v.Id && new Tc(e.X, e.Y).Do(t) <= 0.5))
                return "Na tem mestu je ze vozlisce - za zdruzitev uporabi Povezi.";
            // The node and all attached segments change in one transaction, so an exception before
            // Commit leaves the drawing as it was.
            using (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var br = (BlockReference)tr.GetObject(v.Id, OpenMode.ForWrite);
                br.Position = new Point3d(t.X, t.Y, br.Position.Z);
                br.XData = XData(BrezRezultatov(v.P));
                // Segments are found by the old position, and each end is tested on its own, so a
                // segment with both ends on the node has both moved while its inner vertices stay
                // put.
                foreach (var vod in elementi.Where(e => e.Vrsta == "VOD" && Konec(e, stara)))
                {
                    var tocke = new List<Tc>(vod.Tocke);
                    if (tocke[0].Do(stara) <= Dopust) tocke[0] = t;
                    if (tocke[tocke.Count - 1].Do(stara) <= Dopust) tocke[tocke.Count - 1] = t;
                    var pl = (Polyline)tr.GetObject(vod.Id, OpenMode.ForWrite);
                    NastaviTocke(pl, tocke);
                    pl.XData = XData(BrezRezultatov(vod.P));
                }
                tr.Commit();
            }
            return "Vozlisce " + V(v.P, "IME") + " premaknjeno; klikni Izracunaj.";
        }

        // ---------------------------------------------- odstranitev vozlisca
        // 1 vod: tudi vod; 2 voda iste cevi in brez crpalke: voda se zdruzita v enega; sicer vozlisce ostane.
        private static string OdstraniVozlisce(Autodesk.AutoCAD.ApplicationServices.Document doc, Element v)
        {
            var db = doc.Database;
            var tv = new Tc(v.X, v.Y);
            // Only segment ends count here; a segment that passes the node at an inner vertex is
            // not attached to it.
            var vodi = Preberi(db).Where(e => e.Vrsta == "VOD" && Konec(e, tv)).ToList();
            if (vodi.Count > 2)
                return "Vozlisce " + V(v.P, "IME") + " je odcep (" + vodi.Count + " vodi) - najprej loci ali pobrisi vode.";
            if (vodi.Count == 2)
            {
                // The pipe key joins material, DN, class and pump flow as text; the two segments
                // merge only when all four match exactly.
                string Cev(Element o) => V(o.P, "MATERIAL") + "|" + V(o.P, "DN") + "|" + V(o.P, "RAZRED") + "|" + V(o.P, "CRP_Q");
                // With equal keys, a non-empty CRP_Q on the first segment means both are pumps,
                // and a pump segment is never merged.
                if (Cev(vodi[0]) != Cev(vodi[1]) || V(vodi[0].P, "CRP_Q") != "")
                    return "Voda v " + V(v.P, "IME") + " imata razlicni cevi (ali je eden crpalka) - vozlisce ostane.";
                var a = new List<Tc>(vodi[0].Tocke); var b = new List<Tc>(vodi[1].Tocke);
                // Orients the first list so it ends at the node and the second so it starts there;
                // e.g. a = [A, N] and b = [B, N] become [A, N] and [N, B].
                if (a[0].Do(tv) <= Dopust) a.Reverse();
                if (b[b.Count - 1].Do(tv) <= Dopust) b.Reverse();
                // If the far ends also meet, the merged segment would start and end at the same
                // point.
                if (a[0].Do(b[b.Count - 1]) <= Dopust) return "Voda tvorita zanko - vozlisce ostane.";
                // The second list's first point duplicates the node already at the end of the
                // first; the example gives [A, N, B], with N now a plain vertex.
                a.AddRange(b.Skip(1));
                // The first segment's entity receives the merged points; the second segment and
                // the node are erased.
                NastaviVod(db, vodi[0].Id, a);
                Pobrisi(db, new[] { vodi[1].Id, v.Id });
                return "Vozlisce " + V(v.P, "IME") + " je zdaj lom voda; klikni Izracunaj.";
            }
            // With one segment or none, the node is erased together with whatever ends on it.
            Pobrisi(db, vodi.Select(o => o.Id).Concat(new[] { v.Id }));
            return vodi.Count == 1 ? "Vozlisce " + V(v.P, "IME") + " in njegov vod sta odstranjena."
                : "Vozlisce " + V(v.P, "IME") + " brez voda je odstranjeno.";
        }

        // ---------------------------------------------- obrat vodov
        private static string ObrniVode(Database db, List<Element> vodi)
        {
            // Each segment's vertex order is reversed and written back, which flips its direction;
            // an empty list returns an empty message.
            foreach (var v in vodi)
            {
                var tocke = new List<Tc>(v.Tocke);
                tocke.Reverse();
                NastaviVod(db, v.Id, tocke);
            }
            return vodi.Count == 0 ? "" : "Obrnjenih vodov: " + vodi.Count + ".";
        }

        // ---------------------------------------------- sheme vodovoda
        [CommandMethod("ZRVODOVODSHEME")]
        public static void Sheme()
        {
            if (!Prijava.Zahtevaj()) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            if (!Dovoljeno(ed)) return;
            var msg = NarisiSheme(doc);
            if (msg != null) ed.WriteMessage("\n" + msg + "\n");
        }

        private static string NarisiSheme(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            var ed = doc.Editor;
            // If a scheme sheet already exists, Enter keeps its position and settings and goes
            // straight to Izracunaj.
            var obstojece = ShemeVRisbi(doc.Database);
            var prompt = new PromptPointOptions(obstojece == null
                ? "\nIzhodisce lista montaznih shem (levo zgoraj): "
                : "\nNovo izhodisce lista shem <Enter = obstojece mesto>: ") { AllowNone = obstojece != null };
            var r = ed.GetPoint(prompt);
            if (r.Status == PromptStatus.None && obstojece != null) return Izracunaj(doc, null, obstojece);
            if (r.Status != PromptStatus.OK) return null;
            var p = r.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            // Scale and column count default to the existing sheet's values, or to 50 and 4; zero
            // or less cancels with no message.
            int merilo = Celo(ed, "\nMerilo lista shem 1:", obstojece != null ? (int)obstojece.Merilo : 50);
            if (merilo <= 0) return null;
            int stolpcev = Celo(ed, "\nShem v vrsti", obstojece != null ? obstojece.Stolpcev : 4);
            if (stolpcev <= 0) return null;
            // Font size is not asked for; it is taken from the existing sheet or set to 2.5.
            var sh = new ShemeVoda
                { X = p.X, Y = p.Y, Merilo = merilo, Stolpcev = stolpcev, Pisava = obstojece != null ? obstojece.Pisava : 2.5 };
            return Izracunaj(doc, null, sh);
        }

        // ---------------------------------------------- izracun vodovoda z oznakami v situaciji
        [CommandMethod("ZRVODOVODRACUN")]
        public static void Racun()
        {
            if (!Prijava.Zahtevaj()) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            if (!Dovoljeno(ed)) return;
            // The label scale is kept in the static _merilo field as the next default, and it is
            // stored only after a positive answer.
            int merilo = Celo(ed, "\nMerilo situacije za oznake 1:", _merilo);
            if (merilo <= 0) return;
            _merilo = merilo;
            var msg = Izracunaj(doc, null, null);
            if (msg != null) ed.WriteMessage("\n" + msg + "\n");
        }

        [CommandMethod("ZRVODOVODPROFIL")]
        public static void Profil()
        {
            if (!Prijava.Zahtevaj()) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            if (!Dovoljeno(ed)) return;
            // An empty list makes ProfilMed ask for both end nodes.
            var msg = ProfilMed(doc, new List<Element>());
            if (msg != null) ed.WriteMessage("\n" + msg + "\n");
        }

        // Profil vodovoda med dvema vozliscema omrezja; vnaprej podanih vozlisc se ne vprasa ponovno.
        private static string ProfilMed(Autodesk.AutoCAD.ApplicationServices.Document doc, List<Element> vozlisca)
        {
            var ed = doc.Editor; var db = doc.Database;
            // Nodes given by the caller are used in order, start first, and only the missing ones
            // are asked for; a cancelled pick returns null, so nothing is printed.
            var od = vozlisca.Count > 0 ? vozlisca[0] : IzberiVozlisce(ed, db, "\nZacetno vozlisce profila: ");
            if (od == null) return null;
            var koncno = vozlisca.Count > 1 ? vozlisca[1] : IzberiVozlisce(ed, db, "\nKoncno vozlisce profila (od " + V(od.P, "IME") + "): ");
            if (koncno == null) return null;
            // Comparing object ids rejects a profile from a node to itself.
            if (koncno.Id == od.Id)
            {
                ed.WriteMessage("\nZacetno in koncno vozlisce sta isto ({0}) - izberi dve razlicni vozlisci.\n", V(od.P, "IME"));
                return null;
            }
            var r = ed.GetPoint(new PromptPointOptions("\nIzhodisce profila " + V(od.P, "IME") + "-" + V(koncno.P, "IME") + " (levo spodaj, zacetek tabele): "));
            if (r.Status != PromptStatus.OK) return null;
            var izh = r.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            // Scales default to 1:1000 horizontal and 1:100 vertical; zero or less cancels.
            int mh = Celo(ed, "\nVodoravno merilo 1:", 1000);
            if (mh <= 0) return null;
            int mv = Celo(ed, "\nNavpicno merilo 1:", 100);
            if (mv <= 0) return null;
            // The new profile is named VP plus one more than the highest VP number in the drawing,
            // so it never takes the label of a profile that is still there.
            var pr = new ProfilKanala
            {
                Oznaka = KanalJedro.NovoIme(ProfiliVRisbi(db).Select(p => p.Oznaka), "VP"),
                Od = od.Rocaj, Do = koncno.Rocaj,
                X = izh.X, Y = izh.Y, Mh = mh, Mv = mv,
                Vrste = VodovodJedro.VrsticeProfila,
            };
            // The profile keeps its ends as node handles, which UrediProfile turns back into names
            // and TemenaNaGlobino follows through NajkrajsaPot.
            return Izracunaj(doc, pr, null);
        }

        // ---------------------------------------------- urejanje profilov vodovoda
        [CommandMethod("ZRVODOVODPROFILUREDI")]
        public static void ProfiliUredi()
        {
            if (!Prijava.Zahtevaj()) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            if (!Dovoljeno(ed)) return;
            var msg = UrediProfile(doc);
            // An empty string is suppressed as well, because UrediProfile returns one when nothing
            // was done.
            if (!string.IsNullOrEmpty(msg)) ed.WriteMessage("\n" + msg + "\n");
        }

        private static string UrediProfile(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            var db = doc.Database;
            var profili = ProfiliVRisbi(db);
            if (profili.Count == 0) return "V risbi ni profila vodovoda. Naredi ga z ZRVODOVODPROFIL.";
            var elementi = Preberi(db);
            foreach (var pr in profili)
            {
                // End-node names are looked up from the stored handles so the dialog shows the
                // current names.
                pr.OdIme = V(elementi.FirstOrDefault(e => e.Rocaj == pr.Od)?.P, "IME");
                pr.DoIme = V(elementi.FirstOrDefault(e => e.Rocaj == pr.Do)?.P, "IME");
            }
            var okno = new KanalProfilOkno(profili, "PROFILI VODOVODA");
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(okno) != true) return "";
            int odst = 0;
            // A profile marked for removal is deleted and counted even if it is also marked as
            // changed; changed ones are written back.
            foreach (var pr in okno.Profili)
            {
                if (pr.Odstrani) { PobrisiProfil(db, pr.Oznaka); odst++; continue; }
                if (pr.Spremenjen) ZapisiProfil(db, pr);
            }
            // postavitev temen na trasi profila na zahtevano globino
            string temenaRez = null;
            if (okno.TemenaProfil != null)
            {
                temenaRez = TemenaNaGlobino(db, okno.TemenaProfil, okno.TemenaGlobina);
                // A leading '!' marks a failure; the mark is stripped and Izracunaj is skipped,
                // although the removals and edits above are already written.
                if (temenaRez.StartsWith("!", StringComparison.Ordinal)) return temenaRez.Substring(1);
            }
            // Izracunaj runs only when depths were set or a kept profile changed; removals alone
            // just report their count.
            if (temenaRez == null && !okno.Profili.Any(p => p.Spremenjen && !p.Odstrani))
                return odst > 0 ? "Odstranjenih profilov: " + odst + "." : "";
            var rez = Izracunaj(doc, null, null);
            return temenaRez != null && rez != null ? temenaRez + " " + rez : rez;
        }

        // Kote vozlisc na trasi profila postavi tako, da je teme najvecje cevi v vozliscu na globini g pod terenom.
        private static string TemenaNaGlobino(Database db, ProfilKanala pr, double g)
        {
            var elementi = Preberi(db);
            var vozlisca = elementi.Where(e => e.Vrsta == "VOZLISCE").ToList();
            // NajkrajsaPot maps each reached node handle to its preceding handle and the segment
            // between them, so the route is walked backwards from Do to Od.
            var pot = NajkrajsaPot(elementi, pr.Od, pr.Do);
            if (pot == null) return "!Med zacetnim in koncnim vozliscem profila ni poti po vodih.";
            var rocaji = new List<string> { pr.Do };
            var dz = new Dictionary<string, double>();
            // Keeps, per node, the largest outer diameter in metres among the route segments
            // touching it; pipes off the route are ignored, and a DN that is not a number counts
            // as 110.
            void Premer(string v, Element p)
            {
                double z = VodovodJedro.Zunanji(V(p.P, "MATERIAL"), KanalJedro.Stevilo(V(p.P, "DN")) ?? 110) / 1000.0;
                double d;
                dz[v] = Math.Max(dz.TryGetValue(v, out d) ? d : 0, z);
            }
            // rocaji begins with Do and gains each predecessor until Od, so each node on the route
            // appears once.
            for (string v = pr.Do; v != pr.Od; v = pot[v].Item1)
            {
                Premer(v, pot[v].Item2);
                Premer(pot[v].Item1, pot[v].Item2);
                rocaji.Add(pot[v].Item1);
            }
            var spremeni = new List<Element>();
            var brez = new List<string>();
            foreach (var r in rocaji)
            {
                var v = vozlisca.First(x => x.Rocaj == r);
                // Terrain is KT when given, otherwise the computed KT_IZR; a node with neither
                // blocks the whole change.
                double? kt = KanalJedro.Stevilo(V(v.P, "KT")) ?? KanalJedro.Stevilo(V(v.P, "KT_IZR"));
                if (kt == null) { brez.Add(V(v.P, "IME")); continue; }
                v.P = BrezRezultatov(v.P);
                // Z is the pipe axis, so half the diameter is subtracted below the required top
                // depth; e.g. KT 300.000, g 1.2 and D 0.110 give 298.745.
                v.P["Z"] = KanalJedro.Zapis(Math.Round(kt.Value - g - dz[r] / 2, 3));
                spremeni.Add(v);
            }
            // If any node lacks terrain, nothing is written and at most six names follow the '!'
            // mark.
            if (brez.Count > 0)
                return "!Vozlisca brez kote terena (" + string.Join(", ", brez.Take(6)) + "): najprej Izracunaj, da se teren prebere iz CLSS.";
            Zapisi(db, spremeni);
            return "Temena na globino " + KanalJedro.Lepo(g, 2) + " m: " + spremeni.Count + " vozlisc na trasi profila.";
        }
    }
}
