using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Galtalio;

/// <summary>
/// Majhne ikone 16×16 po vrsti elementa (šrafura, črta, točka, besedilo, smer, raster)
/// v podani barvi.
/// </summary>
public static class Simboli
{
    /// <summary>
    /// Cache of drawn icons keyed by "kind|colour". It is never emptied.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Shramba = new();

    private const string Kvadrat = "M2.5,3.5 H13.5 V12.5 H2.5 Z";

    /// <summary>
    /// Ikona za vrsto v dani barvi; narisane ikone se hranijo za ponovno uporabo.
    /// </summary>
    public static ImageSource Za(string vrsta, Brush barva)
    {
        // Non-solid or null brushes fall back to grey.
        var c = (barva as SolidColorBrush)?.Color ?? Colors.Gray;
        // Barvo prilagodimo temi, da ostane vidna na ozadju.
        c = Kontrast(c);
        // The key uses the colour after contrast adjustment, so a theme switch produces a new
        // entry instead of reusing an icon drawn for the old background.
        var kljuc = vrsta + "|" + c;
        if (Shramba.TryGetValue(kljuc, out var shranjen))
        {
            return shranjen;
        }
        var polnilo = new SolidColorBrush(c);
        polnilo.Freeze();
        // Alpha 70 of 255 gives a faint fill in the same hue, used inside the square shapes.
        var ozadje = new SolidColorBrush(Color.FromArgb(70, c.R, c.G, c.B));
        ozadje.Freeze();
        var pero = new Pen(polnilo, 1.4)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        pero.Freeze();

        var skupina = new DrawingGroup();
        // A transparent 16×16 rectangle fixes the bounds, so every icon has the same size and the
        // strokes are not stretched or shifted.
        skupina.Children.Add(new GeometryDrawing(Brushes.Transparent,
            null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
        switch (vrsta)
        {
            case "srafura":
                skupina.Children.Add(Pot(null, pero,
                    "M2.5,3.5 H13.5 V12.5 H2.5 Z M2.5,8 L7,3.5 M2.5,12.5 L11.5,3.5 M7,12.5 L13.5,6"));
                break;
            case "crta":
                skupina.Children.Add(Pot(null, pero, "M2,12 L6,6 L10,10 L14,4"));
                break;
            case "tocka":
                skupina.Children.Add(new GeometryDrawing(polnilo, null,
                    new EllipseGeometry(new Point(8, 8), 3.6, 3.6)));
                break;
            case "tekst":
                skupina.Children.Add(Pot(null, pero, "M3.5,13 L8,3 L12.5,13 M5.3,9.3 H10.7"));
                break;
            case "smer":
                skupina.Children.Add(Pot(null, pero, "M2,8 H13 M9,4.5 L13,8 L9,11.5"));
                break;
            case "raster":
                skupina.Children.Add(Pot(ozadje, pero, Kvadrat));
                skupina.Children.Add(Pot(null, pero, "M3.5,11.5 L7,7.5 L9.5,10 L11,8.5 L13,10.5"));
                break;
            // Unknown kinds get a plain filled square.
            default:
                skupina.Children.Add(Pot(ozadje, pero, Kvadrat));
                break;
        }
        skupina.Freeze();
        var slika = new DrawingImage(skupina);
        slika.Freeze();
        Shramba[kljuc] = slika;
        return slika;
    }

    private static GeometryDrawing Pot(Brush polnilo, Pen pero, string podatki)
        => new(polnilo, pero, Geometry.Parse(podatki));

    /// <summary>
    /// Na svetli temi zelo svetle barve zamenja s sivo temnejšo, na temni temi zelo temne
    /// s sivo svetlejšo; ostale pusti.
    /// </summary>
    private static Color Kontrast(Color c)
    {
        // Rec. 601 luma in the range 0 to 1. For example, white (255,255,255) gives 1.0, which is
        // replaced on the light theme, and black gives 0, which is replaced on the dark theme.
        var svetlost = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
        // Ista odločitev o temi kot v Slog.
        var svetlo = Slog.Svetla();
        if (svetlo && svetlost > 0.85)
        {
            return Color.FromRgb(90, 96, 106);
        }
        if (!svetlo && svetlost < 0.18)
        {
            return Color.FromRgb(154, 160, 170);
        }
        return c;
    }
}
