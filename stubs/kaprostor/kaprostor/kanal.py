"""Stand-in for the product's Python tools: the sewer calculation (--kanal IN OUT) and a new
branch from a drawn axis (--kanal-mreza IN DXF). Plain flows, hydraulics and levels computed
from the model the plug-in writes (UkaziKanala.Risba.cs Model, UkaziKanala.Racun.cs Izracunaj)."""
import math
import os
import re

from .skupno import (CLSS, G, MAPA, Cevi, Dxf, Teren, beri, dolzina, izbrana, napredek, niz,
                     oznaka, pisi, pisi_besedilo, popis, profil, projekcija, razdalja, sporocilo_ob, stev, tabela, xlsx)

VIR = "GALTALIO_KANAL"
DOPUST = 0.05
Q_PE = 150 / 86400 * 24 / 14   # l/s na PE: 150 l/PE/dan (17. clen), dnevni odtok v 14 urah
NALIV = 150.0                  # l/(s*ha), nadomestni naliv za padavinski odtok
KB = 0.75                      # mm, pogonska hrapavost, kadar odsek nima KB
GLOBINA = 1.2                  # m, globina temena na zacetku veje, kadar ni kote dna
KASKADA = 0.5                  # m, vtok nad dnom jaska, od katerega je jasek kaskadni
PSI = {"STREHA": 0.9, "ASFALT": 0.9, "ZELENICA": 0.1}   # privzeti psi kot v Ploskve.cs
MATERIALI = {"F": ("GRP", "NL", "JEKLO"), "M": ("GRP", "NL", "JEKLO", "BETON", "PVC")}   # KanalJedro.cs
VRSTICE = [("IME", "Ime jaška"), ("STACIONAZA", "Stacionaža"), ("TEREN", "Kota terena"), ("KOTA", "Kota iztoka, vtoka"),
           ("IZKOP", "Globina izkopa"), ("RAZDALJA", "Razdalja med jaški"), ("SKUPAJ", "Skupna dolžina"), ("PADEC", "Padec ‰"),
           ("CEV", "Cev"), ("QMAX", "Q max (računski)"), ("HITROST", "Hitrost pri Q"), ("POLNITEV", "Polnitev h/D"),
           ("PARCELE", "Parcele presečišča")]


def polna(D, i, kb):
    """Full-pipe capacity in l/s (Prandtl-Colebrook)."""
    if i <= 0 or D <= 0:
        return 0.0
    w = math.sqrt(2 * G * D * i)
    return -2 * math.log10(2.51 * 1.31e-6 / (D * w) + kb / 1000 / (3.71 * D)) * w * math.pi * D * D / 4 * 1000


def delna(q, qp, D):
    """h/D and velocity (m/s) of q in a circular pipe of full capacity qp (part-full ratio by Manning)."""
    if q <= 0:
        return 0.0, 0.0
    if qp <= 0 or q >= qp:
        return 1.0, q / 1000 / (math.pi * D * D / 4)
    f = lambda t: (t - math.sin(t)) / (2 * math.pi) * (1 - math.sin(t) / t) ** (2 / 3)
    a, b = 1e-6, 5.278
    for _ in range(60):
        m = (a + b) / 2
        a, b = (m, b) if f(m) < q / qp else (a, m)
    return (1 - math.cos(a / 2)) / 2, q / 1000 / (D * D / 8 * (a - math.sin(a)))


def racun(poz, opc):
    m = beri(poz[0])
    teren, cevi = Teren(opc), Cevi()
    napredek(1, 5, "Berem model kanala")
    jaski = {j["id"]: j for j in m.get("jaski", [])}
    odseki = [o for o in m.get("odseki", []) if len(o.get("tocke") or []) >= 2]
    R = {i: {} for i in list(jaski) + [o["id"] for o in odseki]}
    K = {i: [] for i in R}
    na = lambda p: next((j["id"] for j in jaski.values() if razdalja((j["x"], j["y"]), p) <= DOPUST), None)
    for o in odseki:
        o["_od"], o["_do"], o["_L"] = na(o["tocke"][0]), na(o["tocke"][-1]), dolzina(o["tocke"])
        o["_pe"], o["_q"] = stev(o.get("pe"), 0) + stev(o.get("zaposleni"), 0) / 3, stev(o.get("q_dodatni"), 0)
    # prikljucki dodajo PE in dotok odseku, na katerega se prikljucijo
    pri = []
    for p in m.get("prikljucki", []):
        t = p.get("tocke") or []
        if len(t) < 2 or not odseki:
            continue
        d, o, konec = min(((projekcija(o["tocke"], k)[0], o, k) for o in odseki for k in (t[0], t[-1])), key=lambda x: x[0])
        o["_pe"] += stev(p.get("pe"), 0)
        o["_q"] += stev(p.get("q_dodatni"), 0)
        pri.append((p, o, projekcija(o["tocke"], konec)[1]))
        R[p["id"]], K[p["id"]] = {"L_IZR": niz(dolzina(t), 2)}, []

    def kt(j):
        if "_kt" not in j:
            v = stev(j.get("kt"))
            if v is None:
                v = teren.visina(j["x"], j["y"])
                if v is not None:
                    R[j["id"]]["KT_IZR"] = niz(v, 2)
            j["_kt"] = v
            kp = stev(j.get("kp"))
            if kp is None and v is not None:
                R[j["id"]]["KP_IZR"] = niz(v, 2)
            j["_kp"] = kp if kp is not None else v
            if j["_kp"] is None:
                K[j["id"]].append(("NAPAKA", CLSS, ""))
        return j["_kp"]

    napredek(2, 5, "Pretoki in kote")
    vhodi = {i: [o for o in odseki if o["_do"] == i] for i in jaski}
    izhodi = {i: [o for o in odseki if o["_od"] == i] for i in jaski}
    narejeni, vrsta = set(), [o for o in odseki if o["_od"] is None] + [j for i, j in jaski.items() if not vhodi[i]]
    ostali = list(jaski.values())
    while vrsta or ostali:
        if not vrsta:   # zanka v omrezju: nadaljuj pri prvem neobdelanem jasku
            vrsta.append(ostali[0])
        e = vrsta.pop(0)
        if e["id"] in narejeni:
            continue
        narejeni.add(e["id"])
        if e["id"] in jaski:
            ostali.remove(e)
            izh = izhodi[e["id"]]
            q, au = jasek(e, R[e["id"]], vhodi[e["id"]], izh, kt)
            for o in izh:
                o["_dotok"], o["_au_dotok"] = q, au
            vrsta += izh
        else:
            odsek(e, jaski, R[e["id"]], K[e["id"]], kt, cevi, teren)
            if e["_do"] and all(o["id"] in narejeni for o in vhodi[e["_do"]]):
                vrsta.append(jaski[e["_do"]])

    napredek(3, 5, "Kontrole")
    for p, o, s in pri:
        if o.get("_kd0") is not None and stev(p.get("kota_objekt")) is not None and stev(R[p["id"]]["L_IZR"]) > 0:
            kd = o["_kd0"] + (o["_kd1"] - o["_kd0"]) * s / o["_L"] + o["_D"]
            R[p["id"]]["PADEC_IZR"] = niz((stev(p["kota_objekt"]) - kd) / stev(R[p["id"]]["L_IZR"]) * 1000, 1)
    kontrole = []
    ime = lambda i: jaski[i]["ime"] if i in jaski else "?"
    for i, k in K.items():
        if not k:
            continue
        raven = next((r for r in ("NAPAKA", "OPOZORILO") if any(x[0] == r for x in k)), "OBVESTILO")
        R[i].update({"KONTROLA_IZR": raven, "KONTROLE_IZR": " | ".join(x[1] for x in k), "KONTROL_IZR": str(len(k))})
        o = next((o for o in odseki if o["id"] == i), None)
        naziv = ime(i) if i in jaski else f"{ime(o['_od'])}-{ime(o['_do'])}" if o else i
        kontrole += [{"raven": r, "ime": naziv, "besedilo": b, "clen": c} for r, b, c in k]

    napredek(4, 5, "Oznake in profili")
    oz = m.get("oznake") or {}
    if oz.get("dxf"):
        oznake(oz, jaski, odseki, R)
    profili = [narisi(pr, jaski, odseki, R) for pr in m.get("profili", [])]
    imena = {**{i: j.get("ime", "") for i, j in jaski.items()}, **{o["id"]: f"{ime(o['_od'])}-{ime(o['_do'])}" for o in odseki},
             **{p["id"]: p.get("ime", "") for p, _, _ in pri}}
    cev = lambda e, dn: " ".join(x for x in (e.get("material"), e.get("razred"), "DN" + niz(stev(e.get("dn"), dn), 0)) if x)
    postavke = [(("Cev " + cev(o, 250), "m"), o["_L"]) for o in odseki] + [(("Priključek " + cev(p, 0), "m"), dolzina(p["tocke"])) for p, _, _ in pri] \
        + [((f"Jašek DN{niz(stev(j.get('dn_jaska'), 1000), 0)}", "kos"), 1) for j in jaski.values() if not j.get("ni_jasek")]
    pisi(poz[1], {"zapisi": [{"rocaj": i, "podatki": p} for i, p in R.items()], "rezultat": {"kontrole": kontrole},
                  "xlsx": xlsx(m["xlsx"], "Kanal", tabela(R, imena)) if m.get("xlsx") else "",
                  "popis": popis(m, postavke), "porocilo": "", "profili": profili})
    napredek(5, 5, "Zapisano")
    if any(j.get("_kp") is None for j in jaski.values()):
        print(CLSS + " Kote so izracunane le, kjer je kota terena ali pokrova vpisana.")
    n = sum(1 for k in kontrole if k["raven"] == "NAPAKA")
    print(f"Racun kanala: {len(odseki)} odsekov, {len(jaski)} jaskov; {n} napak, {len(kontrole) - n} drugih kontrol.")
    return 0


def jasek(j, r, vhodi, izhodi, kt):
    """Inflow and levels of one manhole; returns the flow and the drained area each outlet carries."""
    q = sum(o.get("_Q", 0) for o in vhodi)
    au = sum(o.get("_Au", 0) for o in vhodi)
    kp = kt(j)
    konci = [o["_kd1"] for o in vhodi if o.get("_kd1") is not None]
    kd = stev(j.get("kd"))
    if kd is None and konci:
        kd = min(konci) - (1.0 if j.get("tip") == "CRPALISCE" else 0.0)   # crpalisce: 1,0 m pod najnizjim vtokom (32. clen)
    elif kd is None and kp is not None and izhodi:
        o = izhodi[0]
        D = Cevi.notranji(o.get("material"), o.get("razred"), stev(o.get("dn"), 250)) / 1000
        kd = kp - (stev(o.get("globina_temena"), GLOBINA) if o.get("niveleta") == "GLOBINA" else GLOBINA) - D
    j["_kd"] = kd
    if kd is not None:
        r["KD_IZR"] = niz(kd, 2)
        r["KASKADA_IZR"] = "da" if any(k - kd > KASKADA for k in konci) else "ne"
        if kp is not None:
            r["IZKOP_IZR"] = niz(kp - kd, 2)
    if j.get("tip") == "CRPALISCE":
        c = j.get("crpalisce") or {}
        qc = stev(c.get("q")) or (1.5 * q if c.get("vrsta") == "HISNO" else q)   # 103. clen / 32. clen
        r["C_QDOTOK_IZR"], r["C_QCRP_IZR"] = niz(q, 2), niz(qc, 2)
        q = qc
    elif j.get("tip") == "ZADRZEVALNIK":
        z = j.get("zadrzevalnik") or {}
        r["Z_AU_IZR"] = niz(au, 4)
        if stev(z.get("qdu")) and au > 0:
            r["Z_QDR_IZR"] = niz(stev(z["qdu"]) / au, 1)
            q = min(q, stev(z["qdu"]))
        vol = stev(z.get("v")) or (stev(z.get("a"), 0) * stev(z.get("h"), 0)) or \
            math.pi * (stev(z.get("dn"), 0) / 1000) ** 2 / 4 * stev(z.get("l"), 0)
        if vol:
            r["Z_VDEJ_IZR"] = niz(vol, 1)
    n = max(1, len(izhodi))
    return q / n, au / n


def odsek(o, jaski, r, k, kt, cevi, teren):
    sistem = o.get("sistem") or "F"
    dn = stev(o.get("dn"), 250)
    D = Cevi.notranji(o.get("material"), o.get("razred"), dn) / 1000
    od, do = jaski.get(o["_od"]), jaski.get(o["_do"])
    tlacni = bool(od) and (od.get("tip") == "CRPALISCE" or (od.get("ni_jasek") and od.get("_tlacni")))
    if do and tlacni:
        do["_tlacni"] = do.get("ni_jasek")
    au = stev(o.get("povrsina_ha"), 0) * stev(o.get("psi"), 1.0) + sum(
        p["m2"] / 10000 * (p["psi"] if p.get("psi") is not None else PSI.get(p.get("vrsta"), stev(o.get("psi"), 1.0)))
        for p in o.get("ploskve") or [])
    o["_Au"] = o.get("_au_dotok", 0) + au
    o["_Q"] = Q = o.get("_dotok", 0) + o["_pe"] * Q_PE + o["_q"] + au * NALIV
    zun = cevi.zunanji(o.get("material"), o.get("razred"), dn)
    r.update({"L_IZR": niz(o["_L"], 2), "QMAX_IZR": niz(Q, 2), "DZ_IZR": niz(zun, 1), "STENA_IZR": niz((zun - D * 1000) / 2, 1),
              "TLACNI_IZR": "da" if tlacni else "ne"})
    imin = 1000 / dn   # najmanjsi padec 1:DN v promilih
    kd0 = od["_kd"] if od else None
    if kd0 is None and od is None:
        z = teren.visina(*o["tocke"][0])
        kd0 = z - GLOBINA - D if z is not None else None
    kp1 = kt(do) if do else teren.visina(*o["tocke"][-1])
    kd1 = stev(o.get("kd_kon"))
    if kd1 is None and kd0 is not None:
        g = stev(o.get("globina_temena"), GLOBINA)
        if stev(o.get("naklon")) is not None:
            kd1 = kd0 - o["_L"] * stev(o["naklon"]) / 1000
        elif (o.get("niveleta") == "GLOBINA" or tlacni) and kp1 is not None:
            kd1 = kp1 - g - D
        elif o.get("niveleta") == "MIN" or kp1 is None:
            kd1 = kd0 - o["_L"] * imin / 1000
        else:
            kd1 = min(kd0 - o["_L"] * imin / 1000, kp1 - GLOBINA - D)
        if do and stev(do.get("kd")) is not None:
            kd1 = max(kd1, stev(do["kd"]))
    o["_kd0"], o["_kd1"], o["_D"] = kd0, kd1, D
    if not tlacni and dn < (300 if sistem == "M" else 250):
        k.append(("OPOZORILO", f"DN {niz(dn, 0)} je manjsi od najmanjsega {300 if sistem == 'M' else 250} mm za javni kanal.", "13. člen"))
    if not tlacni and (o.get("material") or "") not in MATERIALI.get(sistem, MATERIALI["F"]):
        k.append(("OPOZORILO", f"Material {o.get('material') or '(brez)'} ni med dovoljenimi za sistem {sistem}.", "14. člen"))
    if kd0 is None or kd1 is None:
        k.append(("NAPAKA", "Kot dna ni mogoce dolociti: " + CLSS, ""))
        return
    r.update({"KD_ZAC_IZR": niz(kd0, 2), "KD_KON_IZR": niz(kd1, 2)})
    if tlacni:
        r["V_IZR"] = niz(Q / 1000 / (math.pi * D * D / 4), 2)
        return
    i = (kd0 - kd1) / o["_L"] if o["_L"] > 0 else 0
    qp = polna(D, i, stev(o.get("kb"), KB))
    hd, v = delna(Q, qp, D)
    r.update({"PADEC_IZR": niz(i * 1000, 2), "QPOLNO_IZR": niz(qp, 1), "V_IZR": niz(v, 2), "HD_IZR": niz(hd, 2)})
    if i <= 0:
        k.append(("NAPAKA", f"Padec {niz(i * 1000, 2)} ‰ ni pozitiven.", ""))
    elif i * 1000 < imin - 1e-9:
        k.append(("OPOZORILO", f"Padec {niz(i * 1000, 2)} ‰ je manjsi od 1:DN ({niz(imin, 2)} ‰).", ""))
    if i > 0 and Q > qp:
        k.append(("NAPAKA", f"Qmax {niz(Q, 2)} l/s presega pretok polne cevi {niz(qp, 1)} l/s.", ""))
    if kp1 is not None and kp1 - kd1 - D < 0:
        k.append(("NAPAKA", "Teme cevi na koncu odseka je nad terenom.", ""))


def oznake(oz, jaski, odseki, R):
    dxf = Dxf()
    tocke = izbrana(oz, "tocke", ["IME", "KP", "KD"])
    cevi = izbrana(oz, "cevi", ["DN", "MATERIAL", "PADEC", "DOLZINA"])
    for j in jaski.values():
        if j.get("ni_jasek"):
            continue
        r = R[j["id"]]
        kp = stev(j.get("kp")) if j.get("kp") is not None else stev(r.get("KP_IZR"))
        kd = stev(j.get("kd")) if j.get("kd") is not None else stev(r.get("KD_IZR"))
        vr = {"IME": j.get("ime", ""), "KP": kp is not None and "KP " + niz(kp, 2), "KD": kd is not None and "KD " + niz(kd, 2),
              "GLOBINA": r.get("IZKOP_IZR") and "H " + r["IZKOP_IZR"] + " m"}
        oznaka(dxf, VIR, f"ZR-KAN-{j.get('sistem') or 'F'}-OZNAKE", "JASEK", j["id"], (j["x"], j["y"]),
               [(x, vr[x]) for x in tocke if vr.get(x)], oz)
    for o in odseki:
        r = R[o["id"]]
        t = o["tocke"]
        a, b = t[len(t) // 2 - 1], t[len(t) // 2]
        kot = math.degrees(math.atan2(b[1] - a[1], b[0] - a[0]))
        kot = kot + 180 if abs(kot) > 90 else kot
        vr = {"DN": f"DN{niz(stev(o.get('dn'), 0), 0)}", "MATERIAL": o.get("material") or "", "DOLZINA": "L=" + r["L_IZR"] + " m",
              "PADEC": r.get("PADEC_IZR") and "I=" + r["PADEC_IZR"] + " ‰"}
        tl = "-TLACNI" if r.get("TLACNI_IZR") == "da" else ""
        oznaka(dxf, VIR, f"ZR-KAN-{o.get('sistem') or 'F'}{tl}-OZNAKE", "ODSEK", o["id"], ((a[0] + b[0]) / 2, (a[1] + b[1]) / 2),
               [(x, vr[x]) for x in cevi if vr.get(x)], oz, kot)
    dxf.shrani(oz["dxf"])


def narisi(pr, jaski, odseki, R):
    izid = {"id": pr["id"], "dxf": pr["dxf"], "napaka": ""}
    j = jaski.get(pr.get("od"))
    if not j:
        izid["napaka"] = "Zacetnega jaska profila ni v modelu."
        return izid
    tocke, ods, s, vidno, D = [], [], 0.0, set(), 0.0
    while j and j["id"] not in vidno:
        vidno.add(j["id"])
        r = R[j["id"]]
        o = next((o for o in odseki if o["_od"] == j["id"]), None)
        D = o["_D"] if o and "_D" in o else D
        kd = stev(r.get("KD_IZR"))
        ter = j.get("_kt") if j.get("_kt") is not None else j.get("_kp")
        tocke.append({"s": s, "ime": j["ime"], "teren": ter, "dno": kd, "vrh": None if kd is None else kd + D,
                      "vr": {"IME": j["ime"], "STACIONAZA": niz(s, 2), "TEREN": niz(ter, 2), "KOTA": niz(kd, 2),
                             "IZKOP": r.get("IZKOP_IZR", ""), "SKUPAJ": niz(s, 2)}})
        if not o:
            break
        ro = R[o["id"]]
        ods.append({"s0": s, "s1": s + o["_L"], "vr": {"RAZDALJA": ro["L_IZR"], "PADEC": ro.get("PADEC_IZR", ""),
                    "CEV": f"{o.get('material') or ''} DN{niz(stev(o.get('dn'), 0), 0)}", "QMAX": ro["QMAX_IZR"],
                    "HITROST": ro.get("V_IZR", ""), "POLNITEV": ro.get("HD_IZR", "")}})
        s += o["_L"]
        n = jaski.get(o["_do"])
        if n and j.get("kanal") and n.get("kanal") and n["kanal"] != j["kanal"]:
            n = None
        if not n:
            kd1 = o.get("_kd1")
            tocke.append({"s": s, "ime": "", "teren": None, "dno": kd1, "vrh": None if kd1 is None else kd1 + D,
                          "vr": {"KOTA": niz(kd1, 2), "SKUPAJ": niz(s, 2)}})
        j = n
    if len(tocke) < 2 or not any(t["dno"] is not None for t in tocke):
        izid["napaka"] = "Profil nima izracunanih kot (" + CLSS + ")" if len(tocke) >= 2 else "Iz jaska ne odteka noben odsek."
        return izid
    vrstice = [v for v in VRSTICE if pr.get("vrstice") is None or v[0] in pr["vrstice"]]
    sistem = next((o.get("sistem") for o in odseki if o["_od"] == pr["od"]), "F") or "F"
    tl = R[next(o["id"] for o in odseki if o["_od"] == pr["od"])].get("TLACNI_IZR") == "da"
    profil(pr["dxf"], pr, VIR, "ZR-KAN-PROFIL", tocke, ods, vrstice, "Vzdolzni profil kanala od jaska " + tocke[0]["ime"],
           "ZR-KAN-PROFIL-CEV-" + ("TLACNI" if tl else sistem))
    return izid


def mreza(poz, opc):
    """New branch: manholes at the axis vertices (not at bends, not where a manhole already is),
    sections between them with the chosen pipe, as a DXF the plug-in inserts."""
    m = beri(poz[0])
    pot = poz[1]
    os_ = [tuple(t) for t in m.get("os", [])]
    lomi = set(m.get("lomi", []))
    if len(os_) < 2:
        pisi_besedilo(sporocilo_ob(pot), "Os mora imeti vsaj dve tocki.")
        print("Os mora imeti vsaj dve tocki.")
        return 1
    if m.get("obrni"):
        os_.reverse()
        lomi = {len(os_) - 1 - i for i in lomi}
    napredek(1, 2, "Jaski in odseki nove veje")
    sistem = m.get("sistem") or "F"
    kanal = m.get("kanal") or ""
    predpona = m.get("predpona") or ("MJ" if sistem == "M" else "RJ")
    obst = m.get("obstojeci", [])
    st = max([int(x.group(1)) for o in obst if (o.get("kanal") or "") == kanal
              for x in [re.match(re.escape(predpona) + r"(\d+)$", o.get("ime") or "")] if x] + [0])
    dnj = stev(m.get("dn_jaska"), 1000)
    nast = os.path.join(os.path.dirname(MAPA), "kanal_nastavitve.json")
    stena = stev(beri(nast).get("stena_jaska"), 0.12) if os.path.exists(nast) else 0.12
    cevi = Cevi()
    mat, dn = m.get("material") or "GRP", stev(m.get("dn"), 250)
    razred = m.get("razred") or cevi.k.get(mat, {}).get("privzeti_razred", "")
    dxf = Dxf()
    blok = f"ZR_KAN_JASEK_{int(round(dnj))}"
    for rr in (dnj / 2000, dnj / 2000 + stena):
        dxf.krog("0", 0.0, 0.0, rr, barva=0, cilj=dxf.blok(blok))
    barva = 4 if sistem == "M" else 25
    novi, deli, zac = [], [], 0
    for i, t in enumerate(os_):
        if i in lomi and 0 < i < len(os_) - 1:
            continue
        if not any(razdalja((o["x"], o["y"]), t) <= DOPUST for o in obst):
            st += 1
            novi.append(f"{predpona}{st}")
            dxf.vstavi(dxf.sloj(f"ZR-KAN-{sistem}-JASKI", barva), blok, t[0], t[1], 0.0,
                       {"VIR": VIR, "VRSTA": "JASEK", "IME": novi[-1], "KANAL": kanal, "SISTEM": sistem, "DN_JASKA": niz(dnj, 0)})
        if i > 0:
            deli.append(os_[zac:i + 1])
        zac = i
    sirina = cevi.zunanji(mat, razred, dn) / 1000 if m.get("sirina_cevi") else 0.0
    for d in deli:
        dxf.crta(dxf.sloj(f"ZR-KAN-{sistem}-ODSEKI", barva), d,
                 {"VIR": VIR, "VRSTA": "ODSEK", "SISTEM": sistem, "MATERIAL": mat, "RAZRED": razred, "DN": niz(dn, 0), "KANAL": kanal},
                 sirina)
    dxf.shrani(pot)
    besedilo = (f"Nova veja kanala {kanal or '(brez imena)'}: {len(novi)} novih jaskov"
                + (f" ({novi[0]} - {novi[-1]})" if novi else "") + f", {len(deli)} odsekov {mat} DN{niz(dn, 0)}, dolzina {niz(dolzina(os_), 1)} m.")
    pisi_besedilo(sporocilo_ob(pot), besedilo)
    napredek(2, 2, "Zapisano")
    print(besedilo)
    return 0
