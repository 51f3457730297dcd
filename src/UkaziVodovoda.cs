/*
 * Handles three AutoCAD commands for a water supply network: drawing new pipes point by point or
 * from a polyline, a repeating edit dialog, and a command-line editor for node type and data.
 * Preberi reads the elements from the drawing, and Postavke turns them into dialog rows, linking
 * each pipe end to a node by position. Rows changed in the dialog are copied back onto elements,
 * written with Zapisi, and followed by UrediBloke on a fresh read. The static fields _zavihek,
 * _iskanje, _merilo, _pisava and _novVod carry the dialog tab, search text, scale, font and last
 * pipe settings between passes and command runs. Every command returns early unless
 * Prijava.Zahtevaj and Dovoljeno both pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using app = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio
{
    /// <summary>
    /// ZRVODOVOD, ZRVODOVODUREDI, ZRVODOVODVOZLISCE: vodovodno omrezje na slojih
    /// ZR-VOD-VODI (os voda), ZR-VOD-VOZLISCA (tocke med vodi) in ZR-VOD-OZNAKE.
    /// </summary>
    public static partial class UkaziVodovoda
    {
        private const string Aplikacija = "GALTALIO";
        /// <summary>
        /// Compared with the "VIR" entry of a picked polyline's data, so a polyline that is already
        /// a pipe is not converted again.
        /// </summary>
        private const string Vir = "GALTALIO_VODOVOD";
        private const string SlojVodi = "ZR-VOD-VODI";
        private const string SlojVozlisca = "ZR-VOD-VOZLISCA";
        private const string SlojOznake = "ZR-VOD-OZNAKE";
        private const string PredponaProfila = "ZR-VOD-PROFIL";
        private const short Barva = 5;
        private const string SlojShem = "ZR-VOD-SHEME";
        private const string SlojShemBesedilo = "ZR-VOD-SHEME-BESEDILO";
        private const string SlojShemKote = "ZR-VOD-SHEME-KOTE";
        /// <summary>
        /// Tolerance in drawing units for treating a pipe end as lying on a node, used by the node
        /// lookup in Postavke.
        /// </summary>
        private const double Dopust = 0.05;

        [CommandMethod("ZRVODOVOD")]
        public static void Nov()
        {
            if (!Prijava.Zahtevaj()) return;
            Document doc = app.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            if (!Dovoljeno(ed)) return;

            // With a null start node, Risi begins from a free first point; an empty result means
            // the user cancelled, so nothing more happens.
            var narisani = Risi(doc, null);
            if (narisani.Count == 0) return;
            // The editor opened next starts on the pipes tab.
            _zavihek = "VODI";
            // The setting chosen in the new-pipe dialog decides whether the editor opens;
            // otherwise only the count is reported.
            if (!_novVod.OdpriUrejanje)
            {
                ed.WriteMessage("\nNarisanih vodov: {0}. Podatke uredis z ZRVODOVODUREDI.\n", narisani.Count);
                return;
            }
            // The new pipes' handles are passed as the preselection, so the dialog opens with them
            // marked.
            UrediOkno(doc, narisani, "Narisanih vodov: " + narisani.Count.ToString(CultureInfo.InvariantCulture)
                + ". Dolocite vir (prikljucek ali vodohran), hidrante in porabo, nato Izracunaj.");
        }

        [CommandMethod("ZRVODOVODUREDI", CommandFlags.UsePickSet)]
        public static void Uredi()
        {
            if (!Prijava.Zahtevaj()) return;
            Document doc = app.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            if (!Dovoljeno(ed)) return;

            // Handles of a pick set made before the command become the preselected rows; with no
            // pick set the list stays empty and the dialog opens with nothing selected.
            var izbrani = new List<string>();
            PromptSelectionResult pre = ed.SelectImplied();
            if (pre.Status == PromptStatus.OK && pre.Value != null)
                izbrani.AddRange(pre.Value.GetObjectIds().Select(i => i.Handle.ToString()));

            UrediOkno(doc, izbrani, "");
        }

        static void UrediOkno(Document doc, List<string> izbrani, string sporocilo)
        {
            // The finally block makes KoncajZbiranje run even when an action inside the loop
            // throws.
            Lisp.ZacniZbiranje();
            try { UrediZanka(doc, izbrani, sporocilo); }
            finally { Lisp.KoncajZbiranje(doc); }
        }

        static void UrediZanka(Document doc, List<string> izbrani, string sporocilo)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // After each action the dialog reopens on a fresh read of the drawing, so every pass
            // works on current geometry and data. Only Zapri, Preklici (which keeps the drawing as
            // it is), an empty drawing, or a command sent to the command line ends the loop.
            while (true)
            {
                List<Element> elementi = Preberi(db);
                if (elementi.Count == 0)
                {
                    ed.WriteMessage("\nV risbi ni vodovoda GALTALIO. Najprej ZRVODOVOD.\n");
                    return;
                }
                List<PostavkaVodovoda> postavke = Postavke(elementi);

                // The remembered tab, search, scale and font reopen the dialog as the user left
                // it.
                VodovodUrediOkno okno = new VodovodUrediOkno(postavke, izbrani, _zavihek, _iskanje, sporocilo, _merilo, _pisava);
                // Labels are read and saved under the same "VODOVOD" key, so the Oznake action
                // round-trips them.
                OznakeSituacije.Preberi(db, "VODOVOD", out string[] t, out string[] c);
                okno.NastaviOznake(t, c);
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(okno);
                // A message is shown for a single pass only.
                sporocilo = "";
                // Tab and search are kept before the Preklici check, so even a cancelled pass
                // remembers them.
                _zavihek = okno.Zavihek;
                _iskanje = okno.Iskanje;

                // Preklici leaves before the edits are saved; Zapri saves them and ends below.
                if (okno.Dejanje == DejanjeVodovoda.Preklici) return;
                // Scale and font are kept only when the dialog supplies a value.
                if (okno.Merilo.HasValue) _merilo = okno.Merilo.Value;
                if (okno.Pisava.HasValue) _pisava = okno.Pisava.Value;
                izbrani = okno.IzbraniRocaji;
                // Rows are matched back to elements by handle ignoring case; rows whose handle no
                // longer exists are skipped.
                Dictionary<string, Element> poRocaju = elementi.ToDictionary(e => e.Rocaj, StringComparer.OrdinalIgnoreCase);

                var vrnjeni = new List<Element>();
                foreach (PostavkaVodovoda p in postavke.Where(p => p.Spremenjeno))
                    if (poRocaju.TryGetValue(p.Rocaj, out Element el))
                    {
                        // A new dictionary is copied, so the element does not share the row's
                        // dictionary.
                        el.P = new Dictionary<string, string>(p.P, StringComparer.OrdinalIgnoreCase);
                        vrnjeni.Add(el);
                    }
                if (vrnjeni.Count > 0)
                {
                    Zapisi(db, vrnjeni);
                    // UrediBloke gets a fresh read, so it sees the values just written instead of
                    // the list read before saving.
                    UrediBloke(db, Preberi(db));
                    ed.WriteMessage("\nShranjeno: {0} {1}.\n", vrnjeni.Count, vrnjeni.Count == 1 ? "element" : "elementov");
                }

                // Selected handles that are no longer in the drawing are dropped.
                List<Element> izbraniEl = izbrani.Where(poRocaju.ContainsKey).Select(r => poRocaju[r]).ToList();
                // A node is used only when exactly one element is selected and it is a node; two
                // nodes, or one pipe, give null.
                Element vozlisce = izbraniEl.Count == 1 && izbraniEl[0].Vrsta == "VOZLISCE" ? izbraniEl[0] : null;

                switch (okno.Dejanje)
                {
                    case DejanjeVodovoda.Zapri:
                        return;
                    case DejanjeVodovoda.Izberi:
                        PromptSelectionResult izbor = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nIzberi vozlisca ali vode: " });
                        // A cancelled selection just reopens the dialog.
                        if (izbor.Status != PromptStatus.OK) continue;
                        var ids = new HashSet<ObjectId>(izbor.Value.GetObjectIds());
                        // Only selected entities that are network elements are kept; other objects
                        // are ignored.
                        izbrani = elementi.Where(e => ids.Contains(e.Id)).Select(e => e.Rocaj).ToList();
                        if (izbrani.Count == 0) sporocilo = "Med izbranimi ni vozlisc ali vodov vodovoda.";
                        continue;
                    case DejanjeVodovoda.Pokazi:
                        UkaziKanala.Pokazi(ed, db, izbraniEl.Select(e => e.Id).ToList());
                        continue;
                    case DejanjeVodovoda.Nov:
                        // With a selected node, drawing starts there and reuses the name of a pipe
                        // already ending at it.
                        var narisani = Risi(doc, vozlisce);
                        if (narisani.Count > 0)
                        {
                            izbrani = narisani;
                            _zavihek = "VODI";
                            sporocilo = "Narisanih vodov: " + narisani.Count.ToString(CultureInfo.InvariantCulture) + ".";
                        }
                        continue;
                    case DejanjeVodovoda.Povezi:
                        // Without a single selected node nothing is connected, but the selection
                        // is still cleared.
                        if (vozlisce != null) sporocilo = PoveziVozlisce(doc, vozlisce);
                        izbrani = new List<string>();
                        continue;
                    case DejanjeVodovoda.Loci:
                        sporocilo = LociVod(doc);
                        continue;
                    case DejanjeVodovoda.Premakni:
                        // Without a single selected node the dialog reopens unchanged.
                        if (vozlisce == null) continue;
                        sporocilo = PremakniVozlisce(doc, vozlisce);
                        continue;
                    case DejanjeVodovoda.Odstrani:
                        if (vozlisce != null) sporocilo = OdstraniVozlisce(doc, vozlisce);
                        izbrani = new List<string>();
                        continue;
                    case DejanjeVodovoda.Obrni:
                        sporocilo = ObrniVode(db, izbraniEl.Where(e => e.Vrsta == "VOD").ToList());
                        continue;
                    case DejanjeVodovoda.IzbrisiVod:
                        sporocilo = IzbrisiVod(db, okno.VodZaDejanje);
                        izbrani = new List<string>();
                        continue;
                    case DejanjeVodovoda.PrikljuciVod:
                        sporocilo = PrikljuciVod(doc, okno.VodZaDejanje);
                        izbrani = new List<string>();
                        continue;
                    case DejanjeVodovoda.OdklopiVod:
                        sporocilo = OdklopiVod(doc, okno.VodZaDejanje);
                        continue;
                    case DejanjeVodovoda.Racun:
                        // A null result from Izracunaj means the calculation failed and its reason
                        // was written to the command line.
                        sporocilo = Izracunaj(doc, null, null) ?? "Racun ni uspel; razlog je v ukazni vrstici.";
                        continue;
                    case DejanjeVodovoda.Napisi:
                        Lisp.Poslji(doc, "_ZRNAPISI ");
                        return;
                    case DejanjeVodovoda.IzvozGis:
                        Lisp.Poslji(doc, "_ZROMREZJEIZVOZ ");
                        return;
                    case DejanjeVodovoda.Osvezi:
                        // Konci vodov, ki so pripeti na vozlisce, premaknjeno med urejanjem.
                        int premaknjeni = PripniVode(db, Preberi(db));
                        sporocilo = (premaknjeni > 0 ? "Konci " + premaknjeni.ToString(CultureInfo.InvariantCulture)
                            + " vodov so pripeti na premaknjena vozlisca. " : "")
                            + (Izracunaj(doc, null, null) ?? "Racun ni uspel; razlog je v ukazni vrstici.");
                        continue;
                    case DejanjeVodovoda.ObrniOs:
                        // A result starting with "!" is a failure: the marker is cut off and no
                        // recalculation runs. For "!X" the message is "X"; otherwise the result is
                        // followed by the recalculation message.
                        string izid = ObrniVod(db, okno.VodZaDejanje ?? "");
                        sporocilo = izid.StartsWith("!", StringComparison.Ordinal) ? izid.Substring(1)
                            : izid + " " + (Izracunaj(doc, null, null) ?? "Racun ni uspel; razlog je v ukazni vrstici.");
                        izbrani = new List<string>();
                        continue;
                    case DejanjeVodovoda.Oznake:
                        // Labels are saved only when the dialog returns them; recalculation runs
                        // in either case.
                        if (okno.OznakeTocke != null) OznakeSituacije.Shrani(db, "VODOVOD", okno.OznakeTocke, okno.OznakeCevi);
                        sporocilo = Izracunaj(doc, null, null) ?? "Racun ni uspel; razlog je v ukazni vrstici.";
                        continue;
                    case DejanjeVodovoda.Profil:
                        // Only the selected nodes are passed; selected pipes are filtered out.
                        sporocilo = ProfilMed(doc, izbraniEl.Where(e => e.Vrsta == "VOZLISCE").ToList()) ?? "Profil ni narisan; razlog je v ukazni vrstici.";
                        continue;
                    case DejanjeVodovoda.Profili:
                        sporocilo = UrediProfile(doc) ?? "Racun ni uspel; razlog je v ukazni vrstici.";
                        continue;
                    case DejanjeVodovoda.Sheme:
                        sporocilo = NarisiSheme(doc) ?? "Sheme niso narisane; razlog je v ukazni vrstici.";
                        continue;
                }
            }
        }

        /// <summary>
        /// Builds one dialog row per element, with its properties copied so edits in the dialog do
        /// not touch the element until saved.
        /// </summary>
        static List<PostavkaVodovoda> Postavke(List<Element> elementi)
        {
            List<Element> vozlisca = elementi.Where(e => e.Vrsta == "VOZLISCE").ToList();
            // Returns the first node for which Tc.Do against the point is at most Dopust, or null,
            // which leaves the row's end handle and name empty.
            Element Na(Tc j) => vozlisca.FirstOrDefault(v => new Tc(v.X, v.Y).Do(j) <= Dopust);
            var postavke = new List<PostavkaVodovoda>();
            foreach (Element e in elementi)
            {
                var p = new PostavkaVodovoda { Rocaj = e.Rocaj, Vrsta = e.Vrsta,
                    P = new Dictionary<string, string>(e.P, StringComparer.OrdinalIgnoreCase) };
                // Pipes with fewer than two points get no length or end links.
                if (e.Vrsta == "VOD" && e.Tocke.Count >= 2)
                {
                    p.Dolzina = KanalJedro.Dolzina(e.Tocke);
                    Element a = Na(e.Tocke[0]), b = Na(e.Tocke[e.Tocke.Count - 1]);
                    p.OdRocaj = a?.Rocaj ?? "";
                    p.DoRocaj = b?.Rocaj ?? "";
                    p.OdIme = a != null ? V(a.P, "IME") : "";
                    p.DoIme = b != null ? V(b.P, "IME") : "";
                }
                else if (e.Vrsta == "VOZLISCE")
                {
                    var j = new Tc(e.X, e.Y);
                    // Counts pipes for which Konec holds at this node's position.
                    p.Vodov = elementi.Count(o => o.Vrsta == "VOD" && Konec(o, j));
                    // The node shows the first non-empty pipe name in KanalJedro.PrimerjajImena
                    // order, or an empty string when no named pipe ends there.
                    p.VodVozlisca = elementi.Where(o => o.Vrsta == "VOD" && Konec(o, j))
                        .Select(o => V(o.P, "VOD")).Where(x => x != "").OrderBy(x => x, Comparer<string>.Create(KanalJedro.PrimerjajImena)).FirstOrDefault() ?? "";
                }
                postavke.Add(p);
            }
            return postavke;
        }

        static List<string> Risi(Document doc, Element zacetek)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            var narisani = new List<string>();

            // Existing pipe names let VodovodJedro.NaslednjiVod propose the next free name.
            var obstojeci = Preberi(db).Where(e => e.Vrsta == "VOD").Select(e => V(e.P, "VOD")).Where(x => x != "").ToList();
            // When drawing starts at a node, the name of a pipe already ending there is preferred
            // over a new one, picked in PrimerjajImena order.
            string vodNaZacetku = zacetek != null ? Preberi(db).Where(e => e.Vrsta == "VOD" && Konec(e, new Tc(zacetek.X, zacetek.Y)))
                .Select(e => V(e.P, "VOD")).Where(x => x != "").OrderBy(x => x, Comparer<string>.Create(KanalJedro.PrimerjajImena)).FirstOrDefault() : null;
            _novVod.Vod = vodNaZacetku ?? VodovodJedro.NaslednjiVod(obstojeci);
            var okno = new VodovodNovOkno(_novVod);
            // Closing or cancelling the dialog returns an empty list and leaves _novVod as it was.
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(okno) != true || okno.Izbrano == null) return narisani;
            // The chosen settings are kept so the next call opens with them.
            _novVod = okno.Izbrano;

            string material = _novVod.Material;
            int dn = _novVod.Dn;
            string razred = _novVod.Razred;

            // In polyline mode no points are asked for; the polyline's vertices are used instead.
            if (_novVod.IzPolilinije)
                return IzPolilinije(doc, material, dn, razred, _novVod.PobrisiPolilinijo);

            // Picked points are in the current UCS and are converted to world coordinates; the
            // base point goes the other way with the inverse.
            Matrix3d ucs = ed.CurrentUserCoordinateSystem;
            string prejsnji = zacetek?.Rocaj;
            Tc prejsnjaTocka = zacetek != null ? new Tc(zacetek.X, zacetek.Y) : default;

            while (true)
            {
                // AllowNone lets Enter finish drawing.
                var opt = new PromptPointOptions(prejsnji == null ? "\nPrva tocka voda (vozlisce ali vod): " : "\nNaslednja tocka [Konec]: ") { AllowNone = true };
                if (prejsnji != null)
                {
                    opt.UseBasePoint = true;
                    opt.BasePoint = new Point3d(prejsnjaTocka.X, prejsnjaTocka.Y, 0).TransformBy(ucs.Inverse());
                    opt.Keywords.Add("Konec");
                }
                PromptPointResult tocka = ed.GetPoint(opt);
                // Enter, Esc or the Konec keyword all give a status other than OK and end drawing;
                // pipes already drawn stay.
                if (tocka.Status != PromptStatus.OK) break;
                Point3d wcs = tocka.Value.TransformBy(ucs);
                // Vozlisce returns a node handle for the picked point and its position in polozaj;
                // a null handle stops drawing.
                string rocaj = Vozlisce(db, new Tc(wcs.X, wcs.Y), out Tc polozaj);
                if (rocaj == null) break;
                // A pipe is made only between two different nodes, so picking the same node twice
                // adds no pipe. It runs between the node positions, not the raw picks.
                if (prejsnji != null && prejsnji != rocaj)
                    narisani.Add(NovVod(db, prejsnjaTocka, polozaj, material, dn, razred, _novVod.Vod));
                prejsnji = rocaj;
                prejsnjaTocka = polozaj;
            }
            return narisani;
        }

        /// <summary>Os voda iz izbrane polilinije: vsaka stranica iz polilinije postane ravne cevi izbranega DN.</summary>
        static List<string> IzPolilinije(Document doc, string material, int dn, string razred, bool pobrisi)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;
            var narisani = new List<string>();
            var opt = new PromptEntityOptions("\nIzberi os voda (polilinijo): ");
            opt.SetRejectMessage("\nIzbrati je treba polilinijo.");
            opt.AddAllowedClass(typeof(Polyline), true);
            PromptEntityResult rez = ed.GetEntity(opt);
            if (rez.Status != PromptStatus.OK) return narisani;

            var tocke = new List<Tc>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var pl = (Polyline)tr.GetObject(rez.ObjectId, OpenMode.ForRead);
                if (Podatki.Slovar(pl).TryGetValue("VIR", out string vir) && vir == Vir)
                {
                    ed.WriteMessage("\nIzbrana polilinija je ze vod vodovoda.\n");
                    tr.Commit();
                    return narisani;
                }
                // A vertex closer than 0.01 to the previous kept vertex is skipped; vertices at 0,
                // 0.005 and 5 along a line keep only 0 and 5.
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    Point3d p = pl.GetPoint3dAt(i);
                    var a = new Tc(p.X, p.Y);
                    if (tocke.Count == 0 || tocke[tocke.Count - 1].Do(a) > 0.01) tocke.Add(a);
                }
                // A closed polyline gets its first point appended to close the loop; A, B, C
                // becomes three segments. With two points no closing segment is added, since it
                // would retrace the first.
                if (pl.Closed && tocke.Count > 2) tocke.Add(tocke[0]);
                tr.Commit();
            }

            string prejsnji = null;
            Tc prejsnjaTocka = default;
            // Each vertex goes through Vozlisce, and a pipe is made between consecutive vertices
            // that resolve to different nodes.
            foreach (Tc t in tocke)
            {
                string rocaj = Vozlisce(db, t, out Tc polozaj);
                if (prejsnji != null && prejsnji != rocaj)
                    narisani.Add(NovVod(db, prejsnjaTocka, polozaj, material, dn, razred, _novVod.Vod));
                prejsnji = rocaj;
                prejsnjaTocka = polozaj;
            }

            // The polyline is erased only when requested and at least one pipe was made.
            if (pobrisi && narisani.Count > 0)
                Pobrisi(db, new[] { rez.ObjectId });
            return narisani;
        }

        /// <summary>ZRVODOVODVOZLISCE: oznaci vozlisce kot prikljucek ali vodohran, mu da ime in tlak.</summary>
        [CommandMethod("ZRVODOVODVOZLISCE", CommandFlags.UsePickSet)]
        public static void UrediVozlisca()
        {
            if (!Prijava.Zahtevaj()) return;
            Document doc = app.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            if (!Dovoljeno(ed)) return;
            Database db = doc.Database;

            List<Element> izbrani = Izbrani(ed, db, "VOZLISCE", "\nIzberi vozlisca vodovoda: ");
            if (izbrani.Count == 0) return;
            // The first selected node's values are the defaults shown in every prompt.
            Dictionary<string, string> prvi = izbrani[0].P;

            string v = Beseda(ed, "\nVrsta vozlisca", Vrste, ImeVrste(V(prvi, "TIP")));
            if (v == null) return;
            // The chosen keyword is stored in upper case and compared with the type names below.
            string tip = v.ToUpperInvariant();
            var novo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["TIP"] = tip };
            // Name is asked only for a single node, so several nodes never get the same name; a
            // blank answer keeps the old name.
            if (izbrani.Count == 1)
            {
                PromptResult ime = ed.GetString(new PromptStringOptions("\nIme <" + V(prvi, "IME") + ">: ") { AllowSpaces = false });
                if (ime.Status != PromptStatus.OK) return;
                if (!string.IsNullOrWhiteSpace(ime.StringResult)) novo["IME"] = ime.StringResult.Trim();
            }
            if (tip == "PRIKLJUCEK")
            {
                // A false result from Vnos ends the command; nothing is written, since writing
                // happens only at the end.
                if (!Vnos(ed, "\nTlak na prikljucku pri konicni porabi (bar)", prvi, "P_BAR", novo)) return;
                if (!Vnos(ed, "\nTlak pri mirovanju (bar, Enter = enak)", prvi, "P_BAR_MAX", novo)) return;
                if (!Vnos(ed, "\nDN obstojecega voda (za montazno shemo)", prvi, "DN_OBST", novo)) return;
            }
            else if (tip == "VODOHRAN")
            {
                if (!Vnos(ed, "\nNajnizja gladina vode (m n.m.)", prvi, "GLADINA_MIN", novo)) return;
                if (!Vnos(ed, "\nNajvisja gladina vode (m n.m.)", prvi, "GLADINA_MAX", novo)) return;
            }
            else if (tip == "HIDROPOSTAJA")
            {
                string racun = Beseda(ed, "\nHidropostaja racuna z", new[] { "Tlak", "Krivulja" },
                    V(prvi, "HP_NACIN") == "KRIVULJA" ? "Krivulja" : "Tlak");
                if (racun == null) return;
                // The keyword is stored as "KRIVULJA" or "TLAK"; the curve mode asks for a duty
                // point, the pressure mode for outlet pressure.
                novo["HP_NACIN"] = racun == "Krivulja" ? "KRIVULJA" : "TLAK";
                if (racun == "Krivulja")
                {
                    if (!Vnos(ed, "\nCrpalka: pretok v delovni tocki (l/s)", prvi, "HP_Q", novo)) return;
                    if (!Vnos(ed, "\nCrpalka: dvizna visina v delovni tocki (m)", prvi, "HP_H", novo)) return;
                }
                else if (!Vnos(ed, "\nTlak na tlacni strani (bar)", prvi, "HP_P_IZH", novo)) return;
            }
            else
            {
                // Every other type counts as consumption; a water meter node also asks for its
                // shaft data.
                if (tip == "VODOMER")
                {
                    if (!Vnos(ed, "\nDN vodomernega jaska (800 ali 1000)", prvi, "DN_JASKA", novo)) return;
                    if (!Vnos(ed, "\nKota dna jaska (m n.m., Enter = os cevi - 0,30 m)", prvi, "KD_JASKA", novo)) return;
                }
                if (!Vnos(ed, "\nPoraba: stevilo prebivalcev / PE", prvi, "PE", novo)) return;
                if (!Vnos(ed, "\nDodaten odvzem (l/s, konicni)", prvi, "Q_DODATNI", novo)) return;
            }
            // Axis elevation is asked for every type.
            if (!Vnos(ed, "\nKota osi cevi (m n.m., Enter = teren - pokritje)", prvi, "Z", novo)) return;

            foreach (Element e in izbrani)
            {
                // Every selected node gets BrezRezultatov applied to its properties before the new
                // values go in.
                e.P = BrezRezultatov(e.P);
                foreach (string k in new[] { "P_BAR", "P_BAR_MAX", "DN_OBST", "GLADINA_MIN", "GLADINA_MAX", "PE", "Q_DODATNI", "DN_JASKA", "KD_JASKA", "HP_NACIN", "HP_Q", "HP_H", "HP_P_IZH", "HP_KRIVULJA" })
                    if (!novo.ContainsKey(k) && !Ustreza(tip, k)) e.P.Remove(k);
                // Entered values overwrite existing ones on every selected node.
                foreach (KeyValuePair<string, string> kv in novo) e.P[kv.Key] = kv.Value;
            }
            Zapisi(db, izbrani);
            // UrediBloke again gets a fresh read after writing.
            UrediBloke(db, Preberi(db));
            ed.WriteMessage("\nShranjeno: {0} vozlisc ({1}).\n", izbrani.Count, v);
        }
    }
}
