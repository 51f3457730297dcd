/*
 * Runs the water-supply calculation for the drawing and keeps profile routes and picked nodes
 * consistent with the pipe network. Izracunaj reads nodes and pipes from the database, merges
 * duplicate copies, and writes one JSON input holding the network model, label settings, profile
 * requests and schemes. It runs the external calculation through Zagon.Tece, then reads the JSON
 * output back to store results on elements, print checks and insert the generated DXFs with a
 * single Lisp call. Profile routes come from NajkrajsaPot, a shortest path over pipes whose end
 * points lie within Dopust of a node, and PotProfila turns that path into an ordered point list.
 * Vozlisce returns an existing node near a picked point, or creates one there and splits the pipe
 * it lies on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
namespace Galtalio;

/// <summary>Ukazi modula Vodovod v AutoCADu: nov vod, nova sheme, izracun.</summary>
public static partial class UkaziVodovoda
{
    // --- projekcija profilov in najkrajša pot -----------------------------------------------

    /// <summary>Pot po elementih od vozlišča do vozlišča kot seznam predhodnikov.</summary>
    private static Dictionary<string, Tuple<string, Element>>? NajkrajsaPot(
        List<Element> elementi, string od, string @do)
    {
        // Pipes are linked to nodes only by position: a pipe end belongs to a node when it lies
        // within Dopust of it.
        var vozl = elementi.Where(e => e.Vrsta == "VOZLISCE").ToList();
        // If several nodes lie within Dopust of the point, the first one in list order is taken.
        Element? VozliscePoTocki(Tc t) => vozl.FirstOrDefault(x => new Tc(x.X, x.Y).Do(t) <= Dopust);
        // A pipe needs at least two points to have two distinct ends.
        var vodi = elementi.Where(e => e.Vrsta == "VOD" && e.Tocke.Count >= 2).ToList();
        var graf = new Dictionary<string, List<(Element drugo, Element vod, double dolz)>>();
        // Only the start node is seeded, with 0. A node that has not been reached has no entry
        // here, and that is how "unreached" is represented.
        var razdalje = new Dictionary<string, double> { { od, 0 } };
        foreach (var vod in vodi)
        {
            var v1 = VozliscePoTocki(vod.Tocke[0]);
            var v2 = VozliscePoTocki(vod.Tocke[^1]);
            // A pipe with a loose end, or with both ends on the same node, adds no edge.
            if (v1 == null || v2 == null || ReferenceEquals(v1, v2)) continue;
            var dolz = KanalJedro.Dolzina(vod.Tocke);
            // Each pipe is added in both directions, so the graph is undirected. Parallel pipes
            // between the same pair stay separate edges, and the shorter one wins.
            foreach (var par in new[] { (v1, v2), (v2, v1) })
            {
                if (!graf.TryGetValue(par.Item1.Rocaj, out var sez))
                    graf[par.Item1.Rocaj] = sez = new List<(Element, Element, double)>();
                sez.Add((par.Item2, vod, dolz));
            }
        }
        var predhodniki = new Dictionary<string, Tuple<string, Element>>();
        var obiskani = new HashSet<string>();
        while (true)
        {
            // This is Dijkstra with a linear scan instead of a priority queue. razdalje holds the best
            // known distance for every reached node, and the unvisited one with the lowest
            // distance is settled next. Each round is O(n log n), which is fine for drawing-sized
            // networks.
            var kand = razdalje.Where(kv => !obiskani.Contains(kv.Key)).OrderBy(kv => kv.Value).ToList();
            // When no reached node is left unvisited, @do cannot be reached and the search ends.
            if (kand.Count == 0) break;
            var u = kand[0].Key;
            // Once @do is the cheapest unvisited node its distance is final, so the search stops
            // early.
            if (u == @do) break;
            obiskani.Add(u);
            // A node with no pipes is still marked visited, so it is not picked again.
            if (!graf.TryGetValue(u, out var sosedi)) continue;
            foreach (var (v, vod, dolz) in sosedi)
            {
                var novo = razdalje[u] + dolz;
                // Because the test is strict, on equal lengths the first edge found stays as the
                // predecessor. Example: A-B 10, B-C 5, A-C 20 gives C 20 via A, then 15 via B, so
                // B becomes C's predecessor.
                if (!razdalje.TryGetValue(v.Rocaj, out var star) || novo < star)
                {
                    razdalje[v.Rocaj] = novo;
                    predhodniki[v.Rocaj] = Tuple.Create(u, vod);
                }
            }
        }
        // Null means @do was never reached, or od equals @do, which would be an empty path.
        return razdalje.ContainsKey(@do) && od != @do ? predhodniki : null;
    }

    /// <summary>Točke vseh cevi po najkrajši poti od vozlišča od do vozlišča do.</summary>
    private static List<Tc> PotProfila(List<Element> elementi, string od, string @do)
    {
        // The result stays empty when no path exists.
        var pot = new List<Tc>();
        var predhodniki = NajkrajsaPot(elementi, od, @do);
        if (predhodniki == null) return pot;
        var cevi = new List<List<Tc>>();
        // tocke posameznih cevi izvlecemo od @do proti @od, nato obrnemo
        var trenutno = @do;
        // Walks the predecessor chain back from @do to od. Every node on it, except od, has an
        // entry in predhodniki, because NajkrajsaPot returned non-null.
        while (trenutno != od)
        {
            var (prd, vod) = predhodniki[trenutno];
            // The node element is needed to tell which end of the pipe touches the current node.
            var vozl = elementi.First(e => e.Rocaj == trenutno);
            var tockeCevi = new List<Tc>(vod.Tocke);
            // orientiraj jih od prejšnjega vozlišča proti trenutnemu
            if (tockeCevi[0].Do(new Tc(vozl.X, vozl.Y)) <= Dopust) tockeCevi.Reverse();
            cevi.Add(tockeCevi);
            trenutno = prd;
        }
        // Pipes were collected from @do back to od, so reversing puts them in od→@do order.
        cevi.Reverse();
        foreach (var c in cevi)
            foreach (var t in c)
                if (pot.Count == 0 || pot[^1].Do(t) > 1e-6) pot.Add(t);
        return pot;
    }

    // --- izvoz modela in izracun -----------------------------------------------

    /// <summary>Izvozi model, zažene račun, prebere izhod in posodobi rezultate.</summary>
    private static string? Izracunaj(Document doc, ProfilKanala? nov, ShemeVoda? noveSheme = null)
    {
        var ed = doc.Editor;
        var db = doc.Database;
        // Elements are read fresh from the database on each run.
        var elementi = Preberi(db);
        // Without pipes nothing is written and no calculation starts.
        if (!elementi.Any(e => e.Vrsta == "VOD"))
        {
            ed.WriteMessage("\nV risbi ni vodov vodovoda. Najprej ZRVODOVOD.\n");
            return null;
        }
        // kopije istih vodov in vozlisc -> pobrisi in popravi profile
        var preslikava = OdstraniDvojnike(db, elementi, out var pobrisanih);
        if (pobrisanih > 0)
        {
            // Elements are re-read so the deleted copies are not exported.
            elementi = Preberi(db);
            // Profiles that pointed at a deleted node are redirected to the kept one and written
            // back, so their routes still resolve. A missing end is looked up as an empty key.
            foreach (var kand in ProfiliVRisbi(db).Where(pr =>
                preslikava.ContainsKey(pr.Od ?? "") || preslikava.ContainsKey(pr.Do ?? "")))
            {
                if (preslikava.TryGetValue(kand.Od ?? "", out var so)) kand.Od = so;
                if (preslikava.TryGetValue(kand.Do ?? "", out var sd)) kand.Do = sd;
                ZapisiProfil(db, kand);
            }
            ed.WriteMessage($"\nPobrisanih kopij (ista lega in enaki podatki): {pobrisanih}.");
        }
        // The exchange folder is created if it does not exist yet.
        var mapa = Galtalio.Profil.MapaIzmenjave(Katalog.Koren());
        Directory.CreateDirectory(mapa);
        var vhod = Path.Combine(mapa, "vodovod_vhod.json");
        var izhod = Path.Combine(mapa, "vodovod_izhod.json");
        var oznakeDxf = Path.Combine(mapa, "vodovod_oznake.dxf");
        var ime = Path.GetFileNameWithoutExtension(doc.Name ?? "risba");
        var xlsx = Path.Combine(Tabela.MapaProjekta(), "vodovod_" + ime + ".xlsx");
        var profili = ProfiliVRisbi(db);
        // A new, not yet stored profile is calculated together with the ones already in the
        // drawing.
        if (nov != null) profili.Add(nov);
        // Explicitly passed schemes take precedence over the stored ones. When both are null, the
        // sheme key is left out.
        var sheme = noveSheme ?? ShemeVRisbi(db);
        var shemeDxf = Path.Combine(mapa, "vodovod_sheme.dxf");
        // Old output files are deleted first, so the File.Exists checks further on only see files
        // from this run.
        foreach (var p in new[] { izhod, oznakeDxf, shemeDxf })
            Pobrisi(p);
        // dxf profilov od prejšnjega izracuna
        foreach (var pr in profili)
            Pobrisi(Path.Combine(mapa, "vodovod_profil_" + pr.Oznaka + ".dxf"));
        // Model returns a closed JSON object. Dropping its final brace lets more keys be appended,
        // and the brace is added back at the end.
        var m = new StringBuilder(Model(elementi));
        m.Length--;                                  // brez zadnjega }
        // Parcels are loaded only when at least one profile asks for PARCELE.
        var parcele = profili.Any(pr => pr.Ima("PARCELE")) ? Analiza.Parcele() : new List<Parcela>();
        // Label offsets use array positions 0 to 4 as x, y, sx, sy and skot. Unset profile values
        // become JSON null. krizanja appears only when requested, while parcele is always an array
        // and stays empty unless requested. A crossing without text falls back to its Vrsta.
        m.Append($",\"oznake\":{{\"dxf\":{Niz(oznakeDxf)},\"merilo\":{Stev(_merilo)},\"pisava_mm\":{Stev(_pisava)},\"odmiki\":{{"
            + string.Join(",", OdmikiOznak(db).Select(o => $"{Niz(o.Key)}:{{\"x\":{Stev(o.Value[0])},\"y\":{Stev(o.Value[1])}," +
            $"\"sx\":{Stev(o.Value[2])},\"sy\":{Stev(o.Value[3])},\"skot\":{Stev(o.Value[4])}}}"))
            + "}" + OznakeSituacije.Json(db, "VODOVOD") + "},\"xlsx\":" + Niz(xlsx) + ",\"profili\":["
            + string.Join(",", profili.Select(pr => "{\"id\":" + Niz(pr.Oznaka) + ",\"od\":" + Niz(pr.Od) + ",\"do\":" + Niz(pr.Do) +
                ",\"dxf\":" + Niz(Path.Combine(mapa, "vodovod_profil_" + pr.Oznaka + ".dxf")) +
                ",\"izhodisce\":[" + Stev(pr.X) + "," + Stev(pr.Y) + "]" +
                ",\"merilo_h\":" + Stev(pr.Mh) + ",\"merilo_v\":" + Stev(pr.Mv) + ",\"pisava_mm\":" + Stev(pr.Pisava) +
                ",\"pisava_naslov_mm\":" + Stev(pr.PisavaNaslova) +
                ",\"pisava_kote_mm\":" + (pr.PisavaKot.HasValue ? Stev(pr.PisavaKot.Value) : "null") +
                ",\"z_od\":" + (pr.ZOd.HasValue ? Stev(pr.ZOd.Value) : "null") +
                ",\"z_do\":" + (pr.ZDo.HasValue ? Stev(pr.ZDo.Value) : "null") +
                ",\"vrstice\":" + (pr.Vrstice == null ? "null" : "[" + string.Join(",", pr.Vrstice.Select(Niz)) + "]") +
                (pr.Ima("KRIZANJA")
                    ? ",\"krizanja\":[" + string.Join(",", UkaziKanala.KrizanjaVeje(db, PotProfila(elementi, pr.Od, pr.Do))
                        .Select(k => "{\"s\":" + Stev(k.Stacionaza) + ",\"napis\":" +
                        Niz(string.IsNullOrWhiteSpace(k.Napis) ? k.Vrsta : k.Napis) +
                        ",\"barva\":" + k.Barva.ToString(CultureInfo.InvariantCulture) +
                        ",\"kot\":" + Stev(k.Kot) + "}")) + "]"
                    : "")
                + ",\"parcele\":[" + (pr.Ima("PARCELE")
                    ? string.Join(",", UkaziKanala.ParceleVeje(db, PotProfila(elementi, pr.Od, pr.Do), parcele)
                        .Select(pc => "{\"od\":" + Stev(pc.Od) + ",\"do\":" + Stev(pc.Do) + ",\"stevilka\":" + Niz(pc.Stevilka) +
                            ",\"ko\":" + Niz(pc.Parcela?.KoId != "" ? pc.Parcela?.KoId : pc.Ko) + "}"))
                    : "") + "]}")) + "]");
        m.Append(",\"prikljucki\":" + UkaziPrikljuckov.Json(db, Vir));
        m.Append(",\"popis\":{\"xlsx\":" + Niz(Path.Combine(Tabela.MapaProjekta(), "popis_vodovod_" + ime + ".xlsx")) + "}");
        m.Append(",\"porocilo\":{\"docx\":" + Niz(Path.Combine(Tabela.MapaProjekta(), "porocilo_vodovod_" + ime + ".docx")) + "}");
        m.Append(",\"ime_risbe\":" + Niz(ime));
        if (sheme != null)
            m.Append(",\"sheme\":{\"dxf\":" + Niz(shemeDxf) +
                ",\"izhodisce\":[" + Stev(sheme.X) + "," + Stev(sheme.Y) + "]" +
                ",\"merilo\":" + Stev(sheme.Merilo) +
                ",\"pisava_mm\":" + Stev(sheme.Pisava) + ",\"stolpcev\":" + sheme.Stolpcev.ToString(CultureInfo.InvariantCulture) + "}");
        // Closes the top-level object that was opened inside Model.
        m.Append("}");
        // The input is written as UTF-8 without a byte-order mark.
        File.WriteAllText(vhod, m.ToString(), new UTF8Encoding(false));

        // Exit code 3 is treated as cancellation by the user.
        var koda = Zagon.Tece($"--vodovod \"{vhod}\" \"{izhod}\" --cakaj-prenos 15", "Racun vodovoda");
        if (koda == 3) { ed.WriteMessage("\nPrekinjeno.\n"); return null; }
        // The output was deleted before the run, so a missing file means the run produced nothing.
        if (!File.Exists(izhod)) { ed.WriteMessage("\nRacun ni uspel; poglej dnevnik\\uvoz.txt.\n"); return null; }
        Jv o;
        // Unreadable output is reported and ends the command without changing the drawing.
        try { o = Json.Razclen(File.ReadAllText(izhod, Encoding.UTF8)); }
        catch (JsonNapaka e) { ed.WriteMessage("\nIzhoda racuna ni mogoce prebrati: " + e.Message + "\n"); return null; }
        // Schemes are read before the error check, so schemes that were drawn are still inserted
        // when the calculation reports an error.
        var dxfi = VstaviSheme(db, o, ed, out var shem);
        // A non-empty napaka aborts before any element results are written.
        if (o.NizPri("napaka") != "")
        {
            if (dxfi != "") Lisp.Poslji(doc, dxfi);
            ed.WriteMessage("\n" + o.NizPri("napaka") + (shem > 0 ? " Montazne sheme so narisane (" + shem + ")." : "") + "\n");
            return null;
        }
        // Output handles are matched case-insensitively.
        var poRocaju = elementi.ToDictionary(e => e.Rocaj, StringComparer.OrdinalIgnoreCase);
        if (o.Dobi("zapisi", out var zapisi))
            foreach (var z in zapisi.Elementi())
                if (poRocaju.TryGetValue(z.NizPri("rocaj"), out var e))
                {
                    // Old result keys are stripped first, so results missing from this run do not
                    // linger. A null value is stored as an empty string.
                    e.P = BrezRezultatov(e.P);
                    if (z.Dobi("podatki", out var pod))
                        foreach (var kv in pod.Pari()) e.P[kv.Key] = kv.Value.Niz() ?? "";
                }
        // Elements are written before connections, and blocks are then updated from a fresh read
        // that sees the new values.
        Zapisi(db, elementi);
        UkaziPrikljuckov.ZapisiRezultate(db, Vir, o);
        UrediBloke(db, Preberi(db));
        var napake = 0; var opozorila = 0;
        if (o.Dobi("rezultat", out var re))
        {
            if (re.Dobi("poraba", out var po))
                ed.WriteMessage($"\nPoraba: {Lepo(po, "prebivalcev", 0)} PE, Qh,max = {Lepo(po, "q_hmax", 2)} l/s (fd {Lepo(po, "fd", 2)}, fh {Lepo(po, "fh", 2)}); pozar {Lepo(po, "q_pozar", 0)} l/s.");
            if (re.Dobi("kontrole", out var ko))
                foreach (var kk in ko.Elementi())
                {
                    // Only NAPAKA and OPOZORILO are counted; other levels are printed but not
                    // counted.
                    if (kk.NizPri("raven") == "NAPAKA") napake++;
                    if (kk.NizPri("raven") == "OPOZORILO") opozorila++;
                    var cl = kk.NizPri("clen");
                    // Level and name are left-aligned in 10-character columns, and the clause is
                    // appended only when present.
                    ed.WriteMessage($"\n  {kk.NizPri("raven"),-10} {kk.NizPri("ime"),-10} {kk.NizPri("besedilo")}{(cl == "" ? "" : " [" + cl + "]")}");
                }
        }
        // The Lisp command string starts with the scheme inserts returned by VstaviSheme.
        var ukazi = new StringBuilder(dxfi);
        // The old label layer is cleared before the new label DXF is inserted.
        Pobrisi(db, new[] { SlojOznake });
        if (File.Exists(oznakeDxf))
            ukazi.Append("(zr:vstavi \"" + oznakeDxf.Replace("\\", "/") + "\") ");
        var profilov = 0;
        if (o.Dobi("profili", out var profs))
            foreach (var p in profs.Elementi())
            {
                var dxfProfila = p.NizPri("dxf");
                // If a profile failed or its DXF is missing, its earlier drawing is left
                // untouched.
                if (p.NizPri("napaka") != "" || !File.Exists(dxfProfila))
                {
                    ed.WriteMessage($"\nProfil {p.NizPri("id")} ni narisan: {p.NizPri("napaka")}\n");
                    continue;
                }
                // An existing profile drawing is removed only when a replacement DXF exists.
                PobrisiProfil(db, p.NizPri("id"));
                ukazi.Append("(zr:vstavi \"" + dxfProfila.Replace("\\", "/") + "\") ");
                profilov++;
            }
        // All inserts go out as one Lisp call, and only if there is something to insert.
        if (ukazi.Length > 0) Lisp.Poslji(doc, ukazi.ToString());
        var potXlsx = o.NizPri("xlsx");
        // Parts of the summary are included only for non-zero counts or non-empty paths.
        return "Vodovod izracunan: " + napake + " napak, " + opozorila + " opozoril"
            + (profilov > 0 ? ", " + profilov + " profilov" : "") + (shem > 0 ? ", " + shem + " montaznih shem" : "")
            + (potXlsx != "" ? "; preglednica " + potXlsx : "") + (o.NizPri("popis") != "" ? "; popis " + o.NizPri("popis") : "") + (o.NizPri("porocilo") != "" ? "; porocilo " + o.NizPri("porocilo") : "") + ".";
    }

    /// <summary>Pobriše podvojena vozlišča in vode (isti tip, enaki podatki, enaka lega); vrne {izbrisan → obstoječ} ročaj in število.</summary>
    private static Dictionary<string, string> OdstraniDvojnike(Database db, List<Element> elementi, out int stevilo)
    {
        // Handles in the map are compared case-insensitively, like elsewhere in this class.
        var preslikava = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var pobrisi = new List<ObjectId>();
        var obstojeci = new List<Element>();
        // Ordering by handle value means the element with the lowest handle is kept and later
        // copies map to it. A copy counts as a duplicate only with the same kind, equal data from
        // Podpis, and the same position: nodes within Dopust, pipes by EnakeTocke on their points.
        foreach (var e in elementi.Where(x => x.Vrsta == "VOZLISCE" || x.Vrsta == "VOD").OrderBy(x => x.Id.Handle.Value))
        {
            var pod = Podpis(e);
            // Candidates are compared only against kept elements, so three copies all map to the
            // first one, never to each other.
            var dvojnik = obstojeci.FirstOrDefault(o => o.Vrsta == e.Vrsta && Podpis(o) == pod
                && (e.Vrsta == "VOZLISCE"
                    ? new Tc(o.X, o.Y).Do(new Tc(e.X, e.Y)) <= Dopust
                    : EnakeTocke(o.Tocke, e.Tocke)));
            if (dvojnik == null) obstojeci.Add(e);
            else { preslikava[e.Rocaj] = dvojnik.Rocaj; pobrisi.Add(e.Id); }
        }
        // The count equals the number of entries in preslikava.
        stevilo = pobrisi.Count;
        // Deletion happens only when duplicates were found.
        if (pobrisi.Count > 0) Pobrisi(db, pobrisi);
        return preslikava;
    }

    /// <summary>
    /// When the key is missing or its value is not a number, the result is "-". Otherwise the value
    /// is formatted with dec decimals.
    /// </summary>
    private static string Lepo(Jv o, string kljuc, int dec)
        => o.Dobi(kljuc, out var v) && v.Stevilo() is double d ? KanalJedro.Lepo(d, dec) : "-";

    // --- pomozne ----------------------------------------------------------------

    private static string Model(List<Element> elementi)
    {
        // Numeric attributes go through StevAliNull and text attributes through Niz. A node with
        // an empty TIP is exported as VOZLISCE.
        var s = new StringBuilder("{\"vozlisca\":[");
        s.Append(string.Join(",", elementi.Where(e => e.Vrsta == "VOZLISCE").Select(v =>
            "{\"id\":" + Niz(v.Rocaj) + ",\"ime\":" + Niz(V(v.P, "IME")) + ",\"x\":" + Stev(v.X) + ",\"y\":" + Stev(v.Y) +
            ",\"vrsta\":" + Niz(V(v.P, "TIP") == "" ? "VOZLISCE" : V(v.P, "TIP")) +
            ",\"kt\":" + StevAliNull(V(v.P, "KT")) + ",\"z\":" + StevAliNull(V(v.P, "Z")) +
            ",\"pe\":" + StevAliNull(V(v.P, "PE")) + ",\"q_dodatni\":" + StevAliNull(V(v.P, "Q_DODATNI")) +
            ",\"p_bar\":" + StevAliNull(V(v.P, "P_BAR")) + ",\"p_bar_max\":" + StevAliNull(V(v.P, "P_BAR_MAX")) +
            ",\"gladina_min\":" + StevAliNull(V(v.P, "GLADINA_MIN")) + ",\"gladina_max\":" + StevAliNull(V(v.P, "GLADINA_MAX")) +
            ",\"dn_obstojeci\":" + StevAliNull(V(v.P, "DN_OBST")) + ",\"dn_jaska\":" + StevAliNull(V(v.P, "DN_JASKA")) +
            ",\"kd_jaska\":" + StevAliNull(V(v.P, "KD_JASKA")) +
            ",\"hp_nacin\":" + Niz(V(v.P, "HP_NACIN")) + ",\"hp_p_izh\":" + StevAliNull(V(v.P, "HP_P_IZH")) +
            ",\"hp_q\":" + StevAliNull(V(v.P, "HP_Q")) + ",\"hp_h\":" + StevAliNull(V(v.P, "HP_H")) +
            ",\"hp_krivulja\":" + Niz(V(v.P, "HP_KRIVULJA")) + "}")));
        s.Append("],\"vodi\":[");
        s.Append(string.Join(",", elementi.Where(e => e.Vrsta == "VOD").Select(o =>
            "{\"id\":" + Niz(o.Rocaj) + ",\"tocke\":[" + string.Join(",", o.Tocke.Select(t => "[" + Stev(t.X) + "," + Stev(t.Y) + "]")) + "]" +
            ",\"material\":" + Niz(V(o.P, "MATERIAL")) + ",\"dn\":" + StevAliNull(V(o.P, "DN")) +
            ",\"razred\":" + Niz(V(o.P, "RAZRED")) + ",\"k\":" + StevAliNull(V(o.P, "K")) +
            ",\"crpalka\":" + (V(o.P, "CRP_Q") != "" && V(o.P, "CRP_H") != "" || V(o.P, "CRP_KRIVULJA") != ""
                ? "{\"q\":" + StevAliNull(V(o.P, "CRP_Q")) + ",\"h\":" + StevAliNull(V(o.P, "CRP_H")) +
                  ",\"krivulja\":" + Niz(V(o.P, "CRP_KRIVULJA")) + "}"
                : "null") + "}")));
        // The closing brace written here is the one Izracunaj strips off before appending more
        // keys.
        s.Append("]}");
        return s.ToString();
    }

    /// <summary>Ročaj najbližjega vozlišča ali novega vozlišča v risbi.</summary>
    private static string Vozlisce(Database db, Tc p, out Tc t)
    {
        // Reads the current drawing state so that freshly created nodes and pipes are considered.
        var elementi = Preberi(db);
        var bliz = elementi.Where(e => e.Vrsta == "VOZLISCE")
            .OrderBy(e => new Tc(e.X, e.Y).Do(p)).FirstOrDefault();
        // A node within 0.5 is reused, and t is set to its exact position rather than the picked
        // point.
        if (bliz != null && new Tc(bliz.X, bliz.Y).Do(p) <= 0.5)
        { t = new Tc(bliz.X, bliz.Y); return bliz.Rocaj; }
        // točka na cevi: projekcija na vod in vmesno vozlišče
        Element? vod = null;
        int vIdx = -1;
        var tBest = p;
        // A pipe counts only if it is strictly closer than 0.5, and the nearest such pipe wins.
        var kBest = 0.5;
        foreach (var e in elementi.Where(e => e.Vrsta == "VOD"))
            if (KanalJedro.Projekcija(e.Tocke, p, out var i, out var q, out var d) && d < kBest)
            { kBest = d; vod = e; vIdx = i; tBest = q; }
        // When no pipe is close enough, the new node goes exactly at the picked point.
        t = vod != null ? tBest : p;
        // The node is created before the pipe is split at the projected point.
        var rok = NovoVozlisce(db, t, elementi);
        if (vod != null)
        {
            // When Razdeli returns null the pipe is left whole, but the new node still exists.
            var deli = KanalJedro.Razdeli(vod.Tocke, vIdx, tBest, Dopust);
            if (deli != null) RazdeliVod(db, vod, deli);
        }
        return rok;
    }
}
