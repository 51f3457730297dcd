using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Galtalio
{
    /// <summary>Podatki GALTALIO, zapisani v XDATA entitete kot nizi "KLJUČ=vrednost".</summary>
    public static class Podatki
    {
        /// <summary>Ključi ne ločijo velikih in malih črk; brez XDATA je slovar prazen, nikoli null.</summary>
        public static Dictionary<string, string> Slovar(Entity ent)
        {
            var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ResultBuffer rb = null;
            // Only XDATA registered under "GALTALIO" is read; entities without it give an empty
            // dictionary.
            try { rb = ent.GetXDataForApplication("GALTALIO"); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
            if (rb == null) return p;
            using (rb)
                foreach (var tv in rb)
                    if (tv.TypeCode == (short)DxfCode.ExtendedDataAsciiString)
                    {
                        string v = tv.Value as string ?? "";
                        int i = v.IndexOf('=');
                        // Entries are "KEY=value" strings; a string with no key before '=' is
                        // ignored, and for a repeated key the first value is kept.
                        if (i > 0 && !p.ContainsKey(v.Substring(0, i)))
                            p[v.Substring(0, i)] = v.Substring(i + 1).Trim();
                    }
            return p;
        }
    }
}
