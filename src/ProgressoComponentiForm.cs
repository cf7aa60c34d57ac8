/*
 * Shows the step-4 walk of referenced components in a fixed dialog: a bar and a count of the
 * assemblies read. The total grows as new sub-assemblies are queued. With ControlBox off, the
 * title bar offers no way to close it; Form1 closes it when the walk ends.
 */
namespace PrepStep;

/// <summary>Finestra di avanzamento della ricerca dei componenti referenziati.</summary>
public sealed class ProgressoComponentiForm : Form
{
    const int Margine = 16;

    readonly ProgressBar _bar = new();
    readonly Label _lblConteggio = new();

    public ProgressoComponentiForm()
    {
        Text = "Ricerca componenti referenziati";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ControlBox = false;
        ClientSize = new Size(420, 96);

        _bar.Location = new Point(Margine, Margine);
        _bar.Size = new Size(ClientSize.Width - Margine * 2, 24);

        _lblConteggio.Text = "Preparazione...";
        _lblConteggio.Location = new Point(Margine, 52);
        _lblConteggio.AutoSize = true;

        Controls.AddRange([_bar, _lblConteggio]);
    }

    /// <summary>Sets the bar to fatti of totale, for example "12 / 40 assiemi analizzati".</summary>
    public void Aggiorna(int fatti, int totale)
    {
        _bar.Maximum = Math.Max(totale, 1);
        _bar.Value = Math.Clamp(fatti, 0, _bar.Maximum);
        _lblConteggio.Text = $"{fatti:N0} / {totale:N0} assiemi analizzati";
    }
}
