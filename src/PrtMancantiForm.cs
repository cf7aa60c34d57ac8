/*
 * The result of step 4: the referenced components found and copied into raw, with their type and
 * source path, followed by the referenced codes that match no indexed file. The bar at the bottom
 * opens the raw folder in Explorer or closes the window.
 */
using System.Diagnostics;

namespace PrepStep;

/// <summary>Elenco dei componenti referenziati trovati e dei codici non trovati.</summary>
public sealed class PrtMancantiForm : Form
{
    public PrtMancantiForm(List<(string codice, string tipo, string percorso)> trovati, List<string> nonTrovati, string cartellaRaw)
    {
        Text = "Componenti referenziati";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ClientSize = new Size(760, 480);

        var lista = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
        lista.Columns.Add("Codice", 160);
        lista.Columns.Add("Tipo", 60);
        lista.Columns.Add("Percorso", 520);
        var gruppoTrovati = new ListViewGroup($"Trovati e copiati in raw ({trovati.Count})");
        var gruppoNonTrovati = new ListViewGroup($"Non trovati nell'indice ({nonTrovati.Count})");
        lista.Groups.AddRange([gruppoTrovati, gruppoNonTrovati]);
        foreach (var (codice, tipo, percorso) in trovati)
            lista.Items.Add(new ListViewItem([codice, tipo, percorso], gruppoTrovati));
        // Not-found codes have no file, so only the code column is filled, in red.
        foreach (var codice in nonTrovati)
            lista.Items.Add(new ListViewItem([codice, "", ""], gruppoNonTrovati) { ForeColor = Color.DarkRed });

        var (barra, pulsanti) = UiStile.FloatBar();
        var chiudi = new Button { Text = "Chiudi" };
        UiStile.Primario(chiudi);
        chiudi.Click += (_, _) => Close();
        var apri = new Button { Text = "Apri cartella raw", Margin = new Padding(8, 0, 0, 0) };
        UiStile.Secondario(apri);
        apri.Click += (_, _) =>
        {
            try
            {
                Process.Start("explorer.exe", $"\"{cartellaRaw}\"");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Impossibile aprire Esplora risorse:\n" + ex.Message, "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        UiStile.Arrotonda(chiudi, 10);
        UiStile.Arrotonda(apri, 10);
        pulsanti.Controls.AddRange([chiudi, apri]);
        CancelButton = chiudi;

        Controls.AddRange([lista, barra]);
    }
}
