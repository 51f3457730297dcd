"""Stand-in for the product's Python tools: the SCS curve number (--hidro-cn IN OUT, run twice by
UkaziHidra.Cn.cs). The first run needs land use and soils from the GURS and ARSO services, which
cannot be reached here; the second computes the area-weighted CN from the first run's result."""

from .skupno import Dxf, beri, napredek, niz, pisi, pisi_besedilo, stev, xlsx

NAPAKA = "Prenos rabe in tal ni uspel: streznika GURS in ARSO nista dosegljiva (nadomestek orodij nima povezave)."


def cn(poz, opc):
    m = beri(poz[0])
    if "deli_iz" not in m:
        pisi(poz[1], {"napaka": NAPAKA})
        print(NAPAKA)
        return 1
    osnova = beri(m["deli_iz"])
    tabela = osnova.get("tabela_cn", {})
    hsg = (m.get("popravki") or {}).get("hsg", {})
    pop_cn = (m.get("popravki") or {}).get("cn", {})
    izd = m.get("izdelki") or {}
    povodja, dnevnik = [], []
    for k, p in enumerate(osnova.get("povodja", []), 1):
        napredek(k, len(osnova.get("povodja", [])), "Povodje " + p.get("ime", ""))
        vsota = ploskev = 0.0
        for d in p.get("deli", []):
            skupina = (hsg.get(d.get("id")) or {}).get("vrednost")
            if skupina:
                dnevnik.append(f"{p.get('ime')}: del {d['id']} skupina tal {skupina} ({hsg[d['id']].get('razlog', '')})")
            # As HidroJedro.Preracunaj: the area splits by soil-group shares (a manual group takes
            # the whole part, a part without shares is one row "-"); a CN override is keyed
            # "raba|HSG"; shares without a numeric CN drop out.
            delezi = {skupina: 1} if skupina else d.get("delezi") or {"-": 1}
            vrstica = tabela.get(d.get("raba"), {}).get("cn", {})
            for s, x in delezi.items():
                v = (pop_cn.get(p.get("ime"), {}).get(f"{d.get('raba')}|{s}") or {}).get("vrednost", stev(vrstica.get(s)))
                if v is not None:
                    vsota += v * stev(d.get("povrsina"), 0) * x
                    ploskev += stev(d.get("povrsina"), 0) * x
        c2 = vsota / ploskev if ploskev else None
        povodja.append({"ime": p.get("ime", ""), "povrsina": stev(p.get("povrsina"), ploskev), "cn_ii": None if c2 is None else round(c2, 2),
                        "cn_i": None if c2 is None else round(4.2 * c2 / (10 - 0.058 * c2), 2),
                        "cn_iii": None if c2 is None else round(23 * c2 / (10 + 0.13 * c2), 2)})
    amc = {"I": "cn_i", "III": "cn_iii"}.get(m.get("amc"), "cn_ii")
    izdelki = []
    if izd.get("json"):
        pisi(izd["json"], {"amc": m.get("amc", "II"), "povodja": povodja, "dnevnik": dnevnik})
        izdelki.append(izd["json"])
    if izd.get("besedilo"):
        pisi_besedilo(izd["besedilo"], "Stevilo CN po povodjih (AMC " + m.get("amc", "II") + ")\n" + "\n".join(
            f"{p['ime']}: A = {niz(p['povrsina'], 1)} m2, CN(II) = {niz(p['cn_ii'], 1)}, CN(AMC) = {niz(p[amc], 1)}" for p in povodja)
            + ("\nPopravki:\n" + "\n".join(dnevnik) if dnevnik else ""))
        izdelki.append(izd["besedilo"])
    if izd.get("xlsx"):
        izdelki.append(xlsx(izd["xlsx"], "CN", [["Povodje", "A (m2)", "CN(I)", "CN(II)", "CN(III)"]]
                            + [[p["ime"], p["povrsina"], p["cn_i"], p["cn_ii"], p["cn_iii"]] for p in povodja]))
    if izd.get("dxf") and izd.get("izhodisce_tabele"):
        dxf = Dxf()
        x, y = izd["izhodisce_tabele"]
        h = stev(izd.get("visina_pisave"), 2.5)
        xd = {"MODUL": "HIDRO_CN_TABELA", "POVODJA": "|".join(p["ime"] for p in povodja)}
        sloj = dxf.sloj("GALTALIO_HIDRO_CN_TABELA", 7)
        for i, vr in enumerate([["Povodje", "A (m2)", "CN(II)", "CN(AMC " + m.get("amc", "II") + ")"]]
                               + [[p["ime"], niz(p["povrsina"], 1), niz(p["cn_ii"], 1), niz(p[amc], 1)] for p in povodja]):
            for j, t in enumerate(vr):
                dxf.tekst(sloj, x + j * 12 * h, y - (i + 1) * 2 * h, h, t, xd=xd)
        dxf.shrani(izd["dxf"])
    pisi(poz[1], {"povodja": povodja, "dnevnik": dnevnik, "izdelki": izdelki})
    print(f"CN: {len(povodja)} povodij.")
    return 0
