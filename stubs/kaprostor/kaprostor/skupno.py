"""Stand-in for the product's Python tools: shared parts (progress lines, JSON, geometry,
a plain DXF writer, a plain xlsx writer, terrain heights from survey points, the pipe catalogue,
the profile drawing)."""
import heapq
import json
import math
import os
import zipfile
from xml.sax.saxutils import escape

MAPA = os.path.dirname(os.path.abspath(__file__))
CLSS = "Strežnik CLSS (višine terena) ni dosegljiv; kote terena niso znane."
G = 9.81


def napredek(k, n, besedilo):
    print(f"NAPREDEK {k}/{n} {besedilo}", flush=True)


def beri(pot):
    with open(pot, encoding="utf-8-sig") as f:
        return json.load(f)


def pisi(pot, podatki):
    os.makedirs(os.path.dirname(os.path.abspath(pot)), exist_ok=True)
    with open(pot, "w", encoding="utf-8") as f:
        json.dump(podatki, f, ensure_ascii=False)


def pisi_besedilo(pot, besedilo):
    os.makedirs(os.path.dirname(os.path.abspath(pot)), exist_ok=True)
    with open(pot, "w", encoding="utf-8") as f:
        f.write(besedilo + "\n")


def sporocilo_ob(pot):
    """The message file beside an output: x/net.dxf -> x/net_sporocilo.txt (UkaziKanala.Risba.cs)."""
    return os.path.splitext(pot)[0] + "_sporocilo.txt"


def niz(v, dec=3):
    """A number as the JSON string the C# reads with Niz()."""
    if v is None:
        return ""
    s = f"{v:.{dec}f}".rstrip("0").rstrip(".") if dec else f"{v:.0f}"
    return "0" if s in ("-0", "") else s


def stev(v, privzeto=None):
    try:
        return float(v) if v is not None and v != "" else privzeto
    except (TypeError, ValueError):
        return privzeto


def moznosti(argv):
    """Positional arguments and --options with their values (a flag gets True)."""
    poz, opc, i = [], {}, 0
    while i < len(argv):
        a = argv[i]
        if a.startswith("--"):
            if i + 1 < len(argv) and not argv[i + 1].startswith("--"):
                opc[a] = argv[i + 1]
                i += 1
            else:
                opc[a] = True
        else:
            poz.append(a)
        i += 1
    return poz, opc


# --- geometrija --------------------------------------------------------------

def razdalja(a, b):
    return math.hypot(b[0] - a[0], b[1] - a[1])


def dolzina(t):
    return sum(razdalja(t[i], t[i + 1]) for i in range(len(t) - 1))


def projekcija(t, p):
    """(distance, station, point) of p's closest point on the polyline t."""
    naj, s0 = None, 0.0
    for a, b in zip(t, t[1:]):
        l = razdalja(a, b)
        u = 0.0 if l == 0 else max(0.0, min(1.0, ((p[0] - a[0]) * (b[0] - a[0]) + (p[1] - a[1]) * (b[1] - a[1])) / (l * l)))
        q = (a[0] + u * (b[0] - a[0]), a[1] + u * (b[1] - a[1]))
        d = razdalja(p, q)
        if naj is None or d < naj[0]:
            naj = (d, s0 + u * l, q)
        s0 += l
    return naj or (razdalja(p, t[0]), 0.0, tuple(t[0]))


def presecisce(a, b, c, d):
    """Crossing point of segments ab and cd, with the fractions along each, or None."""
    r = (b[0] - a[0], b[1] - a[1])
    s = (d[0] - c[0], d[1] - c[1])
    den = r[0] * s[1] - r[1] * s[0]
    if abs(den) < 1e-12:
        return None
    t = ((c[0] - a[0]) * s[1] - (c[1] - a[1]) * s[0]) / den
    u = ((c[0] - a[0]) * r[1] - (c[1] - a[1]) * r[0]) / den
    if 0 <= t <= 1 and 0 <= u <= 1:
        return (a[0] + t * r[0], a[1] + t * r[1]), t, u
    return None


def tocka_na(t, s):
    """Point at station s along the polyline t."""
    for a, b in zip(t, t[1:]):
        l = razdalja(a, b)
        if s <= l and l > 0:
            return (a[0] + (b[0] - a[0]) * s / l, a[1] + (b[1] - a[1]) * s / l)
        s -= l
    return tuple(t[-1])


# --- teren -------------------------------------------------------------------

class Teren:
    """Terrain heights from the survey points the C# passes with --teren-geodet (UkaziGeodeta.cs);
    without them the heights come from CLSS, which cannot be reached here."""

    def __init__(self, opc):
        self.tocke, self.ime = [], opc.get("--teren-ime") or ""
        self.nacin = opc.get("--teren-nacin") or "LINEARNO"
        self.k = int(stev(opc.get("--teren-k"), 1))
        self.potenca = stev(opc.get("--teren-potenca"), 2.0)
        self.profil = opc.get("--teren-profil") or ""
        self.pas = stev(opc.get("--teren-pas"), 1.5)
        pot = opc.get("--teren-geodet")
        if isinstance(pot, str) and os.path.exists(pot):
            with open(pot, encoding="utf-8-sig") as f:
                for v in f:
                    d = v.split()
                    if len(d) >= 3:
                        self.tocke.append((float(d[0]), float(d[1]), float(d[2])))

    def visina(self, x, y):
        """NAJBLIZJA: inverse-distance weighting of the k nearest points (k = 1: the nearest);
        LINEARNO and NARAVNI: linear on the triangle of the three nearest points when it holds
        the point, else their inverse-distance weighting."""
        if not self.tocke:
            return None
        k = max(1, self.k) if self.nacin == "NAJBLIZJA" else 3
        blizu = heapq.nsmallest(k, self.tocke, key=lambda t: (t[0] - x) ** 2 + (t[1] - y) ** 2)
        if k == 3 and len(blizu) == 3:
            (x1, y1, z1), (x2, y2, z2), (x3, y3, z3) = blizu
            det = (y2 - y3) * (x1 - x3) + (x3 - x2) * (y1 - y3)
            if abs(det) > 1e-9:
                l1 = ((y2 - y3) * (x - x3) + (x3 - x2) * (y - y3)) / det
                l2 = ((y3 - y1) * (x - x3) + (x1 - x3) * (y - y3)) / det
                if min(l1, l2, 1 - l1 - l2) >= -1e-9:
                    return l1 * z1 + l2 * z2 + (1 - l1 - l2) * z3
        utezi = 0.0
        vsota = 0.0
        for px, py, pz in blizu:
            d = math.hypot(px - x, py - y)
            if d < 1e-6:
                return pz
            w = 1 / d ** self.potenca
            utezi += w
            vsota += w * pz
        return vsota / utezi


# --- katalog cevi ------------------------------------------------------------

class Cevi:
    """kanal/cevi.json as Ploskve.cs reads it; outer diameters in mm."""

    def __init__(self):
        pot = os.path.join(MAPA, "kanal", "cevi.json")
        self.k = beri(pot) if os.path.exists(pot) else {}

    def zunanji(self, material, razred, dn):
        m = self.k.get(material or "", {})
        raz = m.get("razredi", {})
        for r in (razred, m.get("privzeti_razred", "")):
            z = raz.get(r or "", {}).get(str(int(round(dn))), {}).get("zunanji")
            if z:
                return z
        return dn

    @staticmethod
    def notranji(material, razred, dn):
        """Inner diameter in mm: for PE and PVC, whose DN is the outer diameter, from the SDR
        (PE SDRnn; PVC SN4 = SDR41, SN8 = SDR34); otherwise DN."""
        r = (razred or "").upper()
        sdr = {"SN4": 41, "SN8": 34}.get(r) if material == "PVC" else None
        if material == "PE":
            sdr = stev(r[3:], 11) if r.startswith("SDR") else 11
        return dn * (1 - 2 / sdr) if sdr else dn


# --- DXF ---------------------------------------------------------------------

def _dxfniz(s):
    return "".join(c if ord(c) < 128 else f"\\U+{ord(c):04X}" for c in str(s))


class Dxf:
    """A plain ASCII DXF: layers, the GALTALIO application, blocks and entities; XData as the
    plug-in keeps it ("KEY=VALUE" strings under GALTALIO, VIR first)."""

    def __init__(self):
        self.sloji, self.bloki, self.ent = {"0": 7}, {}, []

    def sloj(self, ime, barva=7):
        self.sloji.setdefault(ime, barva)
        return ime

    def blok(self, ime):
        return self.bloki.setdefault(ime, [])

    @staticmethod
    def _xd(xd):
        if not xd:
            return []
        kljuci = sorted(xd, key=lambda k: k != "VIR")
        return [(1001, "GALTALIO")] + [(1000, f"{k}={xd[k]}") for k in kljuci if xd[k] not in ("", None)]

    def _dodaj(self, kodi, xd, cilj):
        (self.ent if cilj is None else cilj).append(kodi + self._xd(xd))

    def crta(self, sloj, tocke, xd=None, sirina=0.0, zaprta=False, barva=None, cilj=None):
        k = [(0, "LWPOLYLINE"), (8, sloj)] + ([(62, barva)] if barva else [])
        k += [(90, len(tocke)), (70, 1 if zaprta else 0), (43, sirina)]
        for x, y in tocke:
            k += [(10, x), (20, y)]
        self._dodaj(k, xd, cilj)

    def tekst(self, sloj, x, y, h, besedilo, kot=0.0, xd=None, sredina=False, barva=None, cilj=None):
        k = [(0, "TEXT"), (8, sloj)] + ([(62, barva)] if barva else [])
        k += [(10, x), (20, y), (30, 0.0), (40, h), (1, besedilo), (50, kot)]
        if sredina:
            k += [(72, 1), (11, x), (21, y), (31, 0.0)]
        self._dodaj(k, xd, cilj)

    def krog(self, sloj, x, y, r, xd=None, barva=None, cilj=None):
        self._dodaj([(0, "CIRCLE"), (8, sloj)] + ([(62, barva)] if barva else []) + [(10, x), (20, y), (30, 0.0), (40, r)], xd, cilj)

    def tocka(self, sloj, x, y, xd=None, cilj=None):
        self._dodaj([(0, "POINT"), (8, sloj), (10, x), (20, y), (30, 0.0)], xd, cilj)

    def atdef(self, cilj, x, y, h, privzeto, oznaka):
        """A visible attribute definition in a block: tag and prompt are the field key."""
        cilj.append([(0, "ATTDEF"), (8, "0"), (10, x), (20, y), (30, 0.0), (40, h), (1, privzeto), (3, oznaka), (2, oznaka),
                     (70, 0), (50, 0.0)])

    def vstavi(self, sloj, blok, x, y, kot=0.0, xd=None, atributi=()):
        """A block reference; atributi (tag, text, x, y, height) follow it as ATTRIBs, then SEQEND."""
        k = [(0, "INSERT"), (8, sloj), (2, blok), (10, x), (20, y), (30, 0.0), (50, kot)] + ([(66, 1)] if atributi else [])
        k += self._xd(xd)
        for oznaka, besedilo, ax, ay, h in atributi:
            k += [(0, "ATTRIB"), (8, sloj), (10, ax), (20, ay), (30, 0.0), (40, h), (1, besedilo), (2, oznaka), (70, 0), (50, kot)]
        self.ent.append(k + ([(0, "SEQEND"), (8, sloj)] if atributi else []))

    def shrani(self, pot):
        v = [(0, "SECTION"), (2, "TABLES"), (0, "TABLE"), (2, "LAYER"), (70, len(self.sloji))]
        for ime, barva in self.sloji.items():
            v += [(0, "LAYER"), (2, ime), (70, 0), (62, barva), (6, "CONTINUOUS")]
        v += [(0, "ENDTAB"), (0, "TABLE"), (2, "APPID"), (70, 1), (0, "APPID"), (2, "GALTALIO"), (70, 0),
              (0, "ENDTAB"), (0, "ENDSEC"), (0, "SECTION"), (2, "BLOCKS")]
        for ime, ent in self.bloki.items():
            v += [(0, "BLOCK"), (8, "0"), (2, ime), (70, 0), (10, 0.0), (20, 0.0), (30, 0.0), (3, ime)]
            v += [k for e in ent for k in e] + [(0, "ENDBLK"), (8, "0")]
        v += [(0, "ENDSEC"), (0, "SECTION"), (2, "ENTITIES")] + [k for e in self.ent for k in e]
        v += [(0, "ENDSEC"), (0, "EOF")]
        os.makedirs(os.path.dirname(os.path.abspath(pot)), exist_ok=True)
        with open(pot, "w", encoding="ascii", newline="\r\n") as f:
            for koda, vr in v:
                f.write(f"{koda}\n{round(vr, 6) if isinstance(vr, float) else _dxfniz(vr)}\n")


# --- preglednica ------------------------------------------------------------

def xlsx(pot, ime, vrstice):
    """One plain sheet of the rows (numbers as numbers, the rest as text) in an .xlsx; returns its path."""
    def stolpec(j):
        return (stolpec(j // 26 - 1) if j >= 26 else "") + chr(65 + j % 26)

    def celica(r, v):
        if isinstance(v, (int, float)):
            return f'<c r="{r}"><v>{v}</v></c>'
        return f'<c r="{r}" t="inlineStr"><is><t xml:space="preserve">{escape(v)}</t></is></c>'

    list_ = "".join(f'<row r="{i}">' + "".join(celica(f"{stolpec(j)}{i}", v) for j, v in enumerate(vr) if v not in (None, ""))
                    + "</row>" for i, vr in enumerate(vrstice, 1))
    glava, ns = '<?xml version="1.0" encoding="UTF-8" standalone="yes"?>', "http://schemas.openxmlformats.org/"
    rel = ns + "officeDocument/2006/relationships"
    deli = {"[Content_Types].xml": f'<Types xmlns="{ns}package/2006/content-types">'
            '<Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/>'
            '<Default Extension="xml" ContentType="application/xml"/>'
            '<Override PartName="/xl/workbook.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"/>'
            '<Override PartName="/xl/worksheets/sheet1.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/></Types>',
            "_rels/.rels": f'<Relationships xmlns="{ns}package/2006/relationships">'
            f'<Relationship Id="rId1" Type="{rel}/officeDocument" Target="xl/workbook.xml"/></Relationships>',
            "xl/workbook.xml": f'<workbook xmlns="{ns}spreadsheetml/2006/main" xmlns:r="{rel}"><sheets>'
            f'<sheet name="{escape(ime[:31])}" sheetId="1" r:id="rId1"/></sheets></workbook>',
            "xl/_rels/workbook.xml.rels": f'<Relationships xmlns="{ns}package/2006/relationships">'
            f'<Relationship Id="rId1" Type="{rel}/worksheet" Target="worksheets/sheet1.xml"/></Relationships>',
            "xl/worksheets/sheet1.xml": f'<worksheet xmlns="{ns}spreadsheetml/2006/main"><sheetData>{list_}</sheetData></worksheet>'}
    os.makedirs(os.path.dirname(os.path.abspath(pot)), exist_ok=True)
    with zipfile.ZipFile(pot, "w", zipfile.ZIP_DEFLATED) as z:
        for k, v in deli.items():
            z.writestr(k, glava + v)
    return pot


def tabela(R, imena):
    """Result rows (handle -> {KEY: value}) as a sheet: name, handle, then every key (numbers as numbers)."""
    kljuci = list(dict.fromkeys(k for p in R.values() for k in p))
    return [["Ime", "Ročaj"] + kljuci] + [[imena.get(i, ""), i] + [stev(p.get(k), p.get(k)) for k in kljuci] for i, p in R.items()]


def popis(m, postavke):
    """The bill of quantities, ((item, unit), amount) summed per item, as a sheet where m["popis"]["xlsx"] asks; else ""."""
    pot = (m.get("popis") or {}).get("xlsx")
    if not pot:
        return ""
    vsote = {}
    for k, n in postavke:
        vsote[k] = vsote.get(k, 0) + n
    return xlsx(pot, "Popis", [["Postavka", "Enota", "Količina"]] + [[k, e, round(n, 2)] for (k, e), n in vsote.items()])


# --- oznake v situaciji ------------------------------------------------------

def oznaka(dxf, vir, sloj, kaj, za, sidro, vrstice, oz, kot=0.0):
    """One label block (VRSTA=OZNAKA, KAJ = JASEK/ODSEK/VOZLISCE/VOD, ZA = element handle) as
    OdmikiOznak and ZRNAPISI read it back: one visible attribute per chosen field (vrstice: [(key,
    text)]); a label the user moved keeps its offset from the element (x - sx, y - sy) and its angle."""
    if not vrstice:
        return
    merilo, pisava = stev(oz.get("merilo"), 500), stev(oz.get("pisava_mm"), 2.5)
    h = pisava * merilo / 1000
    o = (oz.get("odmiki") or {}).get(za)
    if o:
        x, y, kot = sidro[0] + o["x"] - o["sx"], sidro[1] + o["y"] - o["sy"], o.get("skot", 0.0)
    else:
        x, y = sidro[0] + h, sidro[1] + h
    blok = dxf.blok("ZR_OZNAKA_" + za)
    c, s, atributi = math.cos(math.radians(kot)), math.sin(math.radians(kot)), []
    for i, (kljuc, v) in enumerate(vrstice):
        dy = -i * 1.5 * h
        dxf.atdef(blok, 0.0, dy, h, v, kljuc)
        atributi.append((kljuc, v, x - dy * s, y + dy * c, h))
    dxf.vstavi(dxf.sloj(sloj), "ZR_OZNAKA_" + za, x, y, kot,
               {"VIR": vir, "VRSTA": "OZNAKA", "KAJ": kaj, "ZA": za, "SX": niz(sidro[0]), "SY": niz(sidro[1]),
                "SKOT": niz(kot), "MERILO": niz(merilo, 0), "PISAVA": niz(pisava)}, atributi)


def izbrana(oz, kljuc, privzeto):
    """Label fields chosen in the drawing (OznakeSituacije, keys of its Polja; none chosen draws
    none), else the defaults."""
    v = oz.get(kljuc)
    return [str(x).upper() for x in v] if isinstance(v, list) else privzeto


# --- vzdolzni profil ---------------------------------------------------------

def profil(pot, pr, vir, predpona, tocke, odseki, vrstice, naslov, sloj_cevi):
    """Draws a longitudinal profile. tocke: [{s, ime, teren, dno, vrh, vr{row: text}}],
    odseki: [{s0, s1, vr{row: text}}]; rows as the profile asks (its "vrstice", else all)."""
    dxf = Dxf()
    x0, y0 = pr["izhodisce"]
    mh, mv = stev(pr.get("merilo_h"), 1000), stev(pr.get("merilo_v"), 100)
    h, hn = stev(pr.get("pisava_mm"), 2.5) * mh / 1000, stev(pr.get("pisava_naslov_mm"), 3.5) * mh / 1000
    ze = [z for t in tocke for z in (t["teren"], t["dno"]) if z is not None]
    zr = pr.get("z_od") if pr.get("z_od") is not None else math.floor(min(ze)) - 1
    fy = mh / mv
    X = lambda s: x0 + s
    Y = lambda z: y0 + (z - zr) * fy
    xd = {"VIR": vir, "PROFIL": pr["id"]}
    L = lambda ime, b: dxf.sloj(predpona + ime, b)
    ter = [(X(t["s"]), Y(t["teren"])) for t in tocke if t["teren"] is not None]
    if len(ter) > 1:
        dxf.crta(L("-TEREN", 96), ter, xd)
    for k in ("dno", "vrh"):
        pts = [(X(t["s"]), Y(t[k])) for t in tocke if t[k] is not None]
        if len(pts) > 1:
            dxf.crta(dxf.sloj(sloj_cevi, 4 if sloj_cevi.endswith("M") else 25), pts, xd)
    for t in tocke:
        if t["dno"] is not None:
            dxf.crta(L("-JASKI", 1), [(X(t["s"]), Y(t["dno"])), (X(t["s"]), Y(t["teren"] if t["teren"] is not None else t["vrh"]))], xd)
        dxf.crta(L("-ORDINATE", 1), [(X(t["s"]), y0), (X(t["s"]), y0 - 3 * h * (len(vrstice) + 1))], xd)
    vrh = max([Y(z) for z in ze] + [y0]) + 2 * h
    for k in pr.get("krizanja") or []:
        dxf.crta(L("-KOTE", 253), [(X(k["s"]), y0), (X(k["s"]), vrh)], xd, barva=int(k.get("barva") or 7))
        dxf.tekst(L("-KOTE", 253), X(k["s"]) - 0.3 * h, vrh, h, k.get("napis", ""), 90.0, xd)
    dxf.tekst(L("-KOTE", 253), x0, vrh + 3 * h, hn, naslov, xd=xd)
    dxf.tekst(L("-KOTE", 253), x0 - 30 * h, y0 + h, h, "Primerjalna kota " + niz(zr, 2), xd=xd)
    for i, (kljuc, ime) in enumerate(vrstice):
        y = y0 - 3 * h * (i + 1)
        dxf.crta(L("-KOTE", 253), [(x0 - 30 * h, y), (X(tocke[-1]["s"]), y)], xd)
        dxf.tekst(L("-KOTE", 253), x0 - 29 * h, y + h, h, ime, xd=xd)
        for t in tocke:
            if t["vr"].get(kljuc):
                dxf.tekst(L("-KOTE", 253), X(t["s"]) + 0.4 * h, y + 0.5 * h, h, t["vr"][kljuc], 90.0, xd)
        for o in odseki:
            if o["vr"].get(kljuc):
                dxf.tekst(L("-KOTE", 253), X((o["s0"] + o["s1"]) / 2), y + h, h, o["vr"][kljuc], xd=xd, sredina=True)
        if kljuc == "PARCELE":
            for p in pr.get("parcele") or []:
                dxf.crta(L("-KOTE", 253), [(X(p["od"]), y), (X(p["od"]), y + 2 * h)], xd)
                dxf.tekst(L("-KOTE", 253), X((p["od"] + p["do"]) / 2), y + h, h, p.get("stevilka", ""), xd=xd, sredina=True)
    dxf.tocka(L("", 1), x0, y0, {**xd, "VRSTA": "PROFIL", "OD": pr.get("od", ""), "DO": pr.get("do", ""),
                                  "X": niz(x0), "Y": niz(y0), "MH": niz(mh), "MV": niz(mv),
                                  "PISAVA": niz(stev(pr.get("pisava_mm"), 2.5)), "PISAVA_N": niz(stev(pr.get("pisava_naslov_mm"), 3.5)),
                                  "PISAVA_K": niz(pr.get("pisava_kote_mm")), "Z_OD": niz(pr.get("z_od")), "Z_DO": niz(pr.get("z_do")),
                                  "VRSTICE": (",".join(pr["vrstice"]) or "-") if pr.get("vrstice") is not None else ""})
    dxf.shrani(pot)
