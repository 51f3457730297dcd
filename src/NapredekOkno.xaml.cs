/*
 * Progress window for a long task. Dodaj appends log lines, Napreduj moves the bar, and Koncaj
 * ends the run: it closes the window on codes 0 or 3 and otherwise shows the error. While running,
 * the button and any attempt to close the window both become a cancel request passed to Prekini;
 * after Koncaj the button only closes. The style dictionary is merged before InitializeComponent
 * so the XAML's resource lookups find it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galtalio;

public partial class NapredekOkno : Window
{
    public bool Prekinjeno { get; private set; }
    public System.Action? Prekini { get; set; }
    private readonly System.Text.StringBuilder _besedilo = new();
    private bool _tece = true;
    private bool _samodejnoZapri;

    public NapredekOkno(string podnaslov)
    {
        Resources.MergedDictionaries.Add(Slog.Slovar());
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(podnaslov)) Podnaslov.Text = podnaslov;
    }

    /// Doda vrstico v izpis in ga pomakne na konec.
    public void Dodaj(string vrstica)
    {
        if (vrstica == null) return;
        _besedilo.AppendLine(vrstica);
        // The whole log text is rebuilt on each call.
        Izpis.Text = _besedilo.ToString();
        Izpis.ScrollToEnd();
    }

    public void Napreduj(int koliko, int od, string opis)
    {
        // When od is zero or less, the bar is left as it is and only the description changes.
        if (od > 0)
        {
            Vrstica.IsIndeterminate = false;
            Vrstica.Maximum = od;
            Vrstica.Value = System.Math.Min(koliko, od);
            Korak.Text = string.IsNullOrWhiteSpace(opis) ? $"{koliko} od {od}" : $"{koliko} od {od}  -  {opis}";
        }
        else if (!string.IsNullOrWhiteSpace(opis))
            Korak.Text = opis;
    }

    public void Koncaj(int koda, string sporocilo)
    {
        _tece = false;
        Vrstica.IsIndeterminate = false;
        // Code 0 means done and code 3 means cancelled; both close the window. Any other code
        // keeps it open with the message and a Close button.
        if (koda == 0 || koda == 3)
        {
            if (koda == 0) Vrstica.Value = Vrstica.Maximum;
            Korak.Text = koda == 0 ? "Koncano." : "Prekinjeno.";
            // OnClosing reads this flag, so it is set before Close.
            _samodejnoZapri = true;
            Close();
        }
        else
        {
            Vrstica.Foreground = System.Windows.Media.Brushes.IndianRed;
            Korak.Text = "Ni uspelo.";
            Stanje.Text = sporocilo ?? "";
            Tipka.Content = "Zapri";
            Izpis.ScrollToEnd();
        }
    }

    private void Tipka_Click(object posiljatelj, RoutedEventArgs e)
    {
        if (!_tece) { Close(); return; }
        // The window stays open until Koncaj; disabling the button stops repeated requests, and
        // stopping the work is left to Prekini.
        Prekinjeno = true;
        Tipka.IsEnabled = false;
        Korak.Text = "Prekinjam ...";
        Prekini?.Invoke();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing the window while running is cancelled and handled as a press of the button.
        if (_tece && !_samodejnoZapri)
        {
            e.Cancel = true;
            Tipka_Click(this, null!);
            return;
        }
        base.OnClosing(e);
    }
}
