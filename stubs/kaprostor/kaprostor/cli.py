"""Stand-in for the product's Python tools: the one entry point, `python -m kaprostor.cli ARGS`.
Each subcommand reads what the plug-in writes and writes what it reads back. Parts that need a
server (licence server, CLSS, GURS/ARSO/DRSV, cadastral lists) answer as an unreachable service."""
import datetime
import json
import os
import sys

from .skupno import CLSS, Teren, moznosti, napredek, niz, pisi, pisi_besedilo, sporocilo_ob

LICENCA = "Licencni streznik ni dosegljiv (nadomestek orodij nima povezave); licence ni mogoce potrditi."
STORITEV = "Streznik {} ni dosegljiv (nadomestek orodij nima povezave)."


def visine(poz, opc):
    """--visine POINTS OUT: heights of the profile points ("X Y" lines) from the survey points;
    with --teren-profil PAS also the survey points within the band as "+ index fraction height"."""
    teren = Teren(opc)
    sporocilo = sporocilo_ob(poz[1])
    if not teren.tocke:
        pisi_besedilo(sporocilo, CLSS)
        print(CLSS)
        return 1
    with open(poz[0], encoding="utf-8-sig") as f:
        tocke = [tuple(map(float, v.split()[:2])) for v in f if len(v.split()) >= 2]
    napredek(1, 2, "Visine iz geodetskega posnetka")
    vrstice = [niz(teren.visina(x, y), 3) for x, y in tocke]
    if teren.profil == "PAS":
        for i, (a, b) in enumerate(zip(tocke, tocke[1:])):
            l2 = (b[0] - a[0]) ** 2 + (b[1] - a[1]) ** 2
            lomne = []
            for x, y, z in teren.tocke:
                u = ((x - a[0]) * (b[0] - a[0]) + (y - a[1]) * (b[1] - a[1])) / l2 if l2 else -1
                if 0 < u < 1 and abs((x - a[0]) * (b[1] - a[1]) - (y - a[1]) * (b[0] - a[0])) / l2 ** 0.5 <= teren.pas:
                    lomne.append((u, z))
            vrstice += [f"+ {i} {niz(u, 4)} {niz(z, 3)}" for u, z in sorted(lomne)]
    with open(poz[1], "w", encoding="utf-8") as f:
        f.write("\n".join(vrstice) + "\n")
    besedilo = f"Teren iz geodetskega posnetka {teren.ime}: {len(teren.tocke)} tock, nacin {teren.nacin}."
    pisi_besedilo(sporocilo, besedilo)
    napredek(2, 2, "Zapisano")
    print(besedilo)
    return 0


def stanje(poz, opc):
    """--stanje-storitev: every service group is unreachable here."""
    mapa = os.environ.get("APPDATA") or os.environ.get("XDG_CONFIG_HOME") or os.path.join(os.path.expanduser("~"), ".config")
    cas = datetime.datetime.now().strftime("%Y-%m-%dT%H:%M:%S")
    pisi(os.path.join(mapa, "GALTALIO", "stanje_storitev.json"),
         {s: {"stanje": "ne", "opis": STORITEV.format(s), "cas": cas, "vir": "preverjanje"} for s in ("GURS", "ARSO", "DRSV")})
    print("GURS, ARSO, DRSV: niso dosegljivi.")
    return 1


def oblika_parcel(poz, opc):
    if isinstance(opc.get("--izhod"), str):
        pisi(opc["--izhod"], {"napaka": STORITEV.format("GURS")})
    print(STORITEV.format("GURS"))
    return 1


def ko_seznam(poz, opc):
    print(STORITEV.format("GURS") + " Seznam katastrskih obcin (kaprostor/ko.json) ostane, kot je.")
    return 1


def zeton(poz, opc):
    print(LICENCA)
    return 1


def preizkus(poz, opc):
    print(json.dumps({"ok": False, "id": 0, "sporocilo": LICENCA}, ensure_ascii=False))
    return 1


def sprosti(poz, opc):
    print("Naprave ni bilo mogoce sprostiti. " + LICENCA)
    return 1


def _kanal(poz, opc):
    from . import kanal
    return kanal.racun(poz, opc)


def _kanal_mreza(poz, opc):
    from . import kanal
    return kanal.mreza(poz, opc)


def _vodovod(poz, opc):
    from . import vodovod
    return vodovod.racun(poz, opc)


def _hidro(poz, opc):
    from . import hidro
    return hidro.cn(poz, opc)


def _kolizije(poz, opc):
    from . import omrezja
    return omrezja.kolizije(poz, opc)


def _izvoz(poz, opc):
    from . import omrezja
    return omrezja.izvoz(poz, opc)


UKAZI = {"--kanal": _kanal, "--kanal-mreza": _kanal_mreza, "--vodovod": _vodovod, "--visine": visine,
         "--hidro-cn": _hidro, "--kolizije": _kolizije, "--izvoz-omrezja": _izvoz, "--stanje-storitev": stanje,
         "--ko-seznam": ko_seznam, "--oblika-parcel": oblika_parcel, "--zeton": zeton,
         "--preizkus-zacni": preizkus, "--preizkus-potrdi": preizkus, "--sprosti-napravo": sprosti}


def main(argv):
    if not argv or argv[0] not in UKAZI:
        print("Neznan ukaz: " + (argv[0] if argv else "(brez)") + ". Ukazi: " + ", ".join(UKAZI))
        return 2
    poz, opc = moznosti(argv[1:])
    return UKAZI[argv[0]](poz, opc)


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
