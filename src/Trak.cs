/*
 * Builds and maintains the GALTALIO tab on the AutoCAD ribbon, whose buttons each pass a command
 * string to one shared handler. Namesti either builds the tab at once or waits for the ribbon to
 * initialize. It also watches the WSCURRENT system variable, so a workspace switch that leaves the
 * tab missing brings it back. Zgradi adds fixed panels plus module panels chosen by
 * Licenca.ImaModul, and returns early when a tab with the same id already exists, so repeated
 * calls add nothing. OsveziModule later swaps only the module panels in place, finding them
 * through the ids that Plosca and the module builders put on them.
 */
using System;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

namespace Galtalio
{
    /// <summary>
    /// Zaviheški trak z orisi sloja. Analizni ukazi so v redu Analiza,
    /// vsak modul (hecras, kanal, hidro, vodovod) dobi svojo plosco desno
    /// od nje, vedno po redu Uvoz, Palete, Analiza, moduli, ostalo.
    /// </summary>
    public static class Trak
    {
        /// <summary>
        /// Id of the whole tab. Zgradi and OsveziModule look the tab up by this value, which is
        /// what keeps a second build from adding a duplicate tab.
        /// </summary>
        private const        string Oznaka     = "GALTALIO_ZAVIHEK";
        /// <summary>
        /// Ids of the four module panels. Each is set both on the panel source and, through Plosca,
        /// on the panel, so JeModul can recognize a module panel whichever of the two carries it.
        /// </summary>
        private const string OznakaHecRas   = "GALTALIO_HECRAS";
        private const string OznakaKanal    = "GALTALIO_KANAL";
        private const string OznakaHecHms   = "GALTALIO_HECHMS";
        private const string OznakaVodovod  = "GALTALIO_VODOVOD";
        /// <summary>
        /// One handler instance shared by every button. The buttons differ only in the
        /// CommandParameter string they hand to it.
        /// </summary>
        private static readonly UkazTraku Rocaj = new UkazTraku();
        /// <summary>
        /// Set once the SystemVariableChanged handler is attached, so calling Namesti again does
        /// not attach it a second time.
        /// </summary>
        private static bool _poslusamo;

        /// <summary>
        /// Entry point for installing the tab. It may be called more than once, since Zgradi skips
        /// work when the tab exists and the variable listener is guarded by _poslusamo.
        /// </summary>
        public static void Namesti()
        {
            // If the ribbon already exists, the tab is built immediately; otherwise building waits
            // for ObTraku.
            if (ComponentManager.Ribbon != null)
            {
                Zgradi();
            }
            else
            {
                // The ribbon is not created yet, so building is deferred to ObTraku, which runs
                // when the component manager reports an initialized item.
                ComponentManager.ItemInitialized += ObTraku;
            }
            if (!_poslusamo)
            {
                // The listener is attached whether the tab was built now or deferred, and stays
                // attached for the rest of the session.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += ObSpremenljivki;
                _poslusamo = true;
            }
        }

        /// <summary>
        /// ItemInitialized can fire while Ribbon is still null. Such events are ignored, and the
        /// handler stays attached until the ribbon appears.
        /// </summary>
        private static void ObTraku(object sender, RibbonItemEventArgs e)
        {
            if (ComponentManager.Ribbon == null)
            {
                return;
            }
            // Detached before building, so this event leads to at most one build. Later builds
            // come from Namesti or the workspace listener.
            ComponentManager.ItemInitialized -= ObTraku;
            Zgradi();
        }

        private static void ObSpremenljivki(object sender, Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventArgs e)
        {
            // Only a change of the current workspace triggers a rebuild. Because Zgradi returns
            // while the tab is still found, this only adds the tab back when the new workspace's
            // ribbon no longer has it.
            if (string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase))
            {
                Zgradi();
            }
        }

        /// <summary>
        /// The panel order here is the order the user sees. Module panels sit between Analiza and
        /// Služnost, the same slot OsveziModule recomputes later.
        /// </summary>
        private static void Zgradi()
        {
            try
            {
                // Checked again here because ObSpremenljivki can call this at any time a workspace
                // changes, not only after initialization.
                RibbonControl ribbon = ComponentManager.Ribbon;
                if (ribbon == null)
                {
                    return;
                }
                // An existing tab with this id means a build already happened. Returning keeps the
                // method idempotent for Namesti, ObTraku and ObSpremenljivki alike.
                if (ribbon.FindTab(Oznaka) != null)
                {
                    return;
                }
                RibbonTab zavihek = new RibbonTab { Title = "GALTALIO", Id = Oznaka };
                zavihek.Panels.Add(PloscaUvoz());
                zavihek.Panels.Add(PloscaPalete());
                zavihek.Panels.Add(PloscaAnalize());
                // Each module panel is added only if the licence reports that module. The order
                // hecras, kanal, hidro, vodovod matches the insert order used in OsveziModule.
                if (Licenca.ImaModul("hecras"))
                {
                    zavihek.Panels.Add(PloscaHecRas());
                }
                if (Licenca.ImaModul("kanal"))
                {
                    zavihek.Panels.Add(PloscaKanal());
                }
                if (Licenca.ImaModul("hidro"))
                {
                    zavihek.Panels.Add(PloscaHecHms());
                }
                if (Licenca.ImaModul("vodovod"))
                {
                    zavihek.Panels.Add(PloscaVodovod());
                }
                // These three panels are added regardless of licence and always follow the module
                // panels.
                zavihek.Panels.Add(PloscaSluznosti());
                zavihek.Panels.Add(PloscaNacrta());
                zavihek.Panels.Add(PloscaRacuna());
                // The tab is attached to the ribbon only after all its panels are in place.
                ribbon.Tabs.Add(zavihek);
            }
            catch
            {
                // Zaviheka ni nujno: ukazi delujejo naprej iz ukazne vrstice.
            }
        }

        /// <summary>Plošča z uvoznimi ukazi.</summary>
        private static RibbonPanel PloscaUvoz()
        {
            // Five large import buttons, then a separator, then a column of two small buttons
            // stacked by Dodaj.
            RibbonPanelSource vir = new RibbonPanelSource { Title = "Uvoz" };
            // Velik takes label, command string, icon path and tooltip in that order. Every
            // command string here starts with an underscore and ends with a space, and is passed
            // unchanged to Rocaj.
            vir.Items.Add(Velik("Parcela", "_ZRUVOZ ", "F M3 7 L13 3 L21 8 L19 20 L5 19 Z | X1.6 M13 3 L12 12 L19 20 M12 12 L5 19",
                "Odpre okno za uvoz po katastrski obcini in parcelni stevilki.\nSloje izberes s kljukicami; izbira se ohrani do naslednjic.\nIsto brez okna opravi ukaz GALTALIO."));
            vir.Items.Add(Velik("Območje", "_ZROBMOCJE ", "S2.6 M3 8 V3 H8 M16 3 H21 V8 M21 16 V21 H16 M8 21 H3 V16 | F M9 9 H15 V15 H9 Z",
                "Vse, kar je v risbi prizgano, uvozi se na obmocju,\nki ga pokazes z dvema vogaloma. Slojev ni treba nastevati."));
            vir.Items.Add(Velik("Ortofoto", "_ZRORTOFOTO ", "S2 M3.5 5 H20.5 V19 H3.5 Z | F M3.5 19 V15.5 L8.5 10.5 L12.5 14.5 L16 11.5 L20.5 15.5 V19 Z | F M14.1 8.3 A1.9 1.9 0 1 0 17.9 8.3 A1.9 1.9 0 1 0 14.1 8.3 Z",
                "Pripne ortofoto ARSO na obmocju, ki ga pokazes z dvema vogaloma,\nin ga postavi v ozadje."));
            // The doubled backslash is a C# escape, so the tooltip shows a single backslash in the
            // folder name.
            vir.Items.Add(Velik("POF", "_ZRPOF ", "S2 M3.5 5 H20.5 V19 H3.5 Z | F M3.5 19 V15.5 L8.5 10.5 L12.5 14.5 L16 11.5 L20.5 15.5 V19 Z | O M0.1 6 A5.9 5.9 0 1 0 11.9 6 A5.9 5.9 0 1 0 0.1 6 Z | F M1 6 A5 5 0 1 0 11 6 A5 5 0 1 0 1 6 Z | X1.6 M6 3.5 V8.5 M3.5 6 H8.5",
                "Pripne visokolocljivostni ortofoto (POF) iz mape podatki\\pof\nna obmocju, ki ga pokazes z dvema vogaloma. Ploscice prenesi\ns clss.si; imena datotek niso pomembna."));
            vir.Items.Add(Velik("Teren", "_ZRTEREN ", "F M2 21.5 V16 C6 10 9 17 13 11 C16 6.5 19 8 22 4.5 V21.5 Z | X1.6 M2 19 C6 14.5 9 20.5 13 15.5 C16 12 19 13 22 10",
                "Plastnice in kote terena iz laserskega skeniranja (CLSS, DMR)\nna obmocju, ki ga pokazes z dvema vogaloma. Ekvidistanco in\ngostoto kot izberes v oknu."));
            // Separates the large buttons from the small column that follows.
            vir.Items.Add(new RibbonSeparator());

            // A row panel holds the small buttons. Dodaj puts a row break between them so they
            // stack in rows instead of lying side by side.
            RibbonRowPanel stolpec = new RibbonRowPanel();
            Dodaj(stolpec, Majhen("Osveži paleto", "_ZROSVEZI ", "S2.6 M19.5 12 A7.5 7.5 0 1 1 16 5.6 | F M21.5 2 V9.5 H14 Z",
                "Ponovno prebere sloje in podatke v paleti."));
            Dodaj(stolpec, Majhen("Briši uvoz", "_ZRBRISI ", "F M3.5 5.5 H20.5 V8.5 H3.5 Z M9 5.5 V3 H15 V5.5 Z | F M5.5 10 H18.5 L17.3 21.5 H6.7 Z | X1.6 M10 12.5 V19 M14 12.5 V19",
                "Izbrise vse uvozene entitete (KAT-*, GJI-*, VODE-*, NRP*, ZR-*, DOF, POF)."));
            // The whole column is one item of the panel source, placed after the separator.
            vir.Items.Add(stolpec);
            return new RibbonPanel { Source = vir };
        }

        private static RibbonPanel PloscaPalete()
        {
            // One large button followed by a column of three small ones, with no separator between
            // them.
            RibbonPanelSource vir = new RibbonPanelSource { Title = "Palete" };
            vir.Items.Add(Velik("Paleta", "_ZRPALETA ", "F M3 3 H21 V21 H3 Z | X1.6 M3 12.5 H21 | X1.8 M6 7.5 H13 M6 17 H13",
                "Sloji zgoraj, podatki spodaj, vmes premicna locnica."));
            RibbonRowPanel stolpec = new RibbonRowPanel();
            Dodaj(stolpec, Majhen("Ločeno", "_ZRLOCENO ", "F M3 3 H10.5 V21 H3 Z M13.5 5 H21 V15.5 H13.5 Z",
                "Sloji ob strani, podatki v svojem oknu."));
            Dodaj(stolpec, Majhen("Sloji", "_ZRSLOJI ", "F M12 2.5 L21.5 7.8 L12 13 L2.5 7.8 Z | S2.3 M3 12 L12 17 L21 12 M3 16.5 L12 21.5 L21 16.5",
                "Samo paleta slojev."));
            Dodaj(stolpec, Majhen("Podatki", "_ZRPODATKIOKNO ", "F M3 3 H21 V21 H3 Z | X1.8 M7 8 H17 M7 12 H17 M7 16 H13",
                "Samo okno s podatki."));
            vir.Items.Add(stolpec);
            return new RibbonPanel { Source = vir };
        }

        private static RibbonPanel PloscaAnalize()
        {
            // The title "Analiza" is what OsveziModule searches for to place module panels. If no
            // panel has this title, the modules fall back to index 3.
            RibbonPanelSource vir = new RibbonPanelSource { Title = "Analiza" };
            vir.Items.Add(Velik("Presečišča", "_ZRTRASA ", "F M3 21 V18 L9 12 L14 15 L21 6 V21 Z | S2 M18 3.5 H22 M20 1.5 V5.5 | X1.4 M9 12 V21",
                "Izberi traso in sirino sluznostnega pasu.\nIzpise dolzino po posamezni parceli in povrsino sluznosti,\ntabelo vstavi v risbo in zapise preglednico xlsx."));
            vir.Items.Add(Velik("Geodet", "_ZRGEODET ", "F M12 9.5 L8 3 H16 Z | S2 M2 11.5 H22 | F M5 14 H19 V21.5 H5 Z | X1.5 M9 17.8 H15",
                "Teren iz geodetskega posnetka: klik na eno tocko (blok) prebere\nvse bloke z istim imenom in koto iz atributa. Za profile, precne\nprofile, kanal in vodovod izberes CLSS ali mrezo tock ter\ninterpolacijo (linearno TIN ali najblizja tocka)."));
            vir.Items.Add(Velik("Profil", "_ZRPROFIL ", "F M3 21 V14 L8 10.5 L13 12 L20.5 6.5 V21 Z | S2 M2 3 V21 | X1.4 M3 17.5 H21",
                "Izberi traso in pokazi stacionaze; iz lidarskih podatkov\nnarise vzdolzni profil terena s tabelo NAZIV, STACIONAZA,\nKOTA TERENA in DOLZINA."));
            vir.Items.Add(Velik("Križanja", "_ZRKRIZANJA ", "S2.2 M2 16 C7 16 8 5 13 5 C18 5 19 16 22 16 | S2.2 M8 2 V22 M16 2 V22 | O M4.7 10.4 A3.3 3.3 0 1 0 11.3 10.4 A3.3 3.3 0 1 0 4.7 10.4 Z M12.7 7.2 A3.3 3.3 0 1 0 19.3 7.2 A3.3 3.3 0 1 0 12.7 7.2 Z | F M5.4 10.4 A2.6 2.6 0 1 0 10.6 10.4 A2.6 2.6 0 1 0 5.4 10.4 Z M13.4 7.2 A2.6 2.6 0 1 0 18.6 7.2 A2.6 2.6 0 1 0 13.4 7.2 Z",
                "Izberi traso; poisce, kje seka uvozene vode GJI in vodotoke,\nin naredi preglednico s stacionažami, vrsto voda in kotom\nkrizanja. V profil jih vrise ze ukaz ZRPROFIL."));
            vir.Items.Add(Velik("Odmiki", "_ZRODMIKI ", "F M3.5 6 H14 V20.5 H3.5 Z | S2 M18.5 6 V20.5 M16 6 H21 M16 20.5 H21 | X1.6 M7 10 H10.5 M7 14 H10.5",
                "Izberi objekt; izmeri najmanjsi odmik do vsake parcelne meje\nv dosegu, odmike narise v risbo in naredi preglednico."));
            vir.Items.Add(Velik("Prečni profili", "_ZRPRECNI ", "F M2 8 L8 12 L12 13 L16 11.5 L22 7 V16 H2 Z | X1.5 M12 10.5 V16 | S1.6 M12 2.5 V5 M12 7 V9.5 | S1.6 M2 19.5 H22",
                "Izberi os ceste; na vsakih N m naredi profil pravokotno na os,\nL m levo in D m desno, teren iz lidarja. Profile lahko s klikom\ndodas ali odstranis; izrise list profilov s tabelo kot."));
            vir.Items.Add(Velik("Zemljevid", "_ZRZEMLJEVID ", "F M2 5.5 L8 3.5 L16 5.5 L22 3.5 V18.5 L16 20.5 L8 18.5 L2 20.5 Z | X1.4 M8 3.5 V18.5 M16 5.5 V20.5 | O M12 4.6 C9.1 4.6 7.2 6.7 7.2 9.3 C7.2 12.7 12 17.6 12 17.6 C12 17.6 16.8 12.7 16.8 9.3 C16.8 6.7 14.9 4.6 12 4.6 Z | F M12 6 C10 6 8.6 7.5 8.6 9.3 C8.6 11.8 12 15.6 12 15.6 C12 15.6 15.4 11.8 15.4 9.3 C15.4 7.5 14 6 12 6 Z | O M10.7 9.2 A1.3 1.3 0 1 0 13.3 9.2 A1.3 1.3 0 1 0 10.7 9.2 Z",
                "Pokazi tocko ali dva vogala obmocja; na tem mestu odpre\nGoogle Maps (satelit) ali Street View. Koordinate D96/TM\ngredo tudi v odlozisce."));
            // Same layout as Uvoz: large buttons, a separator, then a small column.
            vir.Items.Add(new RibbonSeparator());

            RibbonRowPanel stolpec = new RibbonRowPanel();
            Dodaj(stolpec, Majhen("Uredi profil", "_ZRPROFILI ", "S2.2 M2 18 H11 M2 14 H8 M2 10 H14 | F M13 20 L20 13 L23 16 L16 23 L12.5 23.5 Z",
                "Izberi ze narisan profil in mu spremeni merilo, velikost pisave,\ngostoto kot ali vrstice tabele; profil se nato nariše na novo."));
            // Uredi prečne reuses the icon path of Prečni profili, so both buttons show the same
            // image.
            Dodaj(stolpec, Majhen("Uredi prečne", "_ZRPRECNIUREDI ", "F M2 8 L8 12 L12 13 L16 11.5 L22 7 V16 H2 Z | X1.5 M12 10.5 V16 | S1.6 M12 2.5 V5 M12 7 V9.5 | S1.6 M2 19.5 H22",
                "Vsem precnim profilom ene trase naenkrat spremeni merilo (H in V),\nrazmik kot, sirino levo in desno ali stacionaze; list se nariše na novo."));
            vir.Items.Add(stolpec);
            return new RibbonPanel { Source = vir };
        }

        /// <summary>Plošča HEC-RAS: uvoz in izvoz SHP, hrapavost, prerezi, poplavne karte in kote gladine.</summary>
        private static RibbonPanel PloscaHecRas()
        {
            // The source carries OznakaHecRas here, and Plosca sets it on the panel as well.
            RibbonPanelSource vir = new RibbonPanelSource { Title = "HEC-RAS", Id = OznakaHecRas };
            vir.Items.Add(Velik("SHP", "_ZRSHP ", "F M5 2 H14 L20 8 V22 H5 Z | X1.4 M14 2 V8 H20 | O M8.5 18.5 L10 12.5 L14.5 13.5 L16.5 18.5 Z",
                "Uvozi lastno datoteko SHP, npr. izvoz iz QGIS-a (razredi\nglobin HEC-RAS, obseg poplave). Mora biti v D96/TM (EPSG:3794).\nPo izbranem atributu gre vsak razred v svoj sloj in barvo."));
            vir.Items.Add(Velik("Izvoz SHP", "_ZRIZVOZSHP ", "F M5 2 H14 L20 8 V22 H5 Z | X1.4 M14 2 V8 H20 | X2 M8 15.5 H15.5 M12.5 12.3 L15.7 15.5 L12.5 18.7",
                "Izbrane krivulje in tocke shrani kot shapefile v D96/TM, npr.\nza Feature Import v RAS Mapperju (meja 2D obmocja, prelomnice,\nparcela). Zaprte gredo v poligone, odprte v linije, POINT v\ntocke z visino Z; podatki GALTALIO (npr. stevilka parcele)\npostanejo atributi."));
            vir.Items.Add(Velik("LandCover", "_ZRLANDCOVER ", "F M3 3 H21 V21 H3 Z | X1.6 M9 3 V21 M15 3 V21 M3 9 H21 M3 15 H21 | O M10.6 4.6 H13.4 V7.4 H10.6 Z M4.6 16.6 H7.4 V19.4 H4.6 Z M16.6 10.6 H19.4 V13.4 H16.6 Z",
                "Plast hrapavosti za HEC-RAS: dejanska raba na pokazanem obmocju,\nvsak razred z Manningovim n iz kaprostor\\manning_raba.json.\nNaredi SHP in GeoTIFF za Land Cover v RAS Mapperju."));
            vir.Items.Add(Velik("Prerezi XS", "_ZRXS ", "F M2 5 H6 L9 13 H15 L18 5 H22 V21 H2 Z | X1.4 M2 17.5 H22 | S1.8 M8.4 9.5 H15.6",
                "Precni prerezi struge za HEC-RAS: izberi os (vodotok ali svojo\npolilinijo); iz lidarskih tock postavi prereze na 1-5 sirin\nstruge, na zavojih gosteje, do vrha brezine in malo cez.\nZapise .sdf za Import Geometry Data > GIS Format."));
            vir.Items.Add(Velik("Poplavne karte", "_ZRKARTE ", "F M2 6.5 C5 3.5 8 9.5 12 6.5 C16 3.5 19 9.5 22 6.5 V11.5 C19 14.5 16 8.5 12 11.5 C8 14.5 5 8.5 2 11.5 Z | S2 M3 16 H21 M3 20.5 H15",
                "Karte poplavne nevarnosti iz rezultatov HEC-RAS: izberi mapo z\nrastri (Depth Q10/Q100/Q500, Velocity in D*V Q100, profil Max)\nin polilinijo obmocja veljavnosti. Narise KPN, KPN h x v in\nKRPN (razredi po Pravilniku) na locene sloje."));
            vir.Items.Add(Velik("Kote gladine", "_ZRKOTE ", "F M12 9.5 L8 3 H16 Z | S2 M2 11.5 H22 | F M5 14 H19 V21.5 H5 Z | X1.5 M9 17.8 H15",
                "Kote gladine Q100 in Q500 iz rastrov WSE (Max): izberi parcelo\nin/ali tloris objekta. Izpise najvisjo, najnizjo in povprecno\nkoto, oznaci najvisjo in napise kote v ogliscih tlorisa."));
            // Plosca attaches the panel id that JeModul checks when OsveziModule removes module
            // panels.
            return Plosca(vir, OznakaHecRas);
        }

        private static RibbonPanel PloscaKanal()
        {
            // All eight buttons are large. As with HEC-RAS, the id sits on both the source and the
            // panel.
            RibbonPanelSource vir = new RibbonPanelSource { Title = "Kanalizacija", Id = OznakaKanal };
            vir.Items.Add(Velik("Kanal", "_ZRKANAL ", "F M3 21 V18 L9 12 L14 15 L21 6 V21 Z | S2 M18 3.5 H22 M20 1.5 V5.5 | X1.4 M9 12 V21",
                "Okno za nov kanal: sistem, cev iz kataloga in jaski. Os\nklikas v risbi ali izberes polilinijo; jaski nastanejo v lomih\nin na najvecjem razmaku (22. clen pravilnika VOKA SNAGA).\nKlik na obstojeci jasek se nanj prikljuci."));
            vir.Items.Add(Velik("Uredi", "_ZRKANALUREDI ", "S2.2 M2 18 H11 M2 14 H8 M2 10 H14 | F M13 20 L20 13 L23 16 L16 23 L12.5 23.5 Z",
                "Okno s kanali (K1, K2 ...), jaski in odseki: prerez jaska s\nkotami, cev, dotoki (PE, ploskve), rezultati z opozorili.\nVrini, premakni jasek, jasek v lom, obrni smer, nadaljuj kanal."));
            vir.Items.Add(Velik("Poveži", "_ZRKANALPOVEZI ", "S2.2 M2 16 C7 16 8 5 13 5 C18 5 19 16 22 16 | S2.2 M8 2 V22 M16 2 V22 | O M4.7 10.4 A3.3 3.3 0 1 0 11.3 10.4 A3.3 3.3 0 1 0 4.7 10.4 Z M12.7 7.2 A3.3 3.3 0 1 0 19.3 7.2 A3.3 3.3 0 1 0 12.7 7.2 Z | F M5.4 10.4 A2.6 2.6 0 1 0 10.6 10.4 A2.6 2.6 0 1 0 5.4 10.4 Z M13.4 7.2 A2.6 2.6 0 1 0 18.6 7.2 A2.6 2.6 0 1 0 13.4 7.2 Z",
                "Prikljuci kanal v drug kanal: klik na jasek ali odsek kanala,\nnato na jasek drugega kanala. Koncni jasek se izbrise, odseki\ngredo v kliknjen jasek. Odklop: ZRKANALODKLOPI ali desni klik\nna kanal v oknu Uredi."));
            vir.Items.Add(Velik("Priključek", "_ZRKANALPRIKLJUCEK ", "F M3 21 V18 L9 12 L14 15 L21 6 V21 Z | S2 M18 3.5 H22 M20 1.5 V5.5 | X1.4 M9 12 V21",
                "Hisni prikljucek: klik na objekt, nato na odsek kanala (ali\nizjemoma jasek). Racun da koto na kanalu, padec in pokritje;\nprikljucki gredo v oznake, porocilo in popis del."));
            vir.Items.Add(Velik("Izracun", "_ZRKANALRACUN ", "F M3 3 H21 V21 H3 Z | X1.8 M7 8 H17 M7 12 H17 M7 16 H13",
                "Kote pokrovov iz lidarja, predlog nivelete, hidravlika in\nkontrole po pravilniku; oznake v situaciji in preglednica xlsx."));
            vir.Items.Add(Velik("Profili", "_ZRKANALPROFILUREDI ", "S2.2 M2 18 H11 M2 14 H8 M2 10 H14 | F M13 20 L20 13 L23 16 L16 23 L12.5 23.5 Z",
                "Profili kanala v risbi: vrstice tabele (tudi parcele\npresecisca), kote v diagramu in merila; profil se narise\nznova na istem mestu. Profil lahko tudi odstranis. Desni klik\nna profil: Orodja -> Temena na globino."));
            vir.Items.Add(Velik("Profil", "_ZRKANALPROFIL ", "F M3 21 V14 L8 10.5 L13 12 L20.5 6.5 V21 Z | S2 M2 3 V21 | X1.4 M3 17.5 H21",
                "Vzdolzni profil veje od izbranega jaska do iztoka, z vrsticami\nQmax, hitrost in polnitev h/D."));
            // The same command string _ZRKOLIZIJE is also on the Vodovod panel, so both buttons
            // run one command.
            vir.Items.Add(Velik("Kolizije", "_ZRKOLIZIJE ", "S2.2 M2 16 C7 16 8 5 13 5 C18 5 19 16 22 16 | S2.2 M8 2 V22 M16 2 V22 | O M4.7 10.4 A3.3 3.3 0 1 0 11.3 10.4 A3.3 3.3 0 1 0 4.7 10.4 Z M12.7 7.2 A3.3 3.3 0 1 0 19.3 7.2 A3.3 3.3 0 1 0 12.7 7.2 Z | F M5.4 10.4 A2.6 2.6 0 1 0 10.6 10.4 A2.6 2.6 0 1 0 5.4 10.4 Z M13.4 7.2 A2.6 2.6 0 1 0 18.6 7.2 A2.6 2.6 0 1 0 13.4 7.2 Z",
                "Odmiki in krizanja kanala, vodovoda, GJI in stavb po\npravilnikih VOKA SNAGA (vodovod 36.-38., kanalizacija 7.-9.\nclen); oznake v risbi in preglednica."));
            return Plosca(vir, OznakaKanal);
        }

        private static RibbonPanel PloscaVodovod()
        {
            // Eight large buttons and no small column. The panel carries OznakaVodovod for
            // OsveziModule.
            RibbonPanelSource vir = new RibbonPanelSource { Title = "Vodovod", Id = OznakaVodovod };
            vir.Items.Add(Velik("Vod", "_ZRVODOVOD ", "F M3 21 V18 L9 12 L14 15 L21 6 V21 Z | S2 M18 3.5 H22 M20 1.5 V5.5 | X1.4 M9 12 V21",
                "Nov vod: cev (PE, NL, jeklo) in klikanje tock. Vsaka tocka je\nvozlisce; klik na obstojece vozlisce ali vod se nanj prikljuci,\ntako nastanejo odcepi in zanke. Nato se odpre okno Uredi."));
            vir.Items.Add(Velik("Uredi", "_ZRVODOVODUREDI ", "S2.2 M2 18 H11 M2 14 H8 M2 10 H14 | F M13 20 L20 13 L23 16 L16 23 L12.5 23.5 Z",
                "Okno z vozlisci in vodi: vrsta vozlisca (hidrant, prikljucek,\nvodohran), poraba, tlak vira, kote; cev ali crpalka; rezultati\ns kontrolami. Nov vod, povezi, loci, premakni vozlisce, racun,\nprofil in montazne sheme."));
            vir.Items.Add(Velik("Poveži", "_ZRVODOVODPOVEZI ", "S2.2 M2 16 C7 16 8 5 13 5 C18 5 19 16 22 16 | S2.2 M8 2 V22 M16 2 V22 | O M4.7 10.4 A3.3 3.3 0 1 0 11.3 10.4 A3.3 3.3 0 1 0 4.7 10.4 Z M12.7 7.2 A3.3 3.3 0 1 0 19.3 7.2 A3.3 3.3 0 1 0 12.7 7.2 Z | F M5.4 10.4 A2.6 2.6 0 1 0 10.6 10.4 A2.6 2.6 0 1 0 5.4 10.4 Z M13.4 7.2 A2.6 2.6 0 1 0 18.6 7.2 A2.6 2.6 0 1 0 13.4 7.2 Z",
                "Poveze locena voda: vozlisce na koncu enega voda prestavi na\nvozlisce ali vod drugega in ju zdruzi (vod se po potrebi razdeli).\nZRVODOVODLOCI vod odklopi od vozlisca."));
            vir.Items.Add(Velik("Priključek", "_ZRVODOVODPRIKLJUCEK ", "F M3 21 V18 L9 12 L14 15 L21 6 V21 Z | S2 M18 3.5 H22 M20 1.5 V5.5 | X1.4 M9 12 V21",
                "Hisni prikljucek: klik na objekt, nato na vod; poraba (PE)\nse pristeje vozliscu. Tlak na prikljucku, navrtni zasun in\nvodomerni jasek v popisu."));
            vir.Items.Add(Velik("Izracun", "_ZRVODOVODRACUN ", "F M3 3 H21 V21 H3 Z | X1.8 M7 8 H17 M7 12 H17 M7 16 H13",
                "Kote terena iz lidarja, hidravlika zankastega omrezja (Qh,max,\npozar na vsakem hidrantu, mirovanje), kontrole po pravilniku\nVOKA SNAGA in pozarnem pravilniku, oznake in preglednica xlsx."));
            vir.Items.Add(Velik("Profil", "_ZRVODOVODPROFIL ", "F M3 21 V14 L8 10.5 L13 12 L20.5 6.5 V21 Z | S2 M2 3 V21 | X1.4 M3 17.5 H21",
                "Vzdolzni profil od vozlisca do vozlisca s tlacnimi crtami\n(Qh,max, pozar, mirovanje) in tabelo tlakov."));
            vir.Items.Add(Velik("Profili", "_ZRVODOVODPROFILUREDI ", "S2.2 M2 18 H11 M2 14 H8 M2 10 H14 | F M13 20 L20 13 L23 16 L16 23 L12.5 23.5 Z",
                "Profili vodovoda v risbi: vrstice tabele, kote v diagramu,\nmerila, pisava in letev; profil se narise znova. Desni klik na\nprofil: Orodja -> Temena na globino."));
            vir.Items.Add(Velik("Sheme", "_ZRVODOVODSHEME ", "F M3 4 H21 V20 H3 Z | X1.4 M3 9.3 H21 M3 14.7 H21 M10 4 V20",
                "Montazne sheme vseh vozlisc (T-kosi, kolena s koti, reducirni\nkosi, zasuni, hidranti) in kosovnica v preglednici. Ob vsakem\nizracunu se osvezijo same."));
            vir.Items.Add(Velik("Kolizije", "_ZRKOLIZIJE ", "S2.2 M2 16 C7 16 8 5 13 5 C18 5 19 16 22 16 | S2.2 M8 2 V22 M16 2 V22 | O M4.7 10.4 A3.3 3.3 0 1 0 11.3 10.4 A3.3 3.3 0 1 0 4.7 10.4 Z M12.7 7.2 A3.3 3.3 0 1 0 19.3 7.2 A3.3 3.3 0 1 0 12.7 7.2 Z | F M5.4 10.4 A2.6 2.6 0 1 0 10.6 10.4 A2.6 2.6 0 1 0 5.4 10.4 Z M13.4 7.2 A2.6 2.6 0 1 0 18.6 7.2 A2.6 2.6 0 1 0 13.4 7.2 Z",
                "Odmiki in krizanja vodovoda, kanala, GJI in stavb po\npravilnikih VOKA SNAGA; oznake v risbi in preglednica."));
            return Plosca(vir, OznakaVodovod);
        }

        /// <summary>
        /// Zamenja plošče modulov: najprej odstrani vse obstoječe, nato po licenci
        /// znova vstavi module (HEC-RAS, Kanalizacija, HEC-HMS, Vodovod) takoj za
        /// ploščo Analiza. Tako se modul, ki ni v licenci, takoj skrije, novi moduli
        /// pa se pojavijo brez ponovnega zagona programa.
        /// </summary>
        public static void OsveziModule()
        {
            // Any exception is swallowed, as in Zgradi. If the tab is missing nothing happens, so
            // this method never creates the tab.
            try
            {
                // Only looks the tab up. Calling this before Zgradi has run leaves the ribbon as
                // it is.
                RibbonTab zavihek = ComponentManager.Ribbon != null ? ComponentManager.Ribbon.FindTab(Oznaka) : null;
                if (zavihek == null)
                {
                    return;
                }
                // Module panels are collected first and removed afterwards, because removing from
                // Panels while the foreach enumerates it would break the enumeration.
                System.Collections.Generic.List<RibbonPanel> zakasnjene = new System.Collections.Generic.List<RibbonPanel>();
                foreach (RibbonPanel obstojec in zavihek.Panels)
                {
                    if (JeModul(obstojec))
                    {
                        zakasnjene.Add(obstojec);
                    }
                }
                foreach (RibbonPanel obstojec in zakasnjene)
                {
                    zavihek.Panels.Remove(obstojec);
                }
                // Fallback slot when no Analiza panel is found: index 3, just after Uvoz, Palete
                // and Analiza in the usual order.
                int mesto = 3;
                // The loop does not stop at the first match, so with more than one Analiza panel
                // the slot follows the last one. Example: after removal the tab holds Uvoz,
                // Palete, Analiza, Služnost, Načrt, Račun; Analiza is at 2, so mesto becomes 3.
                for (int i = 0; i < zavihek.Panels.Count; i++)
                {
                    if (zavihek.Panels[i].Source != null && zavihek.Panels[i].Source.Title == "Analiza")
                    {
                        mesto = i + 1;
                    }
                }
                // Clamps the slot to the panel count so Insert never gets an index past the end.
                // For example, with only two panels left and no Analiza, 3 becomes 2 and the
                // modules are appended.
                mesto = Math.Min(mesto, zavihek.Panels.Count);
                // mesto++ puts each licensed module right after the previous one, keeping the
                // order HEC-RAS, Kanalizacija, HEC-HMS, Vodovod. With only kanal and vodovod
                // licensed and mesto 3, Kanalizacija goes to 3 and Vodovod to 4, pushing Služnost
                // to 5.
                if (Licenca.ImaModul("hecras")) { zavihek.Panels.Insert(mesto++, PloscaHecRas()); }
                if (Licenca.ImaModul("kanal")) { zavihek.Panels.Insert(mesto++, PloscaKanal()); }
                if (Licenca.ImaModul("hidro")) { zavihek.Panels.Insert(mesto++, PloscaHecHms()); }
                if (Licenca.ImaModul("vodovod")) { zavihek.Panels.Insert(mesto++, PloscaVodovod()); }
            }
            catch
            {
                // Zaviheka ni nujno: ukazi delujejo naprej iz ukazne vrstice.
            }
        }

        /// <summary>
        /// Returns true if the panel id or its source id equals one of the four module ids, and
        /// otherwise decides by title. A null panel gives false.
        /// </summary>
        private static bool JeModul(RibbonPanel plosca)
        {
            if (plosca == null)
            {
                return false;
            }
            // Source may be null, so its id and title are read only when it exists.
            string oznakaVira = plosca.Source != null ? plosca.Source.Id : null;
            foreach (string oznaka in new[] { OznakaHecRas, OznakaKanal, OznakaHecHms, OznakaVodovod })
            {
                if (plosca.Id == oznaka || oznakaVira == oznaka)
                {
                    return true;
                }
            }
            // The title fallback covers HEC-RAS, Kanalizacija and HEC-HMS only. A panel titled
            // Vodovod without a matching id is not treated as a module and stays in place.
            string naslov = plosca.Source != null ? plosca.Source.Title : null;
            return naslov == "HEC-RAS" || naslov == "Kanalizacija" || naslov == "HEC-HMS";
        }

        /// <summary>HEC-HMS: uteženo število CN za izbrane prispevne površine.</summary>
        private static RibbonPanel PloscaHecHms()
        {
            // A single-button module panel. Its id and its title both let JeModul find it.
            RibbonPanelSource vir = new RibbonPanelSource { Title = "HEC-HMS", Id = OznakaHecHms };
            // Unlike the other buttons, this command string has no _ZR prefix. It is still passed
            // unchanged to Rocaj like the rest.
            vir.Items.Add(Velik("Število CN", "_GALTALIO_HIDRO_CN ", "F M4 7 C7 2.5 15 2.5 19.5 6 C22.5 10 21 17.5 15 20.5 C9 22.5 3.5 19 2.5 13 C2.2 10.5 2.8 8.5 4 7 Z | O M12 7 C10.2 9.9 8.8 11.8 8.8 13.8 A3.2 3.2 0 0 0 15.2 13.8 C15.2 11.8 13.8 9.9 12 7 Z",
                "Utezeni CN za izbrane zaprte polilinije (prispevne povrsine):\nraba MKGP x hidroloske skupine tal (pedoloska karta ARSO ali\nlasten sloj), CN po TR-55 iz kaprostor\\hidro\\cn_tabela.json,\nAMC I/II/III. Okno rezultatov dovoli rocne popravke; zapise\nsrafure, tabelo v risbi, XLSX in besedilo za porocilo."));
            return Plosca(vir, OznakaHecHms);
        }
        /// <summary>
        /// Fixed panel without an id. It is added after the modules, so OsveziModule inserts before
        /// it and never removes it.
        /// </summary>
        private static RibbonPanel PloscaSluznosti()
        {
            RibbonPanelSource vir = new RibbonPanelSource { Title = "Služnost" };
            vir.Items.Add(Velik("Popis parcel", "_ZRSLUZNOST ", "F M3 3 H15 L21 9 V21 H3 Z | X1.4 M15 3 V9 H21 | X1.7 M6.5 12.5 H17.5 M6.5 16 H17.5 M6.5 19 H12.5",
                "Izberi traso kanala; naredi preglednico xlsx in dokument docx\ns popisom parcel za pridobivanje sluznosti - za vsako parcelo\ntudi posnetek iz risbe. Stolpec Lastnik ostane prazen."));
            return new RibbonPanel { Source = vir };
        }

        private static RibbonPanel PloscaNacrta()
        {
            // Two large buttons. Like Služnost, this panel has no id and OsveziModule does not
            // touch it.
            RibbonPanelSource vir = new RibbonPanelSource { Title = "Načrt" };
            vir.Items.Add(Velik("Legenda", "_ZRLEGENDA ", "F M3 4 H21 V20 H3 Z | X1.4 M3 9.3 H21 M3 14.7 H21 M10 4 V20",
                "Sestavi legendo iz slojev, ki so v risbi in prizgani.\nLoceno za kataster, infrastrukturo in vode; tockovnih\nobjektov ne navaja."));
            vir.Items.Add(Velik("D48 ↔ D96", "_ZRD48 ", "F M6 2.5 A3.6 3.6 0 0 1 9.6 6.1 C9.6 8.8 6 12.5 6 12.5 S2.4 8.8 2.4 6.1 A3.6 3.6 0 0 1 6 2.5 Z M18 7.5 A3.6 3.6 0 0 1 21.6 11.1 C21.6 13.8 18 17.5 18 17.5 S14.4 13.8 14.4 11.1 A3.6 3.6 0 0 1 18 7.5 Z | O M4.7 6.1 A1.3 1.3 0 1 0 7.3 6.1 A1.3 1.3 0 1 0 4.7 6.1 Z M16.7 11.1 A1.3 1.3 0 1 0 19.3 11.1 A1.3 1.3 0 1 0 16.7 11.1 Z | S2 M3 21 H21 M8.5 16 H13.5 M11.5 14 L13.8 16 L11.5 18",
                "Izbrane entitete pretvori med starim (D48/GK) in novim\n(D96/TM) drzavnim koordinatnim sistemom, v obe smeri.\nUporabi uradne regionalne parametre Geodetske uprave."));
            return new RibbonPanel { Source = vir };
        }

        private static RibbonPanel PloscaRacuna()
        {
            // The last panel on the tab: one large button and a column of two small ones.
            RibbonPanelSource vir = new RibbonPanelSource { Title = "Račun" };
            vir.Items.Add(Velik("Račun", "_ZRRACUN ", "F M7.5 7.5 A4.5 4.5 0 1 0 16.5 7.5 A4.5 4.5 0 1 0 7.5 7.5 Z | F M3.5 21.5 C3.5 16.5 7.5 13.5 12 13.5 C16.5 13.5 20.5 16.5 20.5 21.5 Z",
                "Komu je licenca izdana, vrsta, od kdaj do kdaj velja,\nkdo je prijavljen in odtis racunalnika. Od tu tudi zamenjava\nlicence in kopija podatkov za podporo."));
            RibbonRowPanel stolpec = new RibbonRowPanel();
            Dodaj(stolpec, Majhen("Prvi koraki", "_ZRPRVIKORAKI ", "F M2 12 A10 10 0 1 0 22 12 A10 10 0 1 0 2 12 Z | X2.2 M12 11 V17.5 M12 7 V7.6",
                "Aktivacija, prijava in prvi uvoz z enim klikom v novo risbo,\nnato paleta in navodila. Ob zagonu se okno pokaze samo, dokler\nprvi uvoz ne uspe."));
            Dodaj(stolpec, Majhen("Odjava", "_ZRODJAVA ", "F M3.5 3 H11 V21 H3.5 Z | X4.5 M8 12 H11.5 | S2.3 M14.5 7.5 L19 12 L14.5 16.5 M19 12 H7.5",
                "Pozabi prijavo; naslednji ukaz vprasa za e-posto in geslo.\nRacun je del licence - za drug racun zamenjaj licenco (Račun)."));
            vir.Items.Add(stolpec);
            return new RibbonPanel { Source = vir };
        }

        /// <summary>
        /// Large buttons are vertical, with the label under the icon. Two images come from the same
        /// path string, size 16 for Image and size 32 for LargeImage.
        /// </summary>
        private static RibbonButton Velik(string besedilo, string ukaz, string pot, string namig)
        {
            RibbonButton gumb = new RibbonButton();
            gumb.Text = besedilo;
            gumb.ShowText = true;
            gumb.ShowImage = true;
            gumb.Size = RibbonItemSize.Large;
            gumb.Orientation = System.Windows.Controls.Orientation.Vertical;
            gumb.Image = Ikone.Naredi(pot, 16);
            gumb.LargeImage = Ikone.Naredi(pot, 32);
            // The command string goes into CommandParameter and the shared Rocaj handles the
            // click. The button itself holds no command logic.
            gumb.CommandParameter = ukaz;
            gumb.CommandHandler = Rocaj;
            // The tooltip is the plain string, so embedded newline characters break it into lines.
            gumb.ToolTip = namig;
            return gumb;
        }

        /// <summary>
        /// Differs from Velik in standard size, horizontal layout with the label beside the icon,
        /// and a single size-16 image; no LargeImage is set.
        /// </summary>
        private static RibbonButton Majhen(string besedilo, string ukaz, string pot, string namig)
        {
            RibbonButton gumb = new RibbonButton();
            gumb.Text = besedilo;
            gumb.ShowText = true;
            gumb.ShowImage = true;
            gumb.Size = RibbonItemSize.Standard;
            gumb.Orientation = System.Windows.Controls.Orientation.Horizontal;
            gumb.Image = Ikone.Naredi(pot, 16);
            gumb.CommandParameter = ukaz;
            gumb.CommandHandler = Rocaj;
            gumb.ToolTip = namig;
            return gumb;
        }

        /// <summary>Plošča modula z oznako, po kateri jo najde OsveziModule.</summary>
        private static RibbonPanel Plosca(RibbonPanelSource vir, string oznaka)
        {
            // Fixed panels are created without an Id directly in their builders, so only panels
            // made here carry a panel-level module id.
            return new RibbonPanel { Source = vir, Id = oznaka };
        }

        /// <summary>Gumb doda pod prejšnjega v istem stolpcu.</summary>
        private static void Dodaj(RibbonRowPanel stolpec, RibbonButton gumb)
        {
            // The first button goes in as is, and each later one is preceded by a RibbonRowBreak
            // so it starts a new row. Example: three Dodaj calls give button, break, button,
            // break, button.
            if (stolpec.Items.Count > 0)
            {
                stolpec.Items.Add(new RibbonRowBreak());
            }
            stolpec.Items.Add(gumb);
        }
    }
}
