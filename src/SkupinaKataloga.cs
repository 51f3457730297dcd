/*
 * Models a top-level catalog group whose checkbox state, count and visibility are derived only
 * from its own Sloji list on each read, so layers held in Podskupine do not count toward them.
 * Setting VseIzbrano changes every layer in Sloji and then refreshes each subgroup and the group
 * itself. Unlike the subgroup's Osvezi, Osvezi here only raises notices and goes no further up.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Galtalio;

/// <summary>Skupina v katalogu.</summary>
public class SkupinaKataloga : INotifyPropertyChanged
{
    /// <summary>Sloji skupine; podskupine so v Podskupine.</summary>
    public List<NaVoljo> Sloji { get; } = new();
    public List<PodskupinaKataloga> Podskupine { get; } = new();
    public string Kljuc { get; set; }
    public string Naziv { get; set; }

    private bool _razprto = true;
    public bool Razprto
    {
        get => _razprto;
        set
        {
            if (_razprto == value) return;
            _razprto = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Razprto)));
        }
    }

    /// <summary>Ima skupina kakšen sloj?</summary>
    public bool ImaSloje => Sloji.Count > 0;

    /// <summary>Je vsaj en sloj v skupini viden?</summary>
    public bool Vidna => Sloji.Any(s => s.Viden);

    internal void OsveziVidnost()
    {
        // Subgroups are notified before the group's own Vidna, so a visibility change reaches the
        // whole tree.
        foreach (var p in Podskupine) p.OsveziVidnost();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Vidna)));
    }

    /// <summary>Koliko slojev skupine je izbranih, od vseh.</summary>
    public string Stevec
    {
        get
        {
            var izbranih = Sloji.Count(s => s.Izbran);
            return izbranih + " / " + Sloji.Count;
        }
    }

    /// <summary>Stanje kvačice skupine: true = izbrano vse, false = nič, null = delno.</summary>
    public bool? VseIzbrano
    {
        get
        {
            // An empty group reads as unchecked; for 3 of 3 selected the getter gives true, for 1
            // of 3 null.
            if (Sloji.Count == 0) return false;
            var n = Sloji.Count(s => s.Izbran);
            return n == 0 ? false : n == Sloji.Count ? true : null;
        }
        set
        {
            // A null from the checkbox is ignored, so the partial state is only ever derived,
            // never set.
            if (value == null) return;
            foreach (var s in Sloji) s.Izbran = value.Value;
            foreach (var p in Podskupine) p.Osvezi();
            Osvezi();
        }
    }

    internal void Osvezi()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VseIzbrano)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Stevec)));
    }

    public event PropertyChangedEventHandler PropertyChanged;
}
