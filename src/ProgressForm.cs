/*
 * Shows scan progress in a fixed dialog. Each ScanProgress passed to Aggiorna rewrites the folder
 * label, a percentage bar, the counts and a time estimate. The cancel button only raises
 * Annullato, so stopping the scan and closing the window are left to the subscriber. With
 * ControlBox off, the title bar offers no way to close it.
 */
namespace PrepStep;

/// <summary>Finestra di avanzamento della scansione.</summary>
public sealed class ProgressForm : Form
{
    const int Margine = 16;

    readonly Label _lblCartella = new();
    readonly ProgressBar _bar = new();
    readonly Label _lblConteggio = new();
    readonly Label _lblDettaglio = new();
    readonly Label _lblEta = new();
    readonly Button _btnAnnulla = new();
    readonly ToolTip _tipCartella = new();

    public event EventHandler? Annullato;

    public ProgressForm()
    {
        Text = "Aggiornamento indice";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ControlBox = false;
        ClientSize = new Size(420, 190);

        _lblCartella.Text = "Preparazione...";
        _lblCartella.Location = new Point(Margine, Margine);
        _lblCartella.AutoSize = false;
        _lblCartella.AutoEllipsis = true;
        // The label has a fixed width and ends in an ellipsis when the text is too long; the
        // tooltip set in Aggiorna shows the full text.
        _lblCartella.Size = new Size(ClientSize.Width - Margine * 2, 20);

        _bar.Location = new Point(Margine, 40);
        _bar.Size = new Size(ClientSize.Width - Margine * 2, 24);
        _bar.Minimum = 0;
        _bar.Maximum = 100;

        _lblConteggio.Location = new Point(Margine, 72);
        _lblConteggio.AutoSize = true;
        _lblDettaglio.Location = new Point(Margine, 96);
        _lblDettaglio.AutoSize = true;
        _lblEta.Location = new Point(Margine, 120);
        _lblEta.AutoSize = true;

        _btnAnnulla.Text = "Annulla";
        _btnAnnulla.Size = new Size(90, 28);
        // Only raises the event; the form does not close itself.
        _btnAnnulla.Click += (_, e) => Annullato?.Invoke(this, e);

        Controls.AddRange([_lblCartella, _bar, _lblConteggio, _lblDettaglio, _lblEta, _btnAnnulla]);

        // Placed after the size is set, in the bottom-right corner: 420-16-90 = 314 and 190-16-28
        // = 146.
        _btnAnnulla.Location = new Point(
            ClientSize.Width - Margine - _btnAnnulla.Width,
            ClientSize.Height - Margine - _btnAnnulla.Height);
    }

    public void Aggiorna(ScanProgress p)
    {
        _lblCartella.Text = "Scansione: " + p.Cartella;
        _tipCartella.SetToolTip(_lblCartella, _lblCartella.Text);

        // The denominator is a snapshot from before the scan, so the count can exceed it: 1,200 of
        // 1,000 is 120%, clamped to 100.
        _bar.Value = p.PrevistiTotali > 0
            ? (int)Math.Clamp(100.0 * p.FattiTotali / p.PrevistiTotali, 0, 100)
            : 0;

        // The "~" marks the total as an estimate from before the scan.
        _lblConteggio.Text = p.PrevistiTotali > 0
            ? $"{p.FattiTotali:N0} / ~{p.PrevistiTotali:N0} file"
            : $"{p.FattiTotali:N0} file processati";

        _lblDettaglio.Text = $"nuovi: {p.Nuovi:N0}   aggiornati: {p.Aggiornati:N0}   "
            + $"invariati: {p.Invariati:N0}" + (p.Rimossi > 0 ? $"   rimossi: {p.Rimossi:N0}" : "");

        _lblEta.Text = $"Trascorso: {FormatTempo(p.Trascorso)}   —   {StimaRimanente(p)}";
    }

    private static string StimaRimanente(ScanProgress p)
    {
        if (p.PrevistiTotali <= 0 || p.FattiTotali <= 0)
            return "stima non disponibile";

        // For example, 500 files in 10 s is a rate of 50 per second, so 1,000 expected leaves 500
        // / 50 = 10 s. The 0.001 floor avoids dividing by zero right at the start.
        double velocita = p.FattiTotali / Math.Max(p.Trascorso.TotalSeconds, 0.001);
        if (velocita <= 0d)
            return "stima non disponibile";

        // Once the count passes the expected total, the remaining time is 0.
        var rimanente = TimeSpan.FromSeconds(Math.Max(p.PrevistiTotali - p.FattiTotali, 0) / velocita);
        return "tempo rimanente stimato: " + FormatTempo(rimanente);
    }

    private static string FormatTempo(TimeSpan t)
    {
        // Hours come from TotalHours, so spans past a day are not wrapped: 3,725 s gives "1h 2m
        // 5s".
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes}m {t.Seconds}s";
        if (t.TotalMinutes >= 1) return $"{t.Minutes}m {t.Seconds}s";
        return $"{t.Seconds}s";
    }
}
