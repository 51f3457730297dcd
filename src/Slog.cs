using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Autodesk.AutoCAD.ApplicationServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio;

/// <summary>
/// Skupni slog vseh oken in palete: barve iz <c>Slog.xaml</c>, ob svetli temi AutoCADa
/// prepisane s svetlim nizom.
/// </summary>
public static class Slog
{
    /// <summary>URI slovarja sloga v sestavljeni knjižnici.</summary>
    public const string Vir = "pack://application:,,,/GaltalioPalette;component/Slog.xaml";

    /// <summary>
    /// Reading PackUriHelper.UriSchemePack registers the pack scheme. Outside a WPF application
    /// host it may not be registered yet, and Vir would fail to parse.
    /// </summary>
    static Slog()
    {
        try
        {
            if (!UriParser.IsKnownScheme("pack"))
            {
                GC.KeepAlive(System.IO.Packaging.PackUriHelper.UriSchemePack);
            }
        }
        catch
        {
            // brez te registracije URI s shemo pack ni dosegljiv - slog se vzame iz zalednega niza
        }
    }

    /// <summary>
    /// Slovar za zlivanje v okno: iz <c>Slog.xaml</c>, če se da prebrati, sicer iz barv
    /// v kodi.
    /// </summary>
    public static ResourceDictionary Slovar()
    {
        ResourceDictionary s;
        try
        {
            // If the packed dictionary cannot be loaded, the dark colours below are used instead.
            // Both paths provide the same seven keys.
            s = new ResourceDictionary { Source = new Uri(Vir, UriKind.Absolute) };
        }
        catch
        {
            s = new ResourceDictionary();
            foreach (var (kljuc, barva) in new[]
                     {
                         ("Ozadje", "#1E1F22"), ("Povrsina", "#272A2F"), ("Besedilo", "#FFFFFF"),
                         ("BesediloTiho", "#C8CFD8"), ("Crta", "#33363B"), ("Poudarek", "#4EA1FF"),
                         ("PasVrstice", "#26292E")
                     })
            {
                Nastavi(s, kljuc, barva);
            }
        }
        // The light theme override is applied on both paths, after the base colours are in place.
        Uporabi(s);
        return s;
    }

    // --- svetla tema AutoCADa ---

    /// <summary>
    /// Če je AutoCAD nastavljen na svetlo temo, prepiše barve v slovarju s svetlim nizom.
    /// </summary>
    public static void Uporabi(ResourceDictionary slovar)
    {
        // With a dark theme, or when the theme cannot be read, the dictionary keeps its base
        // colours.
        if (!Svetla())
        {
            return;
        }
        Nastavi(slovar, "Ozadje", "#F6F7F9");
        Nastavi(slovar, "Povrsina", "#E9EBEF");
        Nastavi(slovar, "Besedilo", "#101418");
        Nastavi(slovar, "BesediloTiho", "#3E4550");
        Nastavi(slovar, "Crta", "#D7DBE1");
        Nastavi(slovar, "Poudarek", "#1A73E8");
        Nastavi(slovar, "PasVrstice", "#ECEEF2");
    }

    /// <summary>Ali je v AutoCADu vklopljena svetla tema.</summary>
    public static bool Svetla()
    {
        try
        {
            // COLORTHEME: 0 = temna, 1 = svetla.
            return Convert.ToInt32(AcApp.GetSystemVariable("COLORTHEME")) == 1;
        }
        catch
        {
            // Any failure to read the variable counts as the dark theme.
            return false;
        }
    }

    private static void Nastavi(ResourceDictionary slovar, string kljuc, string barva)
    {
        var cetkica = new SolidColorBrush((Color)ColorConverter.ConvertFromString(barva));
        // Frozen brushes are immutable and can be shared between windows.
        cetkica.Freeze();
        slovar[kljuc] = cetkica;
    }
}

/// <summary>
/// Preprost ukaz, ki izvede podano dejanje; vedno je izvedljiv.
/// </summary>
public class Ukaz : System.Windows.Input.ICommand
{
    private readonly Action<object> _dejanje;

    public Ukaz(Action<object> dejanje) => _dejanje = dejanje;

    /// <summary>
    /// CanExecute is always true, so the event is never raised and subscribers are not kept.
    /// </summary>
    public event EventHandler CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object parameter) => true;

    public void Execute(object parameter) => _dejanje?.Invoke(parameter);
}
