"""Stand-in for the product's Python tools: the water calculation (--vodovod IN OUT). Plain
branched-network hydraulics from the model the plug-in writes (UkaziVodovoda.Racun.cs): flows
from the sources (PRIKLJUCEK, VODOHRAN) along a spanning tree, Darcy-Weisbach losses, pressures."""
import math

from .skupno import (CLSS, G, Dxf, Teren, beri, dolzina, izbrana, napredek, niz, oznaka, pisi, popis,
                     profil, projekcija, razdalja, stev, tabela, xlsx)

VIR = "GALTALIO_VODOVOD"
DOPUST = 0.05
PORABA = 150 / 86400   # l/s na PE (150 l/PE/dan)
FD, FH = 1.5, 2.5      # faktorja dnevne in urne konice
POZAR = 10.0           # l/s na hidrantu
GLOBINA_OSI = 1.2      # m pod terenom, kadar kota osi ni vpisana
K_PRIVZETO = 0.1       # mm, hrapavost, kadar vod nima K
BAR = 10.197           # m vodnega stolpca na bar
NL = {80: 98, 100: 118, 125: 144, 150: 170, 200: 222, 250: 274, 300: 326, 350: 378, 400: 429, 450: 480, 500: 532, 600: 635}
VRSTICE = [("IME", "Ime vozlišča"), ("STACIONAZA", "Stacionaža"), ("TEREN", "Kota terena"), ("KOTA", "Kota osi cevi"),
           ("POKRITJE", "Pokritje temena"), ("RAZDALJA", "Razdalja med vozlišči"), ("SKUPAJ", "Skupna dolžina"), ("CEV", "Cev"),
           ("PRETOK", "Pretok Qh,max"), ("HITROST", "Hitrost"), ("TLAK", "Tlak Qh,max"), ("TLAK_POZAR", "Tlak pri požaru"),
           ("PARCELE", "Parcele presečišča")]


def premera(v):
    """Outer (VodovodJedro.Zunanji) and inner diameter in mm."""
    mat, dn, r = (v.get("material") or "PE").upper(), stev(v.get("dn"), 110), (v.get("razred") or "SDR11").upper()
    if mat == "PE":
        return dn, dn * (1 - 2 / stev(r[3:], 11)) if r.startswith("SDR") else dn * 9 / 11
    return (NL.get(int(round(dn)), dn * 1.15) if mat == "NL" else dn * 1.05), dn


def izguba(q, D, L, k):
    """Head loss in m (Darcy-Weisbach, Swamee-Jain)."""
    if q <= 0 or D <= 0:
        return 0.0
    v = q / 1000 / (math.pi * D * D / 4)
    re = max(v * D / 1.31e-6, 1.0)
    lam = 64 / re if re < 2300 else 0.25 / math.log10(k / 1000 / (3.7 * D) + 5.74 / re ** 0.9) ** 2
    return lam * L / D * v * v / (2 * G)


def dvig(c, q):
    """Pump head: fixed h or the curve "q:h;q:h" interpolated at q."""
    if not c:
        return 0.0
    tocke = sorted(tuple(map(float, p.split(":"))) for p in (c.get("krivulja") or "").replace(",", ".").split(";") if ":" in p)
    if not tocke:
        return stev(c.get("h"), 0)
    for (q0, h0), (q1, h1) in zip(tocke, tocke[1:]):
        if q <= q1:
            return h0 + (h1 - h0) * (max(q, q0) - q0) / (q1 - q0 or 1)
    return tocke[-1][1]


def racun(poz, opc):
    m = beri(poz[0])
    teren = Teren(opc)
    napredek(1, 5, "Berem model vodovoda")
    voz = {v["id"]: v for v in m.get("vozlisca", [])}
    vodi = [v for v in m.get("vodi", []) if len(v.get("tocke") or []) >= 2]
    R = {i: {} for i in list(voz) + [v["id"] for v in vodi]}
    K = {i: [] for i in R}
    na = lambda p: next((i for i, v in voz.items() if razdalja((v["x"], v["y"]), p) <= DOPUST), None)
    for n in voz.values():
        kt = stev(n.get("kt"))
        kt = kt if kt is not None else teren.visina(n["x"], n["y"])
        n["_kt"] = kt
        if kt is not None:
            R[n["id"]]["KT_IZR"] = niz(kt, 2)
        n["_z"] = stev(n.get("z")) if stev(n.get("z")) is not None else (kt - GLOBINA_OSI if kt is not None else None)
        if n["_z"] is None:
            K[n["id"]].append(("NAPAKA", CLSS, ""))
        else:
            R[n["id"]]["Z_IZR"] = niz(n["_z"], 2)
        n["_q"] = stev(n.get("pe"), 0) * PORABA * FD * FH + stev(n.get("q_dodatni"), 0)
        if n["_q"]:
            R[n["id"]]["Q_IZR"] = niz(n["_q"], 3)
    for v in vodi:
        v["_a"], v["_b"], v["_L"] = na(v["tocke"][0]), na(v["tocke"][-1]), dolzina(v["tocke"])
        zun, notr = premera(v)
        v["_D"] = notr / 1000
        R[v["id"]].update({"L_IZR": niz(v["_L"], 2), "DZ_IZR": niz(zun, 1)})
        if not v["_a"] or not v["_b"]:
            K[v["id"]].append(("OPOZORILO", "Konec voda ni na vozliscu.", ""))
    # prikljucki: njihov odvzem gre na konca voda, na katerega se prikljucijo, po legi na vodu
    pri, vezani = [], [v for v in vodi if v["_a"] and v["_b"]]
    for p in m.get("prikljucki", []):
        t = p.get("tocke") or []
        if len(t) < 2 or not vezani:
            continue
        d, v, konec = min(((projekcija(v["tocke"], k)[0], v, k) for v in vezani for k in (t[0], t[-1])), key=lambda x: x[0])
        u = projekcija(v["tocke"], konec)[1] / v["_L"] if v["_L"] else 0.0
        q = stev(p.get("pe"), 0) * PORABA * FD * FH + stev(p.get("q_dodatni"), 0)
        voz[v["_a"]]["_q"] += q * (1 - u)
        voz[v["_b"]]["_q"] += q * u
        pri.append((p, v, u))
        R[p["id"]] = {"L_IZR": niz(dolzina(t), 2), "Q_IZR": niz(q, 3)}

    napredek(2, 5, "Drevo od virov")
    viri = [i for i, n in voz.items() if n.get("vrsta") in ("PRIKLJUCEK", "VODOHRAN")]
    stars, vrstni, v_drevesu = {i: None for i in viri}, list(viri), set()
    for i in vrstni:
        for v in vodi:
            if i in (v["_a"], v["_b"]) and v["_a"] and v["_b"]:
                j = v["_b"] if v["_a"] == i else v["_a"]
                if j not in stars:
                    stars[j] = (i, v)
                    v_drevesu.add(v["id"])
                    vrstni.append(j)
    for v in vodi:
        if v["id"] not in v_drevesu and v["_a"] and v["_b"]:
            K[v["id"]].append(("OBVESTILO", "Vod zapira zanko; nadomestni racun ga ne obremeni.", ""))
    for i in voz:
        if i not in stars:
            K[i].append(("NAPAKA", "Vozlisce ni povezano z virom (prikljucek ali vodohran).", ""))

    def primer(dodatni, mir=False):
        """Flows (pipe id -> l/s, signed along the pipe) and heads (node id -> m)."""
        q = {i: (0 if mir else voz[i]["_q"]) + dodatni.get(i, 0) for i in voz}
        tok = {}
        for j in reversed(vrstni):
            if stars[j]:
                i, v = stars[j]
                tok[v["id"]] = q[j] * (1 if v["_a"] == i else -1)
                q[i] += q[j]
        H, pred = {}, {}
        for j in vrstni:
            n = voz[j]
            if stars[j] is None:
                H[j] = (stev(n.get("gladina_max" if mir else "gladina_min")) or stev(n.get("gladina_min"))) if n.get("vrsta") == "VODOHRAN" else \
                    (n["_z"] + (stev(n.get("p_bar_max")) if mir and stev(n.get("p_bar_max")) is not None else stev(n.get("p_bar"), 0)) * BAR
                     if n["_z"] is not None and stev(n.get("p_bar")) is not None else None)
            else:
                i, v = stars[j]
                H[j] = None if H[i] is None else H[i] - izguba(abs(tok[v["id"]]), v["_D"], v["_L"], stev(v.get("k"), K_PRIVZETO)) \
                    + dvig(v.get("crpalka"), abs(tok[v["id"]]))
            if n.get("vrsta") == "HIDROPOSTAJA" and H[j] is not None and n["_z"] is not None:
                pred[j] = H[j]
                izh = stev(n.get("hp_p_izh"))
                H[j] = n["_z"] + izh * BAR if izh is not None and n.get("hp_nacin") != "KRIVULJA" else \
                    H[j] + dvig({"h": n.get("hp_h"), "krivulja": n.get("hp_krivulja")}, q[j])
        return tok, H, pred, q

    napredek(3, 5, "Poraba, mirovanje, pozar")
    tok, H, pred, qs = primer({})
    _, Hm, _, _ = primer({}, True)
    for i, n in voz.items():
        if H.get(i) is not None and n["_z"] is not None:
            p = (H[i] - n["_z"]) / BAR
            R[i].update({"H_IZR": niz(H[i], 2), "P_IZR": niz(p, 2)})
            if p < 0:
                K[i].append(("NAPAKA", f"Tlak pri Qh,max je negativen ({niz(p, 2)} bar).", ""))
        if Hm.get(i) is not None and n["_z"] is not None:
            R[i]["P_MIR_IZR"] = niz((Hm[i] - n["_z"]) / BAR, 2)
        if i in pred:
            R[i].update({"P_SES_IZR": niz((pred[i] - n["_z"]) / BAR, 2), "DVIG_IZR": niz(H[i] - pred[i], 2), "Q_HP_IZR": niz(qs[i], 2)})
    for p, v, u in pri:
        a, b = v["_a"], v["_b"]
        if None not in (H.get(a), H.get(b), voz[a]["_z"], voz[b]["_z"]):
            R[p["id"]]["P_IZR"] = niz(((H[a] - voz[a]["_z"]) * (1 - u) + (H[b] - voz[b]["_z"]) * u) / BAR, 2)
    for v in vodi:
        if v["id"] in tok:
            q = tok[v["id"]]
            hf = izguba(abs(q), v["_D"], v["_L"], stev(v.get("k"), K_PRIVZETO))
            R[v["id"]].update({"Q_IZR": niz(abs(q), 3), "V_IZR": niz(q / 1000 / (math.pi * v["_D"] ** 2 / 4), 2),
                               "HF_IZR": niz(hf, 2), "I_IZR": niz(hf / v["_L"] * 1000 if v["_L"] else 0, 2)})
    qpoz = {}
    for i, n in voz.items():
        if n.get("vrsta") == "HIDRANT" and i in stars:
            t, Hp, _, _ = primer({i: POZAR})
            if Hp.get(i) is not None:
                R[i]["P_POZAR_IZR"] = niz((Hp[i] - n["_z"]) / BAR, 2)
            for k, q in t.items():
                qpoz[k] = max(qpoz.get(k, 0), abs(q))
    for k, q in qpoz.items():
        R[k]["Q_POZAR_IZR"] = niz(q, 2)

    kontrole = []
    for i, k in K.items():
        if k:
            raven = next((r for r in ("NAPAKA", "OPOZORILO") if any(x[0] == r for x in k)), "OBVESTILO")
            R[i].update({"KONTROLA_IZR": raven, "KONTROLE_IZR": " | ".join(x[1] for x in k)})
            ime = voz[i].get("ime") if i in voz else next(f"{voz.get(v['_a'], {}).get('ime', '?')}-{voz.get(v['_b'], {}).get('ime', '?')}" for v in vodi if v["id"] == i)
            kontrole += [{"raven": r, "ime": ime, "besedilo": b, "clen": c} for r, b, c in k]
    if not viri:
        kontrole.append({"raven": "NAPAKA", "ime": "", "besedilo": "V omrezju ni vira (prikljucek ali vodohran).", "clen": ""})
    pe = sum(stev(n.get("pe"), 0) for n in voz.values()) + sum(stev(p.get("pe"), 0) for p, _, _ in pri)

    napredek(4, 5, "Oznake, profili, sheme")
    oz = m.get("oznake") or {}
    if oz.get("dxf"):
        dxf = Dxf()
        for n in voz.values():
            vr = {"IME": n.get("ime", ""), "TLAK": R[n["id"]].get("P_IZR") and "p " + R[n["id"]]["P_IZR"] + " bar",
                  "KOTA": R[n["id"]].get("Z_IZR") and "Z " + R[n["id"]]["Z_IZR"]}
            oznaka(dxf, VIR, "ZR-VOD-OZNAKE", "VOZLISCE", n["id"], (n["x"], n["y"]),
                   [(x, vr[x]) for x in izbrana(oz, "tocke", ["IME", "TLAK"]) if vr.get(x)], oz)
        for v in vodi:
            a, b = v["tocke"][len(v["tocke"]) // 2 - 1], v["tocke"][len(v["tocke"]) // 2]
            kot = math.degrees(math.atan2(b[1] - a[1], b[0] - a[0]))
            c = oznaka_cevi(v).split()   # PE100 d110 SDR11 | NL DN100
            vr = {"DN": c[1], "MATERIAL": " ".join(c[:1] + c[2:]), "DOLZINA": "L=" + R[v["id"]]["L_IZR"] + " m",
                  "HITROST": R[v["id"]].get("V_IZR") and "v=" + R[v["id"]]["V_IZR"].lstrip("-") + " m/s"}
            oznaka(dxf, VIR, "ZR-VOD-OZNAKE", "VOD", v["id"], ((a[0] + b[0]) / 2, (a[1] + b[1]) / 2),
                   [(x, vr[x]) for x in izbrana(oz, "cevi", ["DN", "MATERIAL", "DOLZINA"]) if vr.get(x)], oz, kot + 180 if abs(kot) > 90 else kot)
        dxf.shrani(oz["dxf"])
    postavke = [(("Cev " + oznaka_cevi(v), "m"), v["_L"]) for v in vodi] + [(("Priključek", "m"), dolzina(p["tocke"])) for p, _, _ in pri] \
        + [((n.get("vrsta", "VOZLISCE").capitalize(), "kos"), 1) for n in voz.values() if n.get("vrsta", "VOZLISCE") != "VOZLISCE"]
    izid = {"zapisi": [{"rocaj": i, "podatki": p} for i, p in R.items()],
            "rezultat": {"poraba": {"prebivalcev": pe, "q_hmax": round(sum(n["_q"] for n in voz.values()), 3), "fd": FD, "fh": FH,
                                    "q_pozar": POZAR if any(n.get("vrsta") == "HIDRANT" for n in voz.values()) else 0},
                         "kontrole": kontrole},
            "xlsx": xlsx(m["xlsx"], "Vodovod", tabela(R, {**{i: n.get("ime", "") for i, n in voz.items()}, **{p["id"]: p.get("ime", "") for p, _, _ in pri},
                **{v["id"]: f"{voz.get(v['_a'], {}).get('ime', '?')}-{voz.get(v['_b'], {}).get('ime', '?')}" for v in vodi}})) if m.get("xlsx") else "",
            "popis": popis(m, postavke), "porocilo": "",
            "profili": [narisi(pr, voz, vodi, R) for pr in m.get("profili", [])]}
    if m.get("sheme"):
        izid["sheme"] = sheme(m["sheme"], voz, vodi)
    pisi(poz[1], izid)
    napredek(5, 5, "Zapisano")
    n = sum(1 for k in kontrole if k["raven"] == "NAPAKA")
    print(f"Racun vodovoda: {len(vodi)} vodov, {len(voz)} vozlisc; {n} napak, {len(kontrole) - n} drugih kontrol.")
    return 0


def oznaka_cevi(v):
    m, dn = (v.get("material") or "PE").upper(), niz(stev(v.get("dn"), 0), 0)
    return f"PE100 d{dn} {v.get('razred') or 'SDR11'}" if m == "PE" else f"{'NL' if m == 'NL' else 'Jeklo'} DN{dn}"


def narisi(pr, voz, vodi, R):
    izid = {"id": pr["id"], "dxf": pr["dxf"], "napaka": ""}
    od, do = pr.get("od"), pr.get("do")
    prej = {od: None}
    vrsta = [od] if od in voz else []
    for i in vrsta:
        for v in vodi:
            if i in (v["_a"], v["_b"]):
                j = v["_b"] if v["_a"] == i else v["_a"]
                if j and j not in prej:
                    prej[j] = (i, v)
                    vrsta.append(j)
    if do not in prej:
        izid["napaka"] = "Med vozliscema profila ni poti po vodih."
        return izid
    pot = [do]
    while prej[pot[-1]]:
        pot.append(prej[pot[-1]][0])
    pot.reverse()
    tocke, ods, s = [], [], 0.0
    for k, i in enumerate(pot):
        n, r = voz[i], R[i]
        v = prej[pot[k + 1]][1] if k + 1 < len(pot) else prej[i][1]
        D = v["_D"]
        z = n["_z"]
        tocke.append({"s": s, "ime": n.get("ime", ""), "teren": n["_kt"], "dno": None if z is None else z - D / 2, "vrh": None if z is None else z + D / 2,
                      "vr": {"IME": n.get("ime", ""), "STACIONAZA": niz(s, 2), "TEREN": niz(n["_kt"], 2), "KOTA": niz(z, 2),
                             "POKRITJE": niz(n["_kt"] - z - D / 2, 2) if z is not None and n["_kt"] is not None else "",
                             "SKUPAJ": niz(s, 2), "TLAK": r.get("P_IZR", ""), "TLAK_POZAR": r.get("P_POZAR_IZR", "")}})
        if k + 1 < len(pot):
            rv = R[v["id"]]
            ods.append({"s0": s, "s1": s + v["_L"], "vr": {"RAZDALJA": rv["L_IZR"], "CEV": oznaka_cevi(v), "PRETOK": rv.get("Q_IZR", ""),
                                                         "HITROST": rv.get("V_IZR", "").lstrip("-")}})
            s += v["_L"]
    if not any(t["dno"] is not None for t in tocke):
        izid["napaka"] = "Profil nima kot osi (" + CLSS + ")"
        return izid
    vrstice = [v for v in VRSTICE if pr.get("vrstice") is None or v[0] in pr["vrstice"]]
    profil(pr["dxf"], pr, VIR, "ZR-VOD-PROFIL", tocke, ods, vrstice,
           f"Vzdolzni profil vodovoda {tocke[0]['ime']} - {tocke[-1]['ime']}", "ZR-VOD-PROFIL-CEV")
    return izid


def sheme(sh, voz, vodi):
    """Assembly diagrams: for every node with three or more pipes or of a type other than a plain
    node, its pipes in their true directions with their labels, in a grid of columns."""
    dxf = Dxf()
    x0, y0 = sh["izhodisce"]
    mer, pis, st = stev(sh.get("merilo"), 50), stev(sh.get("pisava_mm"), 2.5), int(stev(sh.get("stolpcev"), 4))
    h, a = pis * mer / 1000, 12 * pis * mer / 1000
    izbrani = [n for n in voz.values() if n.get("vrsta", "VOZLISCE") != "VOZLISCE"
               or sum(n["id"] in (v["_a"], v["_b"]) for v in vodi) >= 3]
    for k, n in enumerate(izbrani):
        cx, cy = x0 + (k % st) * 3 * a, y0 - (k // st) * 3 * a
        dxf.krog(dxf.sloj("ZR-VOD-SHEME", 5), cx, cy, h / 2)
        for v in vodi:
            if n["id"] in (v["_a"], v["_b"]):
                p, q = (v["tocke"][0], v["tocke"][1]) if v["_a"] == n["id"] else (v["tocke"][-1], v["tocke"][-2])
                d = razdalja(p, q) or 1
                ex, ey = cx + (q[0] - p[0]) / d * a, cy + (q[1] - p[1]) / d * a
                dxf.crta(dxf.sloj("ZR-VOD-SHEME", 5), [(cx, cy), (ex, ey)])
                dxf.tekst(dxf.sloj("ZR-VOD-SHEME-BESEDILO", 7), ex, ey, h, oznaka_cevi(v), sredina=True)
        dxf.tekst(dxf.sloj("ZR-VOD-SHEME-BESEDILO", 7), cx, cy - 1.4 * a, h * 1.2, n.get("ime", ""), sredina=True)
        if n["_z"] is not None:
            dxf.tekst(dxf.sloj("ZR-VOD-SHEME-KOTE", 7), cx, cy - 1.4 * a - 2 * h, h, "Z " + niz(n["_z"], 2), sredina=True)
    dxf.tocka(dxf.sloj("ZR-VOD-SHEME", 5), x0, y0, {"VIR": VIR, "VRSTA": "SHEME", "X": niz(x0), "Y": niz(y0), "MERILO": niz(mer),
                                                     "PISAVA": niz(pis), "STOLPCEV": str(st)})
    dxf.shrani(sh["dxf"])
    return {"dxf": sh["dxf"], "napaka": "", "stevilo": len(izbrani)}
