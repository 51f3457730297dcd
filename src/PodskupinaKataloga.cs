/*
 * Models one subgroup of catalog layers and derives its checkbox state and count from the Izbran
 * flags of its layers on every read, so nothing is cached. Osvezi raises change notices for both
 * and then refreshes the parent group, while visibility is notified separately through
 * OsveziVidnost.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Galtalio;

/// <summary>Podskupina v katalogu.</summary>
public class PodskupinaKataloga : INotifyPropertyChanged
{
    public string Ime { get; set; }
    public List<NaVoljo> Sloji { get; } = new();
    internal SkupinaKataloga Starsevska { get; set; }

    private bool _razprto = true;
    public bool Razprto
    {
        get => _razprto;
        set
        {
            if (_razprto == value) return;
            _razprto = value;
            Javi(nameof(Razprto));
        }
    }

    public string Stevec
    {
        get
        {
            // Counts selected layers, not visible ones; for 2 of 5 selected this shows "2 / 5".
            var izbranih = Sloji.Count(s => s.Izbran);
            return izbranih + " / " + Sloji.Count;
        }
    }

    /// <summary>Je vsaj en sloj v podskupini viden?</summary>
    public bool Vidna => Sloji.Any(s => s.Viden);

    /// <summary>Stanje kvačice: izbrano / delno (null) / nič.</summary>
    public bool? VseIzbrano
    {
        get
        {
            // An empty subgroup reads as unchecked, not as all selected.
            if (Sloji.Count == 0) return false;
            var n = Sloji.Count(s => s.Izbran);
            // For 0 of 4 selected this gives false, for 4 of 4 true, and for 1 of 4 null, the
            // partial state.
            return n == 0 ? false : n == Sloji.Count ? true : null;
        }
        set
        {
            // Null, the partial state, cannot be assigned, so it is ignored.
            if (value == null) return;
            foreach (var s in Sloji) s.Izbran = value.Value;
            Osvezi();
        }
    }

    internal void Osvezi()
    {
        Javi(nameof(VseIzbrano));
        Javi(nameof(Stevec));
        Starsevska?.Osvezi();
    }

    internal void OsveziVidnost() => Javi(nameof(Vidna));

    public event PropertyChangedEventHandler PropertyChanged;
    private void Javi(string ime) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ime));
}
