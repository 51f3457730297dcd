// Stand-in for the AutoCAD .NET API (AutoCAD cannot be had here): colours.
using System;

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// Only ByLayer and ByAci are named in this stub; AutoCAD's ColorMethod also has ByBlock (the
    /// value 193 cast below), ByColor and others.
    /// </summary>
    public enum ColorMethod { ByLayer = 192, ByAci = 195 }

    public sealed class Color
    {
        internal const ColorMethod PoBloku = (ColorMethod)193;
        private Color(ColorMethod m, short i) { Metoda = m; ColorIndex = i; }
        internal ColorMethod Metoda { get; }
        public short ColorIndex { get; }
        public bool IsByAci => Metoda == ColorMethod.ByAci;

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            if (colorIndex < 0 || colorIndex > 256) throw new Runtime.Exception("eInvalidInput");
            if (colorMethod == ColorMethod.ByLayer || colorIndex == 256) return new Color(ColorMethod.ByLayer, 256);
            return colorIndex == 0 ? new Color(PoBloku, 0) : new Color(ColorMethod.ByAci, colorIndex);
        }

        // Paleta ACI: 1-9 so stalne, 10-249 po 24 odtenkih s petimi svetlostmi (polna in blaga nasicenost), 250-255 sive.
        public System.Drawing.Color ColorValue
        {
            get
            {
                int i = ColorIndex;
                if (!IsByAci) return System.Drawing.Color.FromArgb(255, 255, 255);
                if (i < 10)
                {
                    int[] t = { 0, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 };
                    return System.Drawing.Color.FromArgb(t[i] >> 16, (t[i] >> 8) & 255, t[i] & 255);
                }
                if (i >= 250) { int g = 51 + (i - 250) * 204 / 5; return System.Drawing.Color.FromArgb(g, g, g); }
                double h = (i / 10 - 1) * 15, v = new[] { 1, 0.8, 0.6, 0.5, 0.3 }[(i % 10) / 2], s = i % 2 == 0 ? 1 : 0.5;
                double k(double n) { double x = (n + h / 60) % 6; return v - v * s * Math.Max(0, Math.Min(Math.Min(x, 4 - x), 1)); }
                return System.Drawing.Color.FromArgb((int)Math.Round(k(5) * 255), (int)Math.Round(k(3) * 255), (int)Math.Round(k(1) * 255));
            }
        }

        public override bool Equals(object obj) => obj is Color c && c.Metoda == Metoda && c.ColorIndex == ColorIndex;
        public override int GetHashCode() => ColorIndex;
    }

    public struct Transparency { }
}
