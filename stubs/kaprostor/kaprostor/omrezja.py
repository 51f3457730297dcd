"""Stand-in for the product's Python tools: collisions and clearances of the networks
(--kolizije IN OUT) and the GIS export (--izvoz-omrezja IN DIR: one GeoPackage and a shapefile
per layer, D96/TM EPSG:3794), from what UkaziOmrezja.cs writes."""
import datetime
import os
import sqlite3
import struct

from .skupno import Dxf, beri, napredek, niz, pisi, presecisce, projekcija, razdalja, stev, xlsx

MIN_VISINSKI = 0.3      # m, najmanjsi navpicni odmik v krizanju
MIN_VZPOREDNI = 1.0     # m, najmanjsi vodoravni odmik vzporednih vodov
RAVNI = {"NAPAKA": 1, "OPOZORILO": 30, "OBVESTILO": 3}
D96TM = ('PROJCS["Slovenia_1996_Slovene_National_Grid",GEOGCS["GCS_Slovenia_1996",DATUM["D_Slovenia_Geodetic_Datum_1996",'
         'SPHEROID["GRS_1980",6378137.0,298.257222101]],PRIMEM["Greenwich",0.0],UNIT["Degree",0.0174532925199433]],'
         'PROJECTION["Transverse_Mercator"],PARAMETER["False_Easting",500000.0],PARAMETER["False_Northing",-5000000.0],'
         'PARAMETER["Central_Meridian",15.0],PARAMETER["Scale_Factor",0.9999],PARAMETER["Latitude_Of_Origin",0.0],UNIT["Meter",1.0]]')
WGS84 = ('GEOGCS["WGS 84",DATUM["WGS_1984",SPHEROID["WGS 84",6378137,298.257223563,AUTHORITY["EPSG","7030"]],AUTHORITY["EPSG","6326"]],'
         'PRIMEM["Greenwich",0,AUTHORITY["EPSG","8901"]],UNIT["degree",0.0174532925199433,AUTHORITY["EPSG","9122"]],AUTHORITY["EPSG","4326"]]')


def _visina(e, s):
    """Outer bottom and top of a pipe at station s, or None when its levels are unknown."""
    L = e["_L"] or 1
    if "kd_zac" in e:
        a, b = stev(e.get("kd_zac")), stev(e.get("kd_kon"))
        if a is None or b is None:
            return None
        dno = a + (b - a) * s / L - stev(e.get("stena"), 0)
        return dno, dno + stev(e.get("d_zun"), 0)
    a, b = stev(e.get("z_od")), stev(e.get("z_do"))
    if a is None or b is None:
        return None
    z, d = a + (b - a) * s / L, stev(e.get("d_zun"), 0)
    return z - d / 2, z + d / 2


def _kriza(t1, t2):
    for i, (a, b) in enumerate(zip(t1, t1[1:])):
        for c, d in zip(t2, t2[1:]):
            p = presecisce(a, b, c, d)
            if p:
                yield p[0]


def kolizije(poz, opc):
    m = beri(poz[0])
    vodi = [dict(e, _vrsta="kanal") for e in m.get("kanal", [])] + [dict(e, _vrsta="vodovod") for e in m.get("vodovod", [])]
    for e in vodi:
        e["tocke"] = [tuple(t) for t in e["tocke"]]
        e["_L"] = sum(razdalja(a, b) for a, b in zip(e["tocke"], e["tocke"][1:]))
    najdbe = []
    dodaj = lambda raven, besedilo, p: najdbe.append((raven, besedilo, p))
    napredek(1, 3, "Krizanja vodov")
    for i, e in enumerate(vodi):
        for f in vodi[i + 1:]:
            skupni = {e["tocke"][0], e["tocke"][-1]} & {f["tocke"][0], f["tocke"][-1]}
            krizanja = [p for p in _kriza(e["tocke"], f["tocke"]) if not any(razdalja(p, s) < 0.05 for s in skupni)]
            ime = f"{e['ime']} / {f['ime']}"
            for p in krizanja:
                ve, vf = _visina(e, projekcija(e["tocke"], p)[1]), _visina(f, projekcija(f["tocke"], p)[1])
                if ve is None or vf is None:
                    dodaj("OBVESTILO", f"Krizanje {ime}: visine niso izracunane, odmik ni preverjen.", p)
                    continue
                odmik = max(ve[0] - vf[1], vf[0] - ve[1])
                if odmik < 0:
                    dodaj("NAPAKA", f"Kolizija {ime}: cevi se prekrivata za {niz(-odmik, 2)} m.", p)
                elif odmik < MIN_VISINSKI:
                    dodaj("OPOZORILO", f"Krizanje {ime}: navpicni odmik {niz(odmik, 2)} m je manjsi od {niz(MIN_VISINSKI, 2)} m.", p)
                else:
                    dodaj("OBVESTILO", f"Krizanje {ime}: navpicni odmik {niz(odmik, 2)} m.", p)
                if {e["_vrsta"], f["_vrsta"]} == {"kanal", "vodovod"}:
                    vv, vk = (ve, vf) if e["_vrsta"] == "vodovod" else (vf, ve)
                    if vv[1] < vk[0]:
                        dodaj("OPOZORILO", f"Krizanje {ime}: vodovod poteka pod kanalom.", p)
            if not krizanja and e["_vrsta"] != f["_vrsta"]:
                d, p = min([(projekcija(f["tocke"], t)[0], t) for t in e["tocke"]] + [(projekcija(e["tocke"], t)[0], t) for t in f["tocke"]],
                           key=lambda x: x[0])
                if d < MIN_VZPOREDNI:
                    dodaj("OPOZORILO", f"{ime}: vodoravni odmik {niz(d, 2)} m je manjsi od {niz(MIN_VZPOREDNI, 1)} m.", p)
    napredek(2, 3, "GJI in stavbe")
    for e in vodi:
        for g in m.get("gji", []):
            for p in _kriza(e["tocke"], [tuple(t) for t in g["tocke"]]):
                dodaj("OBVESTILO", f"Krizanje {e['ime']} z {g['vrsta']}: visina GJI ni znana.", p)
        for s in m.get("stavbe", []):
            obroc = [tuple(t) for t in s["tocke"]]
            pod = list(_kriza(e["tocke"], obroc)) + [t for t in e["tocke"] if _znotraj(t, obroc)]
            if pod:
                dodaj("OPOZORILO", f"{e['ime']} poteka pod stavbo.", pod[0])
    dxf = Dxf()
    r = stev(m.get("merilo"), 500) * 2.5 / 1000
    izid = []
    for k, (raven, besedilo, p) in enumerate(najdbe, 1):
        izid.append({"oznaka": f"K{k}", "raven": raven, "besedilo": besedilo, "clen": ""})
        dxf.krog(dxf.sloj("ZR-KOLIZIJE", 1), p[0], p[1], r, barva=RAVNI[raven])
        dxf.tekst("ZR-KOLIZIJE", p[0] + r, p[1] + r, r, f"K{k}", barva=RAVNI[raven])
    if m.get("dxf") and najdbe:
        dxf.shrani(m["dxf"])
    pisi(poz[1], {"kolizije": izid, "xlsx": xlsx(m["xlsx"], "Kolizije", [["Oznaka", "Raven", "Besedilo", "Člen"]]
                                                 + [[k["oznaka"], k["raven"], k["besedilo"], k["clen"]] for k in izid]) if m.get("xlsx") else ""})
    napredek(3, 3, "Zapisano")
    print(f"Kolizije: {len(izid)} ugotovitev.")
    return 0


def _znotraj(p, obroc):
    x, y, noter = p[0], p[1], False
    for (x1, y1), (x2, y2) in zip(obroc, obroc[1:]):
        if (y1 > y) != (y2 > y) and x < x1 + (y - y1) * (x2 - x1) / (y2 - y1):
            noter = not noter
    return noter


def izvoz(poz, opc):
    m = beri(poz[0])
    mapa = poz[1]
    os.makedirs(mapa, exist_ok=True)
    sloji = [s for s in m.get("sloji", []) if s.get("elementi")]
    gpkg = os.path.join(mapa, (m.get("ime") or "omrezje") + ".gpkg")
    if os.path.exists(gpkg):
        os.remove(gpkg)
    db = sqlite3.connect(gpkg)
    db.executescript("""PRAGMA application_id = 1196444487; PRAGMA user_version = 10300;
        CREATE TABLE gpkg_spatial_ref_sys (srs_name TEXT NOT NULL, srs_id INTEGER PRIMARY KEY, organization TEXT NOT NULL,
            organization_coordsys_id INTEGER NOT NULL, definition TEXT NOT NULL, description TEXT);
        CREATE TABLE gpkg_contents (table_name TEXT NOT NULL PRIMARY KEY, data_type TEXT NOT NULL, identifier TEXT UNIQUE,
            description TEXT DEFAULT '', last_change DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ','now')),
            min_x DOUBLE, min_y DOUBLE, max_x DOUBLE, max_y DOUBLE, srs_id INTEGER);
        CREATE TABLE gpkg_geometry_columns (table_name TEXT NOT NULL, column_name TEXT NOT NULL, geometry_type_name TEXT NOT NULL,
            srs_id INTEGER NOT NULL, z TINYINT NOT NULL, m TINYINT NOT NULL, PRIMARY KEY (table_name, column_name));""")
    db.executemany("INSERT INTO gpkg_spatial_ref_sys VALUES (?,?,?,?,?,?)",
                   [("Undefined cartesian SRS", -1, "NONE", -1, "undefined", ""), ("Undefined geographic SRS", 0, "NONE", 0, "undefined", ""),
                    ("WGS 84 geodetic", 4326, "EPSG", 4326, WGS84, "longitude/latitude coordinates in decimal degrees on the WGS 84 spheroid"),
                    ("Slovenia 1996 / Slovene National Grid", 3794, "EPSG", 3794, D96TM, "D96/TM")])
    for k, s in enumerate(sloji, 1):
        napredek(k, len(sloji), "Sloj " + s["ime"])
        polja = sorted({a for e in s["elementi"] for a in e.get("atributi", {})})
        tocka = s["geom"] == "POINT"
        xs = [t[0] for e in s["elementi"] for t in e["tocke"]]
        ys = [t[1] for e in s["elementi"] for t in e["tocke"]]
        db.execute(f'CREATE TABLE "{s["ime"]}" (fid INTEGER PRIMARY KEY AUTOINCREMENT, geom {s["geom"]}, rocaj TEXT'
                   + "".join(f', "{p}" TEXT' for p in polja) + ")")
        db.execute("INSERT INTO gpkg_contents (table_name, data_type, identifier, min_x, min_y, max_x, max_y, srs_id) VALUES (?,?,?,?,?,?,?,3794)",
                   (s["ime"], "features", s["ime"], min(xs), min(ys), max(xs), max(ys)))
        db.execute("INSERT INTO gpkg_geometry_columns VALUES (?, 'geom', ?, 3794, 0, 0)", (s["ime"], s["geom"]))
        for e in s["elementi"]:
            t = e["tocke"][:1] if tocka else e["tocke"]
            wkb = struct.pack("<BI", 1, 1) + struct.pack("<2d", *t[0]) if tocka else \
                struct.pack("<BII", 1, 2, len(t)) + b"".join(struct.pack("<2d", *p) for p in t)
            db.execute(f'INSERT INTO "{s["ime"]}" (geom, rocaj' + "".join(f', "{p}"' for p in polja) + ") VALUES (?,?" + ",?" * len(polja) + ")",
                       [b"GP\x00\x01" + struct.pack("<i", 3794) + wkb, e["id"]] + [e.get("atributi", {}).get(p) for p in polja])
        shp(os.path.join(mapa, s["ime"]), s["elementi"], tocka, ["ROCAJ"] + polja)
    db.commit()
    db.close()
    print(f"Izvozeno: {len(sloji)} slojev v {gpkg} in SHP po slojih.")
    return 0


def shp(pot, elementi, tocka, polja):
    """One shapefile (.shp, .shx, .dbf, .prj, .cpg) of points or polylines with text attributes."""
    zapisi = []
    for e in elementi:
        t = e["tocke"][:1] if tocka else e["tocke"]
        xs, ys = [p[0] for p in t], [p[1] for p in t]
        zapisi.append(struct.pack("<i2d", 1, *t[0]) if tocka else
                      struct.pack("<i4d2ii", 3, min(xs), min(ys), max(xs), max(ys), 1, len(t), 0) + b"".join(struct.pack("<2d", *p) for p in t))
    vse = [p for e in elementi for p in (e["tocke"][:1] if tocka else e["tocke"])]
    okvir = (min(p[0] for p in vse), min(p[1] for p in vse), max(p[0] for p in vse), max(p[1] for p in vse))
    glava = lambda dolzina: struct.pack(">7i", 9994, 0, 0, 0, 0, 0, dolzina) + struct.pack("<2i4d4d", 1000, 1 if tocka else 3, *okvir, 0, 0, 0, 0)
    telo, kazalo, odmik = b"", b"", 50
    for i, z in enumerate(zapisi, 1):
        telo += struct.pack(">2i", i, len(z) // 2) + z
        kazalo += struct.pack(">2i", odmik, len(z) // 2)
        odmik += 4 + len(z) // 2
    with open(pot + ".shp", "wb") as f:
        f.write(glava(50 + len(telo) // 2) + telo)
    with open(pot + ".shx", "wb") as f:
        f.write(glava(50 + len(kazalo) // 2) + kazalo)
    imena, vrednosti = [], []
    for p in polja:
        ime = p[:10].upper()
        while ime in imena:
            ime = ime[:8] + f"{len(imena):02d}"
        imena.append(ime)
    for e in elementi:
        a = dict(e.get("atributi", {}), ROCAJ=e["id"])
        vrednosti.append([str(a.get(p) or "").encode("utf-8")[:254] for p in polja])
    dolzine = [max([1] + [len(v[i]) for v in vrednosti]) for i in range(len(polja))]
    d = datetime.date.today()
    with open(pot + ".dbf", "wb") as f:
        f.write(struct.pack("<4BIHH20x", 3, d.year - 1900, d.month, d.day, len(elementi), 33 + 32 * len(polja), 1 + sum(dolzine)))
        for ime, n in zip(imena, dolzine):
            f.write(struct.pack("<11sc4xBB14x", ime.encode("ascii", "replace"), b"C", n, 0))
        f.write(b"\r")
        for v in vrednosti:
            f.write(b" " + b"".join(x.ljust(n) for x, n in zip(v, dolzine)))
        f.write(b"\x1a")
    with open(pot + ".prj", "w") as f:
        f.write(D96TM)
    with open(pot + ".cpg", "w") as f:
        f.write("UTF-8")
