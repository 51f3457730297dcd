/*
 * Implements the water-supply commands and their helpers: setting pipe or pump properties, linking
 * a node to another node or onto a pipe, detaching a pipe end, snapping loose pipe ends, and
 * reorienting a tagged line. Each command first checks Prijava.Zahtevaj, the active document and
 * Dovoljeno. The helpers reread the drawing with Preberi and match nodes to pipe ends by position,
 * within Dopust or 0,5 m. They write geometry and XData back inside a document lock and a
 * transaction, and strip computed results with BrezRezultatov before XData is rewritten.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AcRx = Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Galtalio
{
    /// <summary>
    /// Ukazi TorraVio za vodovod: nastavitev lastnosti vodu, povezovanje vozlišč, račun pritiskov.
    /// </summary>
    public static partial class UkaziVodovoda
    {
        /// <summary>
        /// Sets one shared type and one set of values on every selected pipe; the first selected
        /// pipe only supplies the defaults.
        /// </summary>
        [AcRx.CommandMethod("ZRVODOVODVOD", AcRx.CommandFlags.UsePickSet)]
        public static void UrediVode()
        {
            if (!Prijava.Zahtevaj())
                return;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            Editor ed = doc.Editor;
            if (!Dovoljeno(ed))
                return;
            Database db = doc.Database;

            List<Element> izbrani = Izbrani(ed, db, "VOD", "\nIzberi vode: ");
            if (izbrani.Count == 0)
                return;

            // The default answer is Crpalka when the first pipe already has a non-empty CRP_Q,
            // otherwise Cev; a null answer means the prompt was cancelled.
            string tip = Beseda(ed, "\nVod je", new[] { "Cev", "Crpalka" },
                V(izbrani[0].P, "CRP_Q") != "" ? "Crpalka" : "Cev");
            if (tip == null)
                return;

            // Collects the values that are copied unchanged onto every selected pipe; any failed
            // prompt returns before anything is written.
            Dictionary<string, string> skupni = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (tip == "Crpalka")
            {
                // Only the first pipe's current CRP_Q and CRP_H are offered, so with several pipes
                // selected the others' old values are not shown.
                if (!Vnos(ed, "\nCrpalka: pretok v delovni tocki (l/s)", izbrani[0].P, "CRP_Q", skupni)) return;
                if (!Vnos(ed, "\nCrpalka: dvizna visina v delovni tocki (m)", izbrani[0].P, "CRP_H", skupni)) return;
            }
            else
            {
                if (!IzberiCev(ed, out string m, out int dn, out string r))
                    return;
                skupni["MATERIAL"] = m;
                // DN is stored with the invariant culture, so the stored number does not depend on
                // the user's locale.
                skupni["DN"] = dn.ToString(System.Globalization.CultureInfo.InvariantCulture);
                skupni["RAZRED"] = r;
            }

            foreach (Element el in izbrani)
            {
                // Results are removed before the new values go in, so old computed results do not
                // stay on a pipe whose properties changed.
                el.P = BrezRezultatov(el.P);
                // Switching to Cev also drops the pump keys, so the pipe no longer has a non-empty
                // CRP_Q and is not offered as a pump next time.
                if (tip == "Cev") { el.P.Remove("CRP_Q"); el.P.Remove("CRP_H"); el.P.Remove("CRP_KRIVULJA"); }
                foreach (KeyValuePair<string, string> k in skupni)
                    el.P[k.Key] = k.Value;
            }
            // All pipes are written in one call, and only after every prompt has succeeded.
            Zapisi(db, izbrani);
            ed.WriteMessage("\nShranjeno: {0} vodov.\n", izbrani.Count);
        }

        [AcRx.CommandMethod("ZRVODOVODPOVEZI", AcRx.CommandFlags.Modal)]
        public static void Povezi()
        {
            if (!Prijava.Zahtevaj())
                return;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            Editor ed = doc.Editor;
            if (!Dovoljeno(ed))
                return;

            // st counts only successful links; failure messages are printed but not counted.
            int st = 0;
            while (true)
            {
                Element izbran = IzberiVozlisce(ed, doc.Database,
                    "\nVozlisce, ki ga povezes (konec voda), Enter = konec: ");
                if (izbran == null)
                    break;
                // An empty string means the point prompt was cancelled, which ends the loop like
                // Enter does.
                string rezultat = PoveziVozlisce(doc, izbran);
                if (rezultat == "")
                    break;
                ed.WriteMessage("\n" + rezultat);
                // Of the messages PoveziVozlisce returns, only the success message starts with
                // "Vozlisce ", so the prefix separates it from the failure text.
                if (rezultat.StartsWith("Vozlisce ", StringComparison.Ordinal))
                    st++;
            }
            if (st > 0)
                ed.WriteMessage("\nPovezanih: {0}. Nato ZRVODOVODRACUN.\n", st);
        }

        /// <summary>
        /// Poveze izbrano vozlisce na drugo vozlisce ali na vod (odklik do 0,5 m).
        /// </summary>
        private static string PoveziVozlisce(Document doc, Element a)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // The node's stored position is in world coordinates, so it is moved into the UCS for
            // the rubber-band base point, and the picked point is moved back to world coordinates.
            Matrix3d ucs = ed.CurrentUserCoordinateSystem;

            PromptPointOptions opt = new PromptPointOptions("\nPovezi " + V(a.P, "IME") + " na vozlisce ali vod: ")
            { UseBasePoint = true };
            Point3d bz = new Point3d(a.X, a.Y, 0);
            opt.BasePoint = bz.TransformBy(ucs.Inverse());
            PromptPointResult pr = ed.GetPoint(opt);
            if (pr.Status != PromptStatus.OK)
                return "";
            bz = pr.Value;
            // TransformBy vrne novo tocko - brez prireditve ostane enaka (UKSK)
            Point3d t = bz.TransformBy(ucs);
            Tc klik = new Tc(t.X, t.Y);

            List<Element> vsi = Preberi(db);
            Tc a0 = new Tc(a.X, a.Y);

            // Finds the node nearest the click, leaving out the node being connected.
            Element bliznje = vsi.Where(e => e.Vrsta == "VOZLISCE" && e.Id != a.Id)
                                 .OrderBy(e => new Tc(e.X, e.Y).Do(klik))
                                 .FirstOrDefault();
            Tc tocka;
            string ime;
            // A node within 0,5 m wins even when a pipe is closer; a node at 0,4 m is taken over a
            // pipe at 0,1 m.
            if (bliznje != null && new Tc(bliznje.X, bliznje.Y).Do(klik) <= 0.5)
            {
                ime = bliznje.Rocaj;
                tocka = new Tc(bliznje.X, bliznje.Y);
            }
            else
            {
                // prosto mesto - odklik na vodu, ki se tam razdeli
                Element vod = null;
                int segment = -1;
                Tc nT = klik;
                // Starts at the 0,5 m limit, so only strictly closer projections replace it and
                // the closest pipe wins.
                double razdalja = 0.5;
                // Pipes that already end at the node being connected are skipped, so the node
                // cannot be linked onto its own pipe.
                foreach (Element w in vsi.Where(e => e.Vrsta == "VOD" && !Konec(e, a0)))
                    if (KanalJedro.Projekcija(w.Tocke, klik, out int s, out Tc q, out double rz) && rz < razdalja)
                    { razdalja = rz; vod = w; segment = s; nT = q; }
                if (vod == null)
                    return "Na tem mestu ni drugega vozlisca ali voda (0,5 m).";
                tocka = nT;
                // A new node is placed at the projected point before the pipe is split there; when
                // Razdeli returns null the pipe is left as drawn.
                ime = NovoVozlisce(db, tocka, vsi);
                List<Tc>[] deli = KanalJedro.Razdeli(vod.Tocke, segment, nT, Dopust);
                if (deli != null)
                    RazdeliVod(db, vod, deli);
            }

            // Zdruzi returns how many pipes it removed because both of their ends landed in the
            // same node; the blocks are then refreshed from a new read, since the split and the
            // merge changed the drawing.
            int izlocenih = Zdruzi(db, a, ime, tocka);
            UrediBloke(db, Preberi(db));
            return "Vozlisce " + V(a.P, "IME") + " povezano" + (izlocenih > 0 ? "; odstranjenih vodov z obema koncema v istem vozliscu: " + izlocenih : "") + ".";
        }

        [AcRx.CommandMethod("ZRVODOVODLOCI", AcRx.CommandFlags.Modal)]
        public static void Loci()
        {
            if (!Prijava.Zahtevaj())
                return;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;
            Editor ed = doc.Editor;
            if (!Dovoljeno(ed))
                return;
            string rezultat = LociVod(doc);
            if (rezultat != "")
                ed.WriteMessage("\n" + rezultat + "\n");
        }

        /// <summary>
        /// Loci vod od vozlisca na koncu, ki je blizje kliku; ce je vod v vozliscu edini, ni kaj lociti.
        /// </summary>
        private static string LociVod(Document doc)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            PromptEntityResult pr = ed.GetEntity(new PromptEntityOptions("\nVod, ki ga locis (klikni blizu vozlisca): "));
            if (pr.Status != PromptStatus.OK)
                return "";

            List<Element> elementi = Preberi(db);
            Element vod = elementi.FirstOrDefault(e => e.Vrsta == "VOD" && e.Id == pr.ObjectId);
            if (vod == null || vod.Tocke.Count < 2)
                return "Izbrani objekt ni vod vodovoda.";

            Point3d kl = pr.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem);
            int n = vod.Tocke.Count;
            // Picks the end nearer the click; on a tie the start point wins.
            bool pri0 = vod.Tocke[0].Do(new Tc(kl.X, kl.Y)) <= vod.Tocke[n - 1].Do(new Tc(kl.X, kl.Y));
            Tc konec = pri0 ? vod.Tocke[0] : vod.Tocke[n - 1];

            // vozlisce na izbranem koncu voda (do 0,05 m)
            Element vozlisce = elementi.FirstOrDefault(e => e.Vrsta == "VOZLISCE" && new Tc(e.X, e.Y).Do(konec) <= Dopust);
            // When the chosen end has a node and at most one pipe ends there, there is nothing to
            // detach; an end without a node is still moved.
            if (vozlisce != null && elementi.Count(e => e.Vrsta == "VOD" && Konec(e, konec)) <= 1)
                return "Vod je edini v vozliscu " + V(vozlisce.P, "IME") + " - ni kaj lociti.";

            return OdmakniKonec(db, elementi, vod, pri0);
        }

        /// <summary>
        /// Konec voda se premakne za 0,5 m (najvec do polovice prve daljice) proti sosednji tocki;
        /// nova tocka dobi novo vozlisce.
        /// </summary>
        private static string OdmakniKonec(Database db, List<Element> elementi, Element vod, bool zacetek)
        {
            int n = vod.Tocke.Count;
            Tc konec = zacetek ? vod.Tocke[0] : vod.Tocke[n - 1];
            Tc blizu = zacetek ? vod.Tocke[1] : vod.Tocke[n - 2];
            Element staro = elementi.FirstOrDefault(e => e.Vrsta == "VOZLISCE" && new Tc(e.X, e.Y).Do(konec) <= Dopust);
            // dolzina is the length of the segment next to the chosen end; below 0,02 m nothing is
            // changed.
            double dolzina = konec.Do(blizu);
            if (dolzina < 0.02)
                return "Prva daljica voda je prekratka.";
            // daljica se ne sme obrniti: pri kratki se gre do polovice
            double odmik = Math.Min(0.5, dolzina / 2);
            // Linear interpolation from the end towards the neighbour by odmik/dolzina.
            Tc nt = new Tc(konec.X + (blizu.X - konec.X) * odmik / dolzina, konec.Y + (blizu.Y - konec.Y) * odmik / dolzina);
            List<Tc> nove = new List<Tc>(vod.Tocke);
            // Worked example: end (0,0) and neighbour (0,3) give dolzina 3, odmik 0,5 and nt
            // (0;0,5); with the neighbour at (0;0,6), odmik is 0,3 and nt is (0;0,3).
            nove[zacetek ? 0 : n - 1] = nt;
            NastaviVod(db, vod.Id, nove);
            // The new node is created from the list read before the pipe was moved.
            NovoVozlisce(db, nt, elementi);
            return "Vod odklopljen od vozlisca " + (staro != null ? V(staro.P, "IME") : "") + "; konec ima novo vozlisce " + KanalJedro.Lepo(odmik, 2) + " m stran.";
        }

        /// <summary>
        /// Konce vodov, ki niso v nobenem vozliscu, pripne na najblizje prosto vozlisce
        /// (vozlisce brez koncev vodov). Vrne stevilo premaknjenih koncev.
        /// </summary>
        private static int PripniVode(Database db, List<Element> elementi)
        {
            List<Element> vozl = elementi.Where(e => e.Vrsta == "VOZLISCE").ToList();
            List<Element> vodi = elementi.Where(e => e.Vrsta == "VOD" && e.Tocke.Count >= 2).ToList();
            // A free node is one where no pipe ends.
            List<Element> prosta = vozl.Where(v => !vodi.Any(o => Konec(o, new Tc(v.X, v.Y)))).ToList();
            // With no free node nothing moves, even if loose pipe ends exist.
            if (prosta.Count == 0)
                return 0;
            int spre = 0;
            using (DocumentLock zl = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (Element o in vodi)
                {
                    List<Tc> t = new List<Tc>(o.Tocke);
                    bool nova = false;
                    // Checks both end indices; for a two-point pipe these are 0 and 1.
                    foreach (int i in new[] { 0, t.Count - 1 })
                    {
                        // An end that already lies on any node within Dopust stays where it is.
                        if (vozl.Any(v => new Tc(v.X, v.Y).Do(t[i]) <= Dopust))
                            continue;
                        // prosta is not updated inside the loop, so several loose ends can snap to
                        // the same free node; First cannot fail because prosta has at least one
                        // node.
                        Element najblizje = prosta.OrderBy(x => new Tc(x.X, x.Y).Do(t[i])).First();
                        t[i] = new Tc(najblizje.X, najblizje.Y);
                        nova = true;
                        spre++;
                    }
                    if (nova)
                    {
                        Polyline p = (Polyline)tr.GetObject(o.Id, OpenMode.ForWrite);
                        NastaviTocke(p, t);
                        // The pipe's results are removed because its geometry has just changed.
                        p.XData = XData(BrezRezultatov(o.P));
                    }
                }
                tr.Commit();
            }
            return spre;
        }

        /// <summary>
        /// Obrne smer risanja vseh odsekov voda z dano oznako; imena vozlisc se prepisejo
        /// v obratnem vrstnem redu.
        /// </summary>
        private static string ObrniVod(Database db, string ime)
        {
            List<Element> elementi = Preberi(db);
            List<Element> vozl = elementi.Where(e => e.Vrsta == "VOZLISCE").ToList();
            // Sections are matched by their VOD tag, ignoring case; an empty ime selects the
            // untagged sections.
            List<Element> odseki = elementi.Where(e => e.Vrsta == "VOD" && e.Tocke.Count >= 2 &&
                string.Equals(V(e.P, "VOD"), ime, StringComparison.OrdinalIgnoreCase)).ToList();
            string naslov = ime == "" ? "brez oznake" : ime;
            if (odseki.Count == 0)
                return "!Vod " + naslov + " nima odsekov.";

            Element VozliscePoTocki(Tc t) => vozl.FirstOrDefault(v => new Tc(v.X, v.Y).Do(t) <= Dopust);
            // An adjacency map keyed by node handle: each section is registered at both of its end
            // nodes, together with the node at its other end.
            Dictionary<string, List<Tuple<Element, Element>>> sosedi = new Dictionary<string, List<Tuple<Element, Element>>>(StringComparer.OrdinalIgnoreCase);
            foreach (Element o in odseki)
            {
                Element a = VozliscePoTocki(o.Tocke[0]), b = VozliscePoTocki(o.Tocke[o.Tocke.Count - 1]);
                // A section with a missing end node, or with both ends on the same node, stops the
                // whole operation before anything is written.
                if (a == null || b == null || a == b)
                    return "!Odsek voda " + naslov + " ni na vozliscih - najprej Osvezi.";
                foreach (var par in new[] { Tuple.Create(a, b), Tuple.Create(b, a) })
                {
                    if (!sosedi.TryGetValue(par.Item1.Rocaj, out List<Tuple<Element, Element>> s))
                        sosedi[par.Item1.Rocaj] = s = new List<Tuple<Element, Element>>();
                    s.Add(Tuple.Create(o, par.Item2));
                }
            }
            // More than two sections at one node means the line branches.
            if (sosedi.Values.Any(s => s.Count > 2))
                return "!Vod " + naslov + " se razveja - obrni posamezne odseke (Obrni smer risanja).";

            List<string> kon = sosedi.Where(s => s.Value.Count == 1).Select(s => s.Key).ToList();
            // A path needs exactly two nodes with a single section; with none the sections form a
            // closed loop.
            if (kon.Count != 2)
                return "!Vod " + naslov + " je zanka - ni zacetka in konca.";
            // Prefers the end node where only one pipe of any tag ends, that is, an open end of
            // the whole network; otherwise the first end found.
            string zac = kon.FirstOrDefault(k => elementi.Count(e => e.Vrsta == "VOD" && Konec(e, new Tc(vozl.First(v => v.Rocaj == k).X, vozl.First(v => v.Rocaj == k).Y))) == 1) ?? kon[0];

            List<Element> vozliscaPoti = new List<Element> { vozl.First(v => v.Rocaj == zac) };
            List<Element> vodiPoti = new List<Element>();
            // Walks from the start: from the last node it takes the first section not yet used and
            // steps to that section's other node, stopping when none is left. For A-B-C this gives
            // nodes [A,B,C] and sections [AB,BC].
            while (true)
            {
                Element tek = vozliscaPoti[vozliscaPoti.Count - 1];
                Tuple<Element, Element> korak = sosedi[tek.Rocaj].FirstOrDefault(t => vodiPoti.All(o => o.Id != t.Item1.Id));
                if (korak == null) break;
                vodiPoti.Add(korak.Item1);
                vozliscaPoti.Add(korak.Item2);
            }

            List<string> imena = vozliscaPoti.Select(x => V(x.P, "IME")).ToList();
            // Reversed so that path node i receives the name of node n-i; with [A,B,C] the names
            // become C, B, A.
            imena.Reverse();
            using (DocumentLock zl = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                for (int i = 0; i < vodiPoti.Count; i++)
                {
                    List<Tc> t = new List<Tc>(vodiPoti[i].Tocke);
                    // Section i joins path nodes i and i+1; if it starts at node i it is reversed,
                    // so every section ends up drawn from node i+1 toward node i, against the
                    // walk.
                    if (t[0].Do(new Tc(vozliscaPoti[i].X, vozliscaPoti[i].Y)) <= Dopust)
                        t.Reverse();
                    Polyline p = (Polyline)tr.GetObject(vodiPoti[i].Id, OpenMode.ForWrite);
                    NastaviTocke(p, t);
                    p.XData = XData(BrezRezultatov(vodiPoti[i].P));
                }
                for (int i = 0; i < vozliscaPoti.Count; i++)
                {
                    // Results are stripped from each node on the path and only IME is replaced;
                    // the node's other properties stay.
                    Dictionary<string, string> par = BrezRezultatov(vozliscaPoti[i].P);
                    par["IME"] = imena[i];
                    ((Entity)tr.GetObject(vozliscaPoti[i].Id, OpenMode.ForWrite)).XData = XData(par);
                }
                tr.Commit();
            }
            // imena[0] is the name that was on the far end of the walk and is now on its start
            // node.
            return "Os voda " + naslov + " je obrnjena: " + vodiPoti.Count.ToString(CultureInfo.InvariantCulture) + " odsekov, " + imena[0] + " je zdaj prvo vozlisce.";
        }

        /// <summary>Prosti konci voda z dano oznako: vozlisce na koncu, odsek in ali je to zacetek odseka.</summary>
        private static List<(Element Bl, Element Od, bool Zac)> KonciVoda(List<Element> elementi, string ime)
        {
            List<Element> odseki = elementi.Where(e => e.Vrsta == "VOD" && e.Tocke.Count >= 2 &&
                string.Equals(V(e.P, "VOD"), ime, StringComparison.OrdinalIgnoreCase)).ToList();
            List<(Element Bl, Element Od, bool Zac)> konci = new List<(Element Bl, Element Od, bool Zac)>();
            foreach (Element o in odseki)
                foreach (bool z in new[] { true, false })
                {
                    Tc t = z ? o.Tocke[0] : o.Tocke[o.Tocke.Count - 1];
                    // An end shared with another section of the same tag is internal and is not a
                    // free end.
                    if (odseki.Count(x => x != o && Konec(x, t)) > 0)
                        continue; // notranje vozlisce
                    Element b = elementi.FirstOrDefault(e => e.Vrsta == "VOZLISCE" && new Tc(e.X, e.Y).Do(t) <= Dopust);
                    // Ends without a node within Dopust are not listed.
                    if (b != null)
                        konci.Add((b, o, z));
                }
            return konci;
        }

        /// <summary>
        /// Prikljuci vod z dano oznako: prvi prosti konec (prednost ima zadnja tocka odseka)
        /// se poveze s PoveziVozlisce.
        /// </summary>
        private static string PrikljuciVod(Document doc, string ime)
        {
            List<Element> elementi = Preberi(doc.Database);
            // Keeps only ends whose node has exactly one pipe of any tag, so ends already joined
            // to another line are dropped.
            List<(Element Bl, Element Od, bool Zac)> kon = KonciVoda(elementi, ime)
                .Where(k => elementi.Count(e => e.Vrsta == "VOD" && Konec(e, new Tc(k.Bl.X, k.Bl.Y))) == 1)
                .OrderBy(k => k.Zac ? 1 : 0)
                .ToList();
            if (kon.Count == 0)
                return "Vod " + ime + " nima prostega konca - je ze prikljucen.";
            // Only the first remaining end is connected, through the interactive point prompt of
            // PoveziVozlisce.
            return PoveziVozlisce(doc, kon[0].Bl);
        }
    }
}
