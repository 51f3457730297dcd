/*
 * Ribbon button command that takes a command string from its parameter and passes it to
 * Lisp.Poslji for the active document. It is always executable and never raises CanExecuteChanged.
 */
using System;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Galtalio
{
    // Ukaz gumba na traku: pošlje Lispov ukaz iz parametra v aktivni dokument.
    internal class UkazTraku : ICommand
    {
        public bool CanExecute(object parameter) => true;
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public void Execute(object parameter)
        {
            // Accepts either a RibbonCommandItem whose CommandParameter is a string, or a plain
            // string. Anything else gives null and the call does nothing.
            var ukaz = (parameter as RibbonCommandItem)?.CommandParameter as string ?? parameter as string;
            if (!(Application.DocumentManager.MdiActiveDocument is { } dok) || string.IsNullOrEmpty(ukaz))
                return;
            Lisp.Poslji(dok, ukaz);
        }
    }
}
