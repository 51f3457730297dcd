/*
 * Runs the Python command-line module in a child process behind a modal progress window and
 * returns its exit code, and exposes that runner and a few drawing helpers to LISP. Tece builds
 * the process and wires its standard output and error into the window. It starts the process only
 * once the window has loaded, then blocks in ShowDialog until the window closes. Output arrives on
 * background threads and is passed to the window's dispatcher, where progress lines move the bar
 * and other lines go to the log. Except zr:tece, which answers -1, the LISP entry points answer
 * nil on failure.
 */
using System;
using System.Diagnostics;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace Galtalio
{
    /// <summary>
    /// Zagon Zarisovih orodij v Pythonu: v oknu NapredekOkno se prikaze napredek,
    /// dnevnik in gumb za preklic.
    ///
    /// Napredek: orodje zapise vrstico "NAPREDEK koliko/od opis"; ostale vrstice
    /// izhoda gredo v dnevnik okna, zadnja neprazna pa je koncno sporocilo.
    /// </summary>
    public static class Zagon
    {
        /// <summary>
        /// The trailing space is part of the prefix, and the match is ordinal and case-sensitive,
        /// so "napredek 1/2" is logged as ordinary text.
        /// </summary>
        private const string Oznaka = "NAPREDEK ";

        public static int Tece(string args, string podnaslov)
        {
            return Tece(args, podnaslov, true);
        }

        /// <summary>
        /// Returns the tool's exit code, 3 after a cancel, or -1 when Python is missing or no code
        /// was recorded before the dialog closed.
        /// </summary>
        public static int Tece(string args, string podnaslov, bool geodet)
        {
            // geodet: na konec ukaza se dodajo argumenti terena
            if (geodet)
            {
                // The result is concatenated directly onto args, so any separating space must come
                // from ArgumentiTerena.
                args += UkaziGeodeta.ArgumentiTerena(args);
            }
            string exe = Katalog.Python();
            if (!System.IO.File.Exists(exe))
            {
                Javi("Ne najdem okolja Python: " + exe);
                return -1;
            }
            // -u: nespojen izhod, da vrstica NAPREDEK pride do okna sproti, ne po kosih
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = "-u -m kaprostor.cli " + args,
                WorkingDirectory = Katalog.Koren(),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            psi.EnvironmentVariables["GALTALIO_NAPREDEK"] = "1";
            // If the project folder cannot be found, the variable is left unset and the run
            // continues.
            try { psi.EnvironmentVariables["GALTALIO_IZDELKI"] = Tabela.MapaProjekta(); }
            catch (Exception) { }

            var okno = new NapredekOkno(podnaslov);
            Zasidraj(okno);
            var postopek = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // Both values are touched only inside dispatcher callbacks, which run on the window's
            // thread, the caller's own thread, during ShowDialog.
            string zadnja = "";
            int koda = -1;

            // preklic: ubije Python
            okno.Prekini = () =>
            {
                // Kill can race with a natural exit and throw; the exception is ignored because
                // the Exited handler finishes the window either way.
                try
                {
                    if (!postopek.HasExited) postopek.Kill();
                }
                catch (Exception) { }
            };

            // Standard output and standard error share this handler, so error lines also reach the
            // log and can become the final message; a null Data marks the end of a stream.
            DataReceivedEventHandler prispela = (p, e) =>
            {
                if (e.Data == null) return;
                string v = e.Data;
                okno.Dispatcher.BeginInvoke((Action)(() =>
                {
                    int koliko, od;
                    string opisNapredka;
                    // A line with the prefix that Razberi rejects, such as "NAPREDEK done", falls
                    // through to the log.
                    if (v.StartsWith(Oznaka, StringComparison.Ordinal) &&
                        Razberi(v, out koliko, out od, out opisNapredka))
                    {
                        okno.Napreduj(koliko, od, opisNapredka);
                        return;
                    }
                    // Only non-blank lines replace zadnja, so trailing empty output keeps the last
                    // meaningful line as the final message.
                    if (v.Trim().Length > 0) zadnja = v.Trim();
                    okno.Dodaj(v);
                }));
            };
            postopek.OutputDataReceived += prispela;
            postopek.ErrorDataReceived += prispela;
            postopek.Exited += (p, e) =>
            {
                // WaitForExit without a timeout also waits for the asynchronous readers to reach
                // end of stream, so every output callback is queued before the completion callback
                // below.
                try { postopek.WaitForExit(); } catch (Exception) { }
                int k = Koda(postopek);
                okno.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // A cancelled run reports 3 and "Prekinjeno." whatever code the killed process
                    // left.
                    koda = okno.Prekinjeno ? 3 : k;
                    okno.Koncaj(koda, okno.Prekinjeno ? "Prekinjeno." : zadnja);
                }));
            };
            // Starting only after Loaded puts the window on screen before any output arrives, so a
            // start failure can be shown in it.
            okno.Loaded += (p, e) =>
            {
                try
                {
                    postopek.Start();
                    // With standard input closed, any read by the tool gets end of file instead of
                    // waiting.
                    try { postopek.StandardInput.Close(); } catch (Exception) { }
                    postopek.BeginOutputReadLine();
                    postopek.BeginErrorReadLine();
                }
                catch (Exception ex)
                {
                    okno.Dodaj("Postopka ni bilo mogoce zagnat: " + ex.Message);
                    okno.Koncaj(-1, ex.Message);
                }
            };
            try
            {
                okno.ShowDialog();
            }
            finally
            {
                // Disposing releases the process handle; it does not stop a process that is still
                // running.
                try { postopek.Dispose(); } catch (Exception) { }
            }
            return koda;
        }

        /// <summary>
        /// Razbere vrstico napredka "NAPREDEK 2/6 Izlocam pregrade": koliko je koncanih od
        /// koliko in opis.
        /// </summary>
        internal static bool Razberi(string vrstica, out int koliko, out int od, out string opis)
        {
            // The outputs are reset first; on false koliko may still hold a parsed value if only
            // od failed.
            koliko = 0; od = 0; opis = "";
            if (vrstica == null || !vrstica.StartsWith(Oznaka, StringComparison.Ordinal)) return false;
            // Example: "NAPREDEK 2/6 Izlocam pregrade" gives ulomek "2/6" and opis "Izlocam
            // pregrade"; "NAPREDEK 3/4" has no space, so ulomek is the whole rest and opis is
            // empty.
            string rep = vrstica.Substring(Oznaka.Length).Trim();
            int presledek = rep.IndexOf(' ');
            string ulomek = presledek < 0 ? rep : rep.Substring(0, presledek);
            opis = presledek < 0 ? "" : rep.Substring(presledek + 1).Trim();
            int posevnica = ulomek.IndexOf('/');
            // Rejects a missing slash and a leading one such as "/6"; "2/" fails in TryParse
            // instead.
            if (posevnica <= 0) return false;
            // Integer style allows a sign, and neither number is range-checked, so "-1/5" and
            // "7/0" both parse.
            return int.TryParse(ulomek.Substring(0, posevnica), System.Globalization.NumberStyles.Integer,
                 System.Globalization.CultureInfo.InvariantCulture, out koliko)
                && int.TryParse(ulomek.Substring(posevnica + 1), System.Globalization.NumberStyles.Integer,
                 System.Globalization.CultureInfo.InvariantCulture, out od);
        }

        private static int Koda(Process p)
        {
            // ExitCode throws when the process never started or has not exited, and that case
            // becomes -1.
            try { return p.ExitCode; }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// The host's main window becomes the dialog's owner, which keeps the dialog above it; if
        /// there is no handle or anything fails, the dialog stays unowned.
        /// </summary>
        private static void Zasidraj(System.Windows.Window okno)
        {
            try
            {
                var glavno = Process.GetCurrentProcess().MainWindowHandle;
                if (glavno != IntPtr.Zero)
                {
                    new System.Windows.Interop.WindowInteropHelper(okno).Owner = glavno;
                }
            }
            catch (Exception) { }
        }

        private static void Javi(string sporocilo)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed != null) ed.WriteMessage("\n" + sporocilo + "\n");
        }

        /// <summary>(zr:ima-modul "Galtalio...") - LISP pred dejanjem, ki zahtevajo modul.</summary>
        [LispFunction("zr:ima-modul")]
        public static object ImaModulIzLispa(ResultBuffer zahteva)
        {
            string modul = "";
            if (zahteva != null)
            {
                // Only the first argument is read; if it is not a string, the module name is
                // empty.
                foreach (var dat in zahteva) { modul = dat.Value as string ?? ""; break; }
            }
            try
            {
                // Answers T when the module is available; otherwise it prints Licenca's
                // explanation and answers nil, as it also does on an exception.
                if (Licenca.ImaModul(modul)) return true;
                Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                if (ed != null) ed.WriteMessage("\n" + Licenca.BrezModula(modul) + "\n");
                return null;
            }
            catch (Exception ex)
            {
                Prijava.Javi("preverba modula", ex);
                return null;
            }
        }

        /// <summary>(zr:mapa-izdelkov) - mapa CAD izdelkov v projektu, nil ob napaki.</summary>
        [LispFunction("zr:mapa-izdelkov")]
        public static object MapaIzdelkovIzLispa(ResultBuffer zahteva)
        {
            try { return Tabela.MapaProjekta(); }
            catch (Exception) { return null; }
        }

        /// <summary>(zr:tece "zapovedno-vrstico" "Podnaslov") - LISP proceduram.</summary>
        [LispFunction("zr:tece")]
        public static object TeceIzLispa(ResultBuffer zahteva)
        {
            string args = "";
            string podnaslov = "";
            if (zahteva != null)
            {
                int i = 0;
                // Non-strings are skipped without being counted, so the first two strings become
                // the arguments and the subtitle, and any later ones are ignored.
                foreach (TypedValue dat in zahteva)
                {
                    string v = dat.Value as string;
                    if (v == null) continue;
                    if (i == 0) args = v;
                    else if (i == 1) podnaslov = v;
                    i++;
                }
            }
            // Terrain arguments are appended, because this overload sets geodet.
            try { return Tece(args, podnaslov); }
            catch (Exception ex)
            {
                Prijava.Javi("zagon Pythona", ex);
                return -1;
            }
        }

        /// <summary>(zr:vstavi "pot/izdelek.dxf") - DXF orodij v modelni prostor na njegove koordinate; T ali nil.</summary>
        [LispFunction("zr:vstavi")]
        public static object VstaviIzLispa(ResultBuffer zahteva)
        {
            string pot = "";
            if (zahteva != null)
            {
                // Only the first argument is taken as the path; an empty or non-string argument
                // gives a path that fails the existence check.
                foreach (var dat in zahteva) { pot = dat.Value as string ?? ""; break; }
            }
            if (!System.IO.File.Exists(pot))
            {
                Javi("Ne najdem datoteke: " + pot);
                return null;
            }
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                // The file is read into a side drawing first, so a file that cannot be read leaves
                // the drawing as it was; Insert brings its layers, blocks, attributes and XData.
                using (Database vir = new Database(false, true))
                {
                    vir.DxfIn(pot, null);
                    // The lock is needed to write into the active drawing from a LISP call.
                    using (doc.LockDocument())
                    {
                        // The identity transform keeps the DXF's own coordinates.
                        doc.Database.Insert(Autodesk.AutoCAD.Geometry.Matrix3d.Identity, vir, false);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Javi("Datoteke ni mogoce prebrati: " + pot + " (" + ex.Message + ")");
                return null;
            }
        }

        /// <summary>(zr:odstrani-sloje '("SLOJ" ...)) - izbrise entitete na slojih in sloje same; nil brez slojev.</summary>
        [LispFunction("zr:odstrani-sloje")]
        public static object OdstraniSlojeIzLispa(ResultBuffer zahteva)
        {
            // Names are compared case-insensitively, so "Voda" and "VODA" count once.
            var imena = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (zahteva != null)
            {
                // The list's begin and end marks carry no string, so only the names are kept.
                foreach (TypedValue dat in zahteva) { if (dat.Value is string v) imena.Add(v); }
            }
            if (imena.Count == 0) return null;
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                Database db = doc.Database;
                using (doc.LockDocument())
                using (Transaction t = db.TransactionManager.StartTransaction())
                {
                    // Only model space is scanned, so entities on these layers in layouts or block
                    // definitions are left in place.
                    foreach (ObjectId id in (BlockTableRecord)t.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                    {
                        Entity ent = t.GetObject(id, OpenMode.ForRead) as Entity;
                        // Entities on a locked layer are erased too.
                        if (ent != null && imena.Contains(ent.Layer)) t.GetObject(id, OpenMode.ForWrite, false, true).Erase();
                    }
                    LayerTable lt = (LayerTable)t.GetObject(db.LayerTableId, OpenMode.ForRead);
                    string trenutni = ((LayerTableRecord)t.GetObject(db.Clayer, OpenMode.ForRead)).Name;
                    // Names with no layer in the table are skipped, so unknown names cause no
                    // error.
                    foreach (string ime in imena)
                    {
                        // Layer 0 and the current layer cannot be erased, so they are only emptied.
                        if (!lt.Has(ime) || ime == "0" || string.Equals(ime, trenutni, StringComparison.OrdinalIgnoreCase)) continue;
                        t.GetObject(lt[ime], OpenMode.ForWrite).Erase();
                    }
                    t.Commit();
                }
                return true;
            }
            catch (Exception ex)
            {
                // The transaction was never committed, so a failure partway erases nothing.
                Prijava.Javi("odstranitev slojev", ex);
                return null;
            }
        }
    }
}
