/*
 * Runs ZRTEREN: after Prijava.Zahtevaj passes, the user picks two corners, and the rectangle is
 * normalised and checked for size. Its width and depth go to TerenOkno. If the dialog is
 * confirmed, the corners and the dialog's Argumenti are formatted into a zr:teren expression and
 * handed to Lisp.Poslji.
 */
using System;
using System.Globalization;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio
{
    /// <summary>
    /// Ukaz za izris terena: izbiro območja in nastavitev preda Lispovemu ukazu zr:teren.
    /// </summary>
    public static class UkaziTerena
    {
        /// <summary>
        /// Ukaz ZRTEREN: uporabnik izbere pravokotno območje v načrtu, nato v oknu nastavitev odloči,
        /// kaj bo narisal, in ukaz se pošlje Lispu.
        /// </summary>
        [CommandMethod("ZRTEREN")]
        public static void Teren()
        {
            if (!Prijava.Zahtevaj())
                return;
            if (!(Application.DocumentManager.MdiActiveDocument is { } doc))
                return;
            Editor ed = doc.Editor;
            var prviVogal = ed.GetPoint("\nPrvi vogal obmocja terena: ");
            if (prviVogal.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\nPreklicano.\n");
                return;
            }
            var opcije = new Autodesk.AutoCAD.EditorInput.PromptCornerOptions("\nNasprotni vogal: ", prviVogal.Value);
            var nasprotniVogal = ed.GetCorner(opcije);
            if (nasprotniVogal.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\nPreklicano.\n");
                return;
            }
            // Min/max normalisation makes x0,y0 the lower-left and x1,y1 the upper-right corner,
            // whichever direction the user dragged.
            double x0 = Math.Min(prviVogal.Value.X, nasprotniVogal.Value.X);
            double y0 = Math.Min(prviVogal.Value.Y, nasprotniVogal.Value.Y);
            double x1 = Math.Max(prviVogal.Value.X, nasprotniVogal.Value.X);
            double y1 = Math.Max(prviVogal.Value.Y, nasprotniVogal.Value.Y);
            // Each side must be at least 1 drawing unit.
            if (x1 - x0 < 1.0 || y1 - y0 < 1.0)
            {
                ed.WriteMessage("\nObmocje je premajhno.\n");
                return;
            }
            // Območja, večja od 4 km², bi se izrisovala predolgo.
            if ((x1 - x0) * (y1 - y0) > 4000000.0)
            {
                ed.WriteMessage("\nObmocje je vecje od 4 km2 - izris bi trajal predolgo. Razdeli ga na manjse dele.\n");
                return;
            }
            TerenOkno okno;
            // Building the window can throw, for example while loading its XAML or resources. The
            // failure is reported on the command line instead of escaping the command.
            try
            {
                okno = new TerenOkno(x1 - x0, y1 - y0);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nOkna ni bilo mogoce odpreti ({0}).\n", ex.Message);
                return;
            }
            // ShowModalWindow returns a nullable bool. Null is treated as a cancel, the same as
            // false.
            if (!(Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(okno) ?? false))
            {
                ed.WriteMessage("\nPreklicano.\n");
                return;
            }
            // Invariant formatting keeps a decimal point in the coordinates, so they read as
            // separate numbers in the Lisp expression.
            CultureInfo kultura = CultureInfo.InvariantCulture;
            string ukaz =
                $"(zr:teren {x0.ToString("0.###", kultura)} {y0.ToString("0.###", kultura)} {x1.ToString("0.###", kultura)} {y1.ToString("0.###", kultura)} \"{ZaLisp(okno.Argumenti)}\") ";
            Lisp.Poslji(doc, ukaz);
        }

        /// <summary>
        /// Removes double quotes, backslashes and parentheses, so the argument text cannot end the
        /// quoted Lisp string early or unbalance the expression's parentheses. Null becomes an
        /// empty string.
        /// </summary>
        private static string ZaLisp(string besedilo)
            => (besedilo ?? "").Replace("\"", "").Replace("\\", "").Replace("(", "").Replace(")", "").Trim();
    }
}
