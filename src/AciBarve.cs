using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace Galtalio;

/// <summary>
/// Barve kopic: AutoCADov barvni indeks ACI pretvorjen v barve za prikaz.
/// </summary>
public static class AciBarve
{
    private static readonly Dictionary<int, SolidColorBrush> _copici = new();

    /// <summary>
    /// Barva za ACI indeks. 0 (ByBlock) in posebni indeksi dajo svetlo sivo.
    /// </summary>
    public static Color Barva(int aci)
    {
        switch (aci)
        {
            case 1: return Color.FromRgb(255, 0, 0);
            case 2: return Color.FromRgb(255, 255, 0);
            case 3: return Color.FromRgb(0, 255, 0);
            case 4: return Color.FromRgb(0, 255, 255);
            case 5: return Color.FromRgb(0, 0, 255);
            case 6: return Color.FromRgb(255, 0, 255);
            case 8: return Color.FromRgb(128, 128, 128);
            case 9: return Color.FromRgb(192, 192, 192);
        }
        if (aci >= 250 && aci <= 255)
        {
            // Grey ramp for 250..255 in steps of 0x28 from 0x33: 250 gives 51, 255 gives
            // 51+200=251, so the byte never overflows.
            byte v = (byte)(0x33 + (aci - 250) * 0x28);
            return Color.FromRgb(v, v, v);
        }
        if (aci >= 10 && aci <= 249)
        {
            // odtenkovna mreza: kolo 24 barv in pet svetlosti, v vsaki svetlosti
            // polna in zmanjsana nasicenost
            double hue = (aci / 10 - 1) * 15.0;
            // Last digit picks the brightness step: 0..1 give step 0, 8..9 give step 4, so the
            // five-entry array is never overrun.
            int stop = (aci % 10) / 2;
            // Odd indexes take half saturation; even ones full. Example: 11 is hue 0 at half
            // saturation, 10 is pure red.
            bool sence = aci % 2 == 1;
            double[] svetlost = { 1.0, 0.8, 0.6, 0.5, 0.3 };
            double nasicenost = sence ? 0.5 : 1.0;
            return Hsv(hue, nasicenost, svetlost[stop]);
        }
        // Index 0, 7 and anything outside 1..255 fall through to light grey.
        return Color.FromRgb(230, 230, 230);
    }

    /// <summary>
    /// Kopica z dano barvo. Zamrznjena je in shranjena za ponovno uporabo.
    /// </summary>
    public static SolidColorBrush Copic(int aci)
    {
        // The lock guards the shared dictionary so two threads never build and store different
        // brushes for one index.
        lock (_copici)
        {
            if (_copici.TryGetValue(aci, out SolidColorBrush c)) { return c; }
            c = new SolidColorBrush(Barva(aci));
            // Freezing makes the brush read-only, so the one cached instance can be shared across
            // threads and controls.
            c.Freeze();
            _copici[aci] = c;
            return c;
        }
    }

    private static Color Hsv(double h, double s, double v)
    {
        double c = v * s;
        // Standard HSV conversion; h must lie in 0..360, which holds here because hue is at most
        // (24-1)*15=345.
        double x = c * (1 - Math.Abs(h / 60 % 2 - 1));
        double m = v - c;
        double r, g, b;
        if (h < 60) { r = c; g = x; b = 0; }
        else if (h < 120) { r = x; g = c; b = 0; }
        else if (h < 180) { r = 0; g = c; b = x; }
        else if (h < 240) { r = 0; g = x; b = c; }
        else if (h < 300) { r = x; g = 0; b = c; }
        else { r = c; g = 0; b = x; }
        return Color.FromRgb((byte)Math.Round((r + m) * 255),
                             (byte)Math.Round((g + m) * 255),
                             (byte)Math.Round((b + m) * 255));
    }
}
