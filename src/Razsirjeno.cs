/*
 * Holds the palette's view-model tree, where each Sloj is one drawing layer, and a Podskupina and
 * its Skupina both list the same Sloj objects. Changing Prizgan or Zamrznjen on a Sloj writes that
 * state to the drawing through Risba.NastaviSloj. It then asks the subgroup and the group to
 * re-announce their tri-state switch and counter. Napolni sets the state read from the drawing
 * without that write-back. Group and subgroup switches fan out to every member layer, and each
 * layer then writes to the drawing on its own.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Galtalio
{
    // ----------------------------------------------------------------
    //  Sloj v paleti
    //
    //  Preberemo barvo, del imena, status (vklopljen / zamrznjen),
    //  simbol in ključ za uvoz.
    // ----------------------------------------------------------------

    public class Sloj : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _prizgan;   // svetilka
        private bool _zamrznjen; // zamrznjen

        public string Ime { get; set; }
        public string Prikaz { get; set; }
        public System.Windows.Media.Brush Barva { get; set; } // barva sloja
        public System.Windows.Media.ImageSource Simbol { get; set; }
        public string Opis { get; set; }

        /// <summary>
        /// Back-links set while the tree is built; either may be null, and each use here checks for
        /// that.
        /// </summary>
        internal Skupina Starsevska { get; set; }
        internal Podskupina Podstarsevska { get; set; }

        public string Kljuc { get; set; }      // sproža uvoz tega sloja
        /// <summary>
        /// Null when the catalog has no key for the layer, and SeDaIzrisati reports exactly that.
        /// </summary>
        public Ukaz Izrisi { get; set; }
        public bool SeDaIzrisati => Izrisi != null;

        /// <summary>
        /// A new command is built on each read. It removes the layer together with its companion
        /// layers, meaning those sharing its base name plus one of the Risba.Pripone suffixes, as
        /// listed by Risba.Spremljevalci.
        /// </summary>
        public Ukaz Odstrani
        {
            get
            {
                return new Ukaz(
                    _ => Risba.OdstraniPodatke(Risba.Spremljevalci(Ime)));
            }
        }

        /// <summary>
        /// Turns this layer on and every other layer of the same subgroup off. Each change goes
        /// through the Prizgan setter, so each one is written to the drawing separately. Without a
        /// subgroup the command does nothing.
        /// </summary>
        public Ukaz SamoTa
        {
            get
            {
                return new Ukaz(_ =>
                {
                    if (Podstarsevska is null) return;
                    foreach (Sloj s in Podstarsevska.Sloji)
                        s.Prizgan = ReferenceEquals(s, this);
                });
            }
        }

        public bool Prizgan
        {
            get => _prizgan;
            // Only a real change notifies and writes. Javi takes the property name from
            // CallerMemberName, here Prizgan.
            set
            {
                if (_prizgan != value) { _prizgan = value; Javi(); Uporabi(); }
            }
        }

        public bool Zamrznjen
        {
            get => _zamrznjen;
            set
            {
                if (_zamrznjen != value) { _zamrznjen = value; Javi(); Uporabi(); }
            }
        }

        /// <summary>
        /// Loads state read from the drawing by setting the fields directly, so nothing is written
        /// back and the parents are not refreshed. Bindings still get both notices; the names must
        /// be given explicitly because the caller is not the property.
        /// </summary>
        public void Napolni(bool prizgan, bool zamrznjen)
        {
            _prizgan = prizgan;
            _zamrznjen = zamrznjen;
            Javi(nameof(Prizgan));
            Javi(nameof(Zamrznjen));
        }

        /// <summary>
        /// Pushes both flags to the drawing, then refreshes the subgroup, which in turn refreshes
        /// its group, and then refreshes the group directly as well.
        /// </summary>
        private void Uporabi()
        {
            Risba.NastaviSloj(Ime, _prizgan, _zamrznjen);
            Podstarsevska?.OsveziStanje();
            Starsevska?.OsveziStanje();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void Javi([System.Runtime.CompilerServices.CallerMemberName] string ime = null)
        {
            PropertyChanged?.Invoke(this,
                new System.ComponentModel.PropertyChangedEventArgs(ime));
        }
    }

    public class Podskupina : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The same Sloj objects also appear in the parent Skupina.Sloji.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Sloj> Sloji { get; }
            = new System.Collections.ObjectModel.ObservableCollection<Sloj>();
        public System.Collections.ObjectModel.ObservableCollection<NaVoljo> NaVoljo { get; }
			= new System.Collections.ObjectModel.ObservableCollection<NaVoljo>();

        public string Ime { get; set; }
        internal Skupina Starsevska { get; set; }

        private bool _razprto = true;
        public bool Razprto
        {
            get => _razprto;
            set { if (_razprto != value) { _razprto = value; Javi(nameof(Razprto)); } }
        }

		/// <summary>
		/// Joins the import keys of all member layers and available entries into one deduplicated
		/// comma list and passes it to a single Katalog.SproziUvoz call.
		/// </summary>
		public Ukaz Izrisi => new Ukaz(_ =>
            Katalog.SproziUvoz(Risba.KljuciZa(Sloji, NaVoljo)));

        /// <summary>
        /// Removes only the listed layer names, without the companion layers that Sloj.Odstrani
        /// includes.
        /// </summary>
        public Ukaz Odstrani => new Ukaz(_ =>
            Risba.OdstraniPodatke(Sloji.Select(x => x.Ime)));
        public bool ImaSloje => Sloji.Count > 0;
        public bool ImaNaVoljo => NaVoljo.Count > 0;

        /// <summary>
        /// Example: 4 layers and 2 available entries give "4 +2"; with none available the result is
        /// just "4".
        /// </summary>
        public string Stevec => NaVoljo.Count > 0
            ? $"{Sloji.Count} +{NaVoljo.Count}" : Sloji.Count.ToString();

        /// <summary>
        /// Tri-state summary: false for no layers or none on, true when all are on, null when
        /// mixed. For example, 2 of 3 on gives null.
        /// </summary>
        public bool? VsePrizgano
        {
            get
            {
                if (Sloji.Count == 0) return false;

                int prizgani = Sloji.Count(s => s.Prizgan);
                if (prizgani == 0) return false;
                if (prizgani == Sloji.Count) return true;
                return null;
            }
            set
            {
                // Assigning null changes nothing. Otherwise every layer is set, and each one
                // writes to the drawing and refreshes this subgroup and its group as it goes.
                if (value is null) return;
                foreach (Sloj s in Sloji) s.Prizgan = value.Value;
                OsveziStanje();
            }
        }

        internal void OsveziStanje()
        {
            // The counter is re-announced along with the switch, then the call bubbles up to the
            // group.
            Javi(nameof(VsePrizgano)); Javi(nameof(Stevec));
            Starsevska?.OsveziStanje();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void Javi(string ime)
        {
            PropertyChanged?.Invoke(this,
                new System.ComponentModel.PropertyChangedEventArgs(ime));
        }
    }

    public class Skupina : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Every layer of the group across all its subgroups, in drawing-table order; Risba.Preberi
        /// sorts only the subgroup lists.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Sloj> Sloji { get; }
            = new System.Collections.ObjectModel.ObservableCollection<Sloj>();
        public System.Collections.ObjectModel.ObservableCollection<NaVoljo> NaVoljo { get; }
            = new System.Collections.ObjectModel.ObservableCollection<NaVoljo>();
        public System.Collections.ObjectModel.ObservableCollection<Podskupina> Podskupine { get; }
            = new System.Collections.ObjectModel.ObservableCollection<Podskupina>();

        public string Ime { get; set; }
        public string Predpona { get; set; }

        private bool _razprto = true;
        public bool Razprto
        {
            get => _razprto;
            set { if (_razprto != value) { _razprto = value; Javi(nameof(Razprto)); } }
        }

        public bool ImaNaVoljo => NaVoljo.Count > 0;
        public bool ImaSloje => Sloji.Count > 0;

        public Ukaz Izrisi => new Ukaz(_ =>
            Katalog.SproziUvoz(Risba.KljuciZa(Sloji, NaVoljo)));

        public Ukaz Odstrani => new Ukaz(_ =>
            Risba.OdstraniPodatke(Sloji.Select(x => x.Ime)));

        public string Stevec => NaVoljo.Count > 0
            ? $"{Sloji.Count} +{NaVoljo.Count}" : Sloji.Count.ToString();

        /// <summary>
        /// Same three-state rule as Podskupina.VsePrizgano, computed over all layers of the group.
        /// </summary>
        public bool? VsePrizgano
        {
            get
            {
				if (Sloji.Count == 0) return false;
                int prizgani = Sloji.Count(s => s.Prizgan);
                if (prizgani == 0) return false;
                if (prizgani == Sloji.Count) return true;
                return null;   // mešano
            }
            set
            {
                if (value is null) return;
                foreach (Sloj s in Sloji) s.Prizgan = value.Value;
				// Subgroups are refreshed here because setting the group's layers also changes
				// their switches.
				foreach (Podskupina p in Podskupine) p.OsveziStanje();
                OsveziStanje();
            }
        }

        /// <summary>
        /// Top of the chain: unlike the subgroup version, it notifies nothing above it.
        /// </summary>
        internal void OsveziStanje()
        {
            Javi(nameof(VsePrizgano)); Javi(nameof(Stevec));
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void Javi(string ime)
        {
            PropertyChanged?.Invoke(this,
                new System.ComponentModel.PropertyChangedEventArgs(ime));
        }
    }
}
