/*
 * Edits a sewer network drawn in AutoCAD, where manholes are block references and segments are
 * polylines, each carrying its properties as XData that is read into Element objects. Each
 * operation takes the current element list and finds the segments touching a manhole by comparing
 * segment end vertices with the manhole position within KanalJedro.DopustPovezave. The code treats
 * a segment's first vertex as its upstream end and its last vertex as its downstream end. Changes
 * to geometry and XData are made under a document lock in a single transaction, and deletions go
 * through Pobrisi once that transaction has been committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Galtalio;

public static partial class UkaziKanala
{
    /// <summary>Pripne tocko osi na najblizji jasek, ce je ta dovolj blizu.</summary>
    private static Tc Pripni(Editor ed, Tc t, List<Tc> jaski, List<Element> obstojeci)
    {
        // NajblizjiJasek returns an index into jaski, or a negative value when no manhole lies
        // within DopustKlika; the same index is then used on obstojeci, so the two lists must be
        // parallel.
        int i = KanalJedro.NajblizjiJasek(jaski, t, KanalJedro.DopustKlika);
        if (i < 0) return t;
        ed.WriteMessage("\nPripeto na jasek {0}.", DolgoIme(obstojeci[i]));
        return jaski[i];
    }

    /// <summary>
    /// Asks the user to pick a polyline and returns its vertices through Tocke, with the picked id
    /// in the out parameter; returns null if the prompt is cancelled.
    /// </summary>
    private static List<Tc>? IzberiOs(Editor ed, Database db, out ObjectId izbrana)
    {
        // Set before prompting so that a cancelled prompt leaves the caller with ObjectId.Null.
        izbrana = ObjectId.Null;
        var po = new PromptEntityOptions("\nIzberi os kanala (polilinijo): ");
        // AutoCAD requires the reject message to be set before AddAllowedClass is called; the true
        // argument admits Polyline exactly, not derived classes.
        po.SetRejectMessage("\nIzbrati je treba polilinijo.");
        po.AddAllowedClass(typeof(Polyline), true);
        var res = ed.GetEntity(po);
        if (res.Status != PromptStatus.OK) return null;
        izbrana = res.ObjectId;
        using var tr = db.TransactionManager.StartTransaction();
        var pl = (Polyline)tr.GetObject(res.ObjectId, OpenMode.ForRead);
        var tocke = Tocke(pl);
        tr.Commit();
        return tocke;
    }

    /// <summary>Prejsnjo zacasno os pobrise, novo (ce sta vsaj dve tocki) izrise.</summary>
    private static ObjectId ZacasnaOs(Database db, ObjectId stara, List<Tc> tocke, string sistem)
    {
        // The old preview is erased before the count check, so a list with fewer than two points
        // just clears the preview and returns Null.
        if (!stara.IsNull) Pobrisi(db, new[] { stara });
        if (tocke.Count < 2) return ObjectId.Null;
        using var _ = Application.DocumentManager.MdiActiveDocument!.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var pl = new Polyline();
        for (int i = 0; i < tocke.Count; i++) pl.AddVertexAt(i, new Point2d(tocke[i].X, tocke[i].Y), 0, 0, 0);
        // Colour index 4 is used for system "M" and 30 for anything else.
        pl.ColorIndex = sistem == "M" ? 4 : 30;
        var id = ms.AppendEntity(pl);
        tr.AddNewlyCreatedDBObject(pl, true);
        tr.Commit();
        return id;
    }

    /// <summary>
    /// Nadaljevanje iz obstojecega jaska: ce iz jaska ze tece odsek, se rise nov kanal
    /// proti toku (stranski dotok v ta jasek), sicer se kanal jaska nadaljuje s tokom.
    /// Sistem, predpona, DN jaska ter DN, material in razred sosednjega odseka se prevzamejo;
    /// risanje opravi NovaVeja.
    /// </summary>
    private static bool Nadaljuj(Document doc, List<Element> elementi, Element jasek)
    {
        var ed = doc.Editor;
        var jt = new Tc(jasek.X, jasek.Y);
        // Only segments with at least two vertices are considered, so indexing Tocke[0] and
        // Tocke[^1] below is always valid.
        var odseki = elementi.Where(e => e.Vrsta == "ODSEK" && e.Tocke.Count >= 2).ToList();
        var izJaska = odseki.FirstOrDefault(o => Vtc(o.Tocke[0]).Do(jt) <= KanalJedro.DopustPovezave);
        // Prefers a segment that starts at the manhole and falls back to one that ends there; this
        // segment only supplies DN, material and class.
        var sosednji = izJaska ?? odseki.FirstOrDefault(o => Vtc(o.Tocke[^1]).Do(jt) <= KanalJedro.DopustPovezave);
        // _zadnje must already be set, because the null-forgiving copy would fail otherwise.
        var n = _zadnje!.Kopija();
        n.Sistem = Vrednost(jasek, "SISTEM") == "M" ? "M" : "F";
        n.Narisi = true;
        // STokom is true only when no segment leaves the manhole, which makes it an outlet that
        // the new branch continues downstream.
        n.STokom = izJaska == null;
        n.OdpriUrejanje = true;
        n.PobrisiOs = false;
        // A DN_JASKA value that does not parse as a number leaves the copied DnJaska unchanged; a
        // parsed value is truncated to int, so 1000.7 becomes 1000.
        if (Stevilo(Vrednost(jasek, "DN_JASKA")) is double dnj) n.DnJaska = (int)dnj;
        // Takes the leading non-digit characters of IME, so "J12" gives "J"; a name such as "12"
        // gives an empty prefix and the system default is used instead.
        string stara = new string(Vrednost(jasek, "IME").TakeWhile(c => !char.IsDigit(c)).ToArray());
        n.Predpona = stara != "" ? stara : KanalJedro.Predpona(n.Sistem);
        if (sosednji != null)
        {
            if (Stevilo(Vrednost(sosednji, "DN")) is double dn) n.Dn = (int)dn;
            if (Vrednost(sosednji, "MATERIAL") != "") n.Material = Vrednost(sosednji, "MATERIAL");
            // Unlike material, the class is overwritten even when the neighbour's RAZRED is empty.
            n.Razred = Vrednost(sosednji, "RAZRED");
        }
        // Continuing downstream keeps the manhole's channel, while an upstream side branch gets a
        // fresh name from NoviKanal built from all existing channel keys.
        n.Kanal = n.STokom
            ? Vrednost(jasek, "KANAL")
            : KanalJedro.NoviKanal(KanalIme(elementi).Select(p => p.Key));
        ed.WriteMessage(n.STokom
            ? "\nJasek {0} je iztok: kanal {1} rises naprej s tokom navzdol."
            : "\nIz jaska {0} ze tece kanal: nov kanal {1} rises proti toku (stranski dotok v ta jasek).",
            DolgoIme(jasek), n.Kanal);
        return NovaVeja(doc, n, jasek);
    }

    /// <summary>
    /// Na kliknjeno mesto na odseku vrine nov jasek: odsek razdeli na dva, nov jasek dobi
    /// naslednje ime v kanalu in DN gorvodnega jaska (privzeto 1000); dotok ostane na
    /// gorvodnem delu.
    /// </summary>
    private static string? VriniJasek(Editor ed, Database db, List<Element> elementi, out string sporocilo)
    {
        sporocilo = "";
        var pr = ed.GetPoint(new PromptPointOptions("\nMesto novega jaska na odseku: "));
        if (pr.Status != PromptStatus.OK) return null;
        // The picked point is in the current UCS and is converted to WCS to match the stored
        // geometry.
        var t = Wcs(pr.Value, ed.CurrentUserCoordinateSystem);
        Element? cilj = null;
        int indeksD = -1;
        var projTc = t;
        // Starting at DopustKlika means only segments closer than the tolerance qualify, and the
        // closest one wins.
        double najD = KanalJedro.DopustKlika;
        foreach (var od in elementi.Where(e => e.Vrsta == "ODSEK"))
        {
            // Projekcija supplies the index of the polyline segment hit, the projected point and
            // its distance from the click.
            if (KanalJedro.Projekcija(od.Tocke.Select(Vtc).ToList(), t, out int i, out var p, out double d) && d < najD)
            {
                najD = d; cilj = od; indeksD = i; projTc = p;
            }
        }
        if (cilj == null) { sporocilo = "Na kliknjenem mestu ni odseka kanala (dopust 1 m)."; return null; }
        var os = cilj.Tocke.Select(Vtc).ToList();
        // Snaps only to interior vertices within 1 unit; indeksD becomes i - 1 so the split falls
        // at the end of the preceding segment. End vertices are excluded because they already lie
        // on manholes.
        for (int i = 1; i < os.Count - 1; i++) // pripni na obstojeco tocko osi
            if (os[i].Do(projTc) <= 1) { projTc = os[i]; indeksD = i - 1; break; }
        // A null result is treated as the point coinciding with an existing manhole within
        // DopustPovezave.
        var deli = KanalJedro.Razdeli(os, indeksD, projTc, KanalJedro.DopustPovezave);
        if (deli == null) { sporocilo = "Na tem mestu je ze jasek."; return null; }
        var jaski = elementi.Where(e => e.Vrsta == "JASEK").ToList();
        string sistem = Vrednost(cilj, "SISTEM") == "M" ? "M" : "F";
        // The upstream manhole is the one at the first vertex of the upstream part, which supplies
        // the name prefix and the manhole DN.
        var gorvodni = jaski.FirstOrDefault(j => new Tc(j.X, j.Y).Do(deli[0][0]) <= KanalJedro.DopustPovezave);
        string kanal = Vrednost(cilj, "KANAL");
        string ime = KanalJedro.NovoImeVKanalu(KanalIme(elementi), kanal,
            Predpona(gorvodni != null ? Vrednost(gorvodni, "IME") : "", sistem));
        // Falls back to 1000 when there is no upstream manhole or its DN_JASKA does not parse.
        double dnJ = (gorvodni != null ? Stevilo(Vrednost(gorvodni, "DN_JASKA")) : null) ?? 1000;
        using (Application.DocumentManager.MdiActiveDocument!.LockDocument()) using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var osPl = (Polyline)tr.GetObject(cilj.Id, OpenMode.ForWrite);
            var podatki = BrezRezultatov(cilj.P);
            // KD_KON is read before it is removed, so it can move to the downstream part while the
            // upstream polyline, which keeps its id, loses it.
            string kd = Vrednost(cilj, "KD_KON");
            podatki.Remove("KD_KON");
            NastaviTocke(osPl, deli[0]);
            osPl.XData = XData(podatki);
            var drugi = new Polyline();
            for (int i = 0; i < deli[1].Count; i++) drugi.AddVertexAt(i, new Point2d(deli[1][i].X, deli[1][i].Y), 0, 0, 0);
            drugi.Layer = osPl.Layer;
            ms.AppendEntity(drugi);
            tr.AddNewlyCreatedDBObject(drugi, true);
            // Copies the dictionary with case-insensitive keys, so removing the inflow keys and
            // setting KD_KON match regardless of casing.
            var podatkiDrugega = new Dictionary<string, string>(podatki, StringComparer.OrdinalIgnoreCase);
            foreach (var k in KljuciDotoka) podatkiDrugega.Remove(k); // dolvodni del ne nosi dotoka
            if (kd != "") podatkiDrugega["KD_KON"] = kd; // KD_KON ostane na dolvodnem delu
            drugi.XData = XData(podatkiDrugega);
            var novJasek = new BlockReference(new Point3d(projTc.X, projTc.Y, 0), BlokJaskaZa(tr, db, dnJ, Nastavitve().StenaJaska));
            string sloj = "ZR-KAN-" + sistem + "-JASKI";
            // The layer is applied only if it exists; otherwise the block stays on the default
            // layer.
            if (((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead)).Has(sloj)) novJasek.Layer = sloj;
            var idJ = ms.AppendEntity(novJasek);
            tr.AddNewlyCreatedDBObject(novJasek, true);
            // Registriraj runs before the new manhole's XData is assigned, since XData needs its
            // application name registered.
            Registriraj(tr, db);
            novJasek.XData = XData(new() { ["VRSTA"] = "JASEK", ["IME"] = ime, ["KANAL"] = kanal, ["SISTEM"] = sistem, ["DN_JASKA"] = Stev(dnJ) });
            tr.Commit();
            sporocilo = "Vrinjen jasek " + kanal + ime + "; odsek je razdeljen na dva, dotok ostane na gorvodnem.";
            // The handle of the new manhole is returned on success; every failure path returns
            // null with the reason in sporocilo.
            return idJ.Handle.ToString();
        }
    }

    /// <summary>
    /// Premakne jasek in z njim krajisca odsekov, ki se v njem zacnejo ali koncajo;
    /// izracunani rezultati jaska in teh odsekov se pri tem pobrisejo.
    /// </summary>
    private static string PremakniJasek(Editor ed, Database db, List<Element> elementi, Element jasek)
    {
        var ucs = ed.CurrentUserCoordinateSystem;
        var staroMesto = new Tc(jasek.X, jasek.Y);
        var pr = ed.GetPoint(new PromptPointOptions("\nNovo mesto jaska " + Vrednost(jasek, "IME") + ": ")
            { UseBasePoint = true, BasePoint = Ucs(staroMesto, ucs) });
        // An empty string signals cancellation and leaves the drawing unchanged.
        if (pr.Status != PromptStatus.OK) return "";
        var t = Wcs(pr.Value, ucs);
        var doc = Application.DocumentManager.MdiActiveDocument!;
        int spr = 0;
        using (doc.LockDocument()) using (var tr = db.TransactionManager.StartTransaction())
        {
            var br = (BlockReference)tr.GetObject(jasek.Id, OpenMode.ForWrite);
            // Only X and Y change; the block keeps its existing elevation.
            br.Position = new Point3d(t.X, t.Y, br.Position.Z);
            br.XData = XData(BrezRezultatov(jasek.P));
            foreach (var od in elementi.Where(e => e.Vrsta == "ODSEK" && e.Tocke.Count >= 2))
            {
                // Segments are matched against the old position staroMesto, captured before the move, so
                // both ends of a segment joining the manhole to itself are moved.
                bool naZacetku = Vtc(od.Tocke[0]).Do(staroMesto) <= KanalJedro.DopustPovezave;
                bool naKoncu = Vtc(od.Tocke[^1]).Do(staroMesto) <= KanalJedro.DopustPovezave;
                if (!naZacetku && !naKoncu) continue;
                var pl = (Polyline)tr.GetObject(od.Id, OpenMode.ForWrite);
                // Only the end vertex touching the manhole is moved; interior vertices of the
                // segment stay put.
                if (naZacetku) pl.SetPointAt(0, new Point2d(t.X, t.Y));
                if (naKoncu) pl.SetPointAt(pl.NumberOfVertices - 1, new Point2d(t.X, t.Y));
                pl.XData = XData(BrezRezultatov(od.P));
                // Counts segments rather than moved vertices, so a segment with both ends on the
                // manhole counts once.
                spr++;
            }
            tr.Commit();
        }
        return "Jasek " + Vrednost(jasek, "IME") + " je premaknjen, z njim " + spr + " odsekov.";
    }

    /// <summary>
    /// Odstrani jasek: vmesni jasek (en odsek pritece, en odtece) najprej postane lom brez
    /// jaska (NI_JASEK), ob ponovnem klicu pa se oba odseka zdruzita v enega z zdruzenim
    /// dotokom. Jasek na koncu veje se po potrditvi odstrani skupaj z zadnjim odsekom,
    /// jasek brez odsekov se pobrise, razcepa se ne odstrani.
    /// </summary>
    private static string OdstraniJasek(Editor ed, Database db, List<Element> elementi, Element jasek)
    {
        var mesto = new Tc(jasek.X, jasek.Y);
        string ime = Vrednost(jasek, "IME");
        var odseki = elementi.Where(e => e.Vrsta == "ODSEK" && e.Tocke.Count >= 2).ToList();
        var naKoncu = odseki.Where(o => Vtc(o.Tocke[^1]).Do(mesto) <= KanalJedro.DopustPovezave).ToList();
        var naZacetku = odseki.Where(o => Vtc(o.Tocke[0]).Do(mesto) <= KanalJedro.DopustPovezave).ToList();
        // First call on a pass-through manhole (exactly one segment in and one out) only marks it
        // NI_JASEK, writes it back and reruns UrediJaske on a fresh read of the drawing.
        if (naKoncu.Count == 1 && naZacetku.Count == 1 && Vrednost(jasek, "NI_JASEK") != "1")
        {
            jasek.P["NI_JASEK"] = "1";
            Zapisi(db, new() { jasek });
            UrediJaske(db, Preberi(db), Nastavitve().StenaJaska);
            return "Jasek " + ime + " je zdaj lom brez jaska (tocka ostane v kanalu).";
        }
        // Reached when the manhole is already NI_JASEK, so this second call merges the two
        // segments into the upstream polyline.
        if (naKoncu.Count == 1 && naZacetku.Count == 1)
        {
            var doc = Application.DocumentManager.MdiActiveDocument!;
            using (doc.LockDocument()) using (var tr = db.TransactionManager.StartTransaction())
            {
                var zgor = (Polyline)tr.GetObject(naKoncu[0].Id, OpenMode.ForWrite);
                var zdruzene = KanalJedro.Zdruzi(naKoncu[0].Tocke.Select(Vtc).ToList(), naZacetku[0].Tocke.Select(Vtc).ToList())
                    .Where(x => x.Do(mesto) > KanalJedro.DopustPovezave).ToList();
                NastaviTocke(zgor, zdruzene);
                var podatki = BrezRezultatov(naKoncu[0].P);
                // Properties start from the upstream segment, and the downstream inflow is merged
                // into them by ZdruziDotok.
                KanalJedro.ZdruziDotok(podatki, naZacetku[0].P);
                podatki.Remove("KD_KON"); // KD_KON se prevzame od dolvodnega odseka
                if (Vrednost(naZacetku[0], "KD_KON") != "")
                    podatki["KD_KON"] = Vrednost(naZacetku[0], "KD_KON");
                zgor.XData = XData(podatki);
                tr.Commit();
            }
            // The manhole and the downstream segment are deleted only after the transaction has
            // been committed; the upstream polyline keeps its id.
            Pobrisi(db, new[] { jasek.Id, naZacetku[0].Id });
            return "Tocka " + ime + " je odstranjena; odseka in njuna dotoka sta zdruzena.";
        }
        // Exactly one attached segment means an end of a branch; the prompt defaults to "Ne", so
        // anything other than an explicit "Da" returns an empty string and changes nothing.
        if (naKoncu.Count + naZacetku.Count == 1)
        {
            var o = naKoncu.Count == 1 ? naKoncu[0] : naZacetku[0];
            if (Beseda(ed, "\nJasek " + ime + " je na koncu veje. Odstranim ga skupaj z zadnjim odsekom?",
                    new[] { "Da", "Ne" }, "Ne") != "Da") return "";
            Pobrisi(db, new[] { jasek.Id, o.Id });
            return "Jasek " + ime + " in zadnji odsek veje sta odstranjena.";
        }
        if (naKoncu.Count + naZacetku.Count == 0)
        {
            Pobrisi(db, new[] { jasek.Id });
            return "Jasek " + ime + " brez odsekov je odstranjen.";
        }
        // Any other combination, for example two segments ending and one starting, is left
        // untouched and reported with the total count.
        return "Jasek " + ime + " je razcep (" + (naKoncu.Count + naZacetku.Count)
            + " odsekov); odstrani najprej odseke, ki jih ne potrebujes.";
    }

    /// <summary>Enakost imen kanalov brez razlike velikih/malih crk in presledkov na robu.</summary>
    private static bool EnakKanal(string a, string b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Prikljuci kanal z enim prostim koncnim jaskom v izbrani jasek drugega kanala istega
    /// sistema: zadnje tocke odsekov, ki se koncajo v koncnem jasku, se prestavijo v izbrani
    /// jasek, koncni jasek pa se odstrani.
    /// </summary>
    private static string PrikljuciKanal(Editor ed, Database db, List<Element> elementi, string kanal, out bool spremenjeno)
    {
        spremenjeno = false;
        var jaski = elementi.Where(e => e.Vrsta == "JASEK").ToList();
        var odseki = elementi.Where(e => e.Vrsta == "ODSEK" && e.Tocke.Count >= 2).ToList();
        // A free end manhole belongs to the channel, has no segment starting at it and has at
        // least one segment ending at it.
        var koncni = jaski.Where(j => EnakKanal(Vrednost(j, "KANAL"), kanal)
            && !odseki.Any(o => NaJasku(o.Tocke[0], j)) && odseki.Any(o => NaJasku(o.Tocke[^1], j))).ToList();
        if (koncni.Count == 0) return "Kanal " + kanal + " nima prostega koncnega jaska - je ze prikljucen ali nima odsekov.";
        if (koncni.Count > 1) return "Kanal " + kanal + " ima " + koncni.Count + " koncnih jaskov; prikljuci lahko samo kanal z enim iztokom.";
        var konec = koncni[0];
        var pr = ed.GetEntity(new PromptEntityOptions("\nIzberi jasek drugega kanala, v katerega se prikljuci " + kanal + ": "));
        if (pr.Status != PromptStatus.OK) return "";
        // The picked object must be a manhole in the element list; labels and other entities are
        // rejected.
        var cilj = jaski.FirstOrDefault(j => j.Id == pr.ObjectId);
        if (cilj == null) return "Izbrani objekt ni jasek kanala (oznaka ali drug objekt).";
        if (EnakKanal(Vrednost(cilj, "KANAL"), kanal)) return "Izbrani jasek je v istem kanalu " + kanal + ".";
        if (Vrednost(cilj, "NI_JASEK") == "1") return "V lom brez jaska se kanal ne more prikljuciti - izberi jasek.";
        // Only "M" versus not-"M" is compared, so any two non-"M" system values count as the same
        // system.
        if ((Vrednost(cilj, "SISTEM") == "M") != (Vrednost(konec, "SISTEM") == "M"))
            return "Komunalna in padavinska kanalizacija se ne smeta zdruziti.";
        var doc = Application.DocumentManager.MdiActiveDocument!;
        // Every segment ending at the free end manhole is redirected, so several inflows into it
        // all move to the target.
        var zadnji = odseki.Where(o => NaJasku(o.Tocke[^1], konec)).ToList();
        using (doc.LockDocument()) using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var od in zadnji)
            {
                var pl = (Polyline)tr.GetObject(od.Id, OpenMode.ForWrite);
                pl.SetPointAt(pl.NumberOfVertices - 1, new Point2d(cilj.X, cilj.Y));
                pl.XData = XData(BrezRezultatov(od.P));
            }
            tr.Commit();
        }
        // The end manhole is deleted after the commit, and spremenjeno is set only on this
        // successful path.
        Pobrisi(db, new[] { konec.Id });
        spremenjeno = true;
        return "Kanal " + kanal + " je prikljucen v jasek " + DolgoIme(cilj) + "; jasek " + DolgoIme(konec) + " je odstranjen (en jasek, dva dotoka).";
    }
}
