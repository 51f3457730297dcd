using System.ComponentModel;

namespace Galtalio;

/// <summary>
/// En za Galtalio pripravljen sloj v katalogu: vzorec barve in uvoz na zahtevo samo tega sloja.
/// </summary>
public class NaVoljo : INotifyPropertyChanged
{
    public string Kljuc { get; set; }
    public string Naziv { get; set; }
    public string Opis { get; set; }
    public string DxfSloj { get; set; }
    public string Skupina { get; set; }
    public string Podskupina { get; set; }

    /// <summary>Barva po ACI, npr. 7. Po njej se dobi izris barve.</summary>
    public int Barva { get; set; } = 7;

    /// <summary>Posebej uvozljiv sloj. Lahko je null.</summary>
    public Ukaz Uvozi { get; set; }

    /// <summary>Izris barve (čopič) za prikaz v paleti.</summary>
    public System.Windows.Media.Brush Vzorec =>
        AciBarve.Copic(Barva);

    internal SkupinaKataloga Starsevska { get; set; }
    internal PodskupinaKataloga Podstarsevska { get; set; }

    private bool _viden = true;

    /// <summary>Ali je sloj viden.</summary>
    public bool Viden
    {
        get => _viden;
        set
        {
            // Skipping equal values keeps bindings from firing on every write and avoids needless
            // parent refreshes.
            if (_viden == value) return;
            _viden = value;
            Javi(nameof(Viden));
        }
    }

    private bool _izbran;

    /// <summary>Ali je sloj med izbranimi (kvačica v drevesu).</summary>
    public bool Izbran
    {
        get => _izbran;
        set
        {
            // Without this early return, a parent setting every layer would refresh the parents
            // once per layer even when nothing changed.
            if (_izbran == value) return;
            _izbran = value;
            Javi(nameof(Izbran));
            // Only the owning subgroup and group are told, so their checkbox and counter follow
            // this flag; a layer with neither parent set just raises its own notification.
            Podstarsevska?.Osvezi();
            Starsevska?.Osvezi();
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    internal void Javi(string ime) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ime));
}
