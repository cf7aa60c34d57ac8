/*
 * Shows a read-only help window in which an owner-drawn list of section titles on the left drives
 * a formatted rich-text pane on the right. The titles and the rendered content both come from the
 * static `Sezioni` array, so a list index is also an index into that array. When the selection
 * changes, `ScriviSezione` clears the pane and appends its runs in order: title, intro, optional
 * numbered steps and an optional coloured note. The constructor sets `SelectedIndex` to 0 only
 * after the handler is attached, so the first section is already rendered when the window opens.
 */
using System.Runtime.InteropServices;

namespace PrepStep;

public class GuidaForm : Form
{
    // Colori usati dalla lista a sinistra, dal riquadro a destra e dal testo delle note
    // informative/di attenzione.
    private static readonly Color ColoreTesto = Color.FromArgb(40, 40, 40);
    /// <summary>
    /// The two note palettes are each a background plus a heading colour: `ScriviSezione` uses the
    /// first pair when `NotaAttenzione` is false and the second pair when it is true, and the note
    /// body text stays in `ColoreTesto` either way.
    /// </summary>
    private static readonly Color ColoreNotaInfoSfondo = Color.FromArgb(232, 240, 250);
    private static readonly Color ColoreNotaInfoTesto = Color.FromArgb(15, 65, 120);
    private static readonly Color ColoreNotaAttenzioneSfondo = Color.FromArgb(253, 240, 219);
    private static readonly Color ColoreNotaAttenzioneTesto = Color.FromArgb(140, 90, 10);

    /// <summary>
    /// Ogni voce della lista a sinistra: <c>Titolo</c> mostrato nella lista e, nel riquadro a
    /// destra, lo stesso flusso di testo per tutte (vedi <see cref="ScriviSezione" />).
    /// <paramref name="Passi" /> e <paramref name="NotaTesto" /> sono opzionali: una sezione può
    /// avere solo testo libero (<paramref name="Intro" />), solo passi numerati, solo una nota, o
    /// una qualsiasi combinazione.
    /// </summary>
    private sealed record Sezione(
        string Titolo,
        string Intro,
        string[]? Passi = null,
        string? NotaTesto = null,
        bool NotaAttenzione = false
    );

    // Tutto il contenuto della guida, nell'ordine in cui compare nella lista: le fasi del flusso
    // del programma (1..5) sono riproposte in linguaggio semplice, con le avvertenze pratiche
    // nelle stesse sezioni dei passi a cui si riferiscono anziche in una sezione a parte.
    private static readonly Sezione[] Sezioni =
    [
        new(
            "Panoramica",
            "PrepStep - Ixnonex prepara i file CAD Pro-ENGINEER/Creo da passare a Creo Distributed Batch per l'esportazione STEP: indicizza i file di una share di rete e guida attraverso 5 fasi, una alla volta, con \"Avanti\"/\"Indietro\".",
            null,
            "\"File ▸ Nuovo\" (Ctrl+N) azzera lo stato di distinta/raw/verifica per ripartire con una nuova distinta base, senza dover ricaricare il database."
        ),
        new(
            "Dove finiscono i file",
            "Tutto sta nella cartella di lavoro, che di default è la cartella di installazione (%LOCALAPPDATA%\\Programs\\PrepStep):",
            [
                "Il database cad_index.db sta sempre nella cartella di installazione.",
                "Il CSV di ogni distinta importata, \"raw\" (file CAD delle fasi 3-4) e \"step\" (STEP esportati da Creo, cartella che indichi tu a Creo) stanno nella cartella di lavoro. Il file .xls del gestionale resta dove l'hai preso.",
                "Per cambiare la cartella di lavoro: \"File ▸ Scegli cartella di lavoro...\" (viene ricordata agli avvii successivi).",
                "Per fare pulizia: \"File ▸ Pulisci raw e step...\" svuota \"raw\" e \"step\"; \"File ▸ Elimina CSV delle distinte...\" elimina i CSV, che altrimenti si accumulano uno per distinta. Nessuno dei due tocca il database.",
            ],
            "AppData è una cartella nascosta in Esplora file: per aprirla scrivi %LOCALAPPDATA%\\Programs\\PrepStep nella barra degli indirizzi (vale anche per scegliere \"step\" in Creo). Disinstallando il programma questi file restano: cancellali a mano se non servono più."
        ),
        new(
            "Prima di iniziare",
            "Prima di importare la prima distinta:",
            [
                "Serve accesso alla share di rete con i file CAD (di default X:\\).",
                "Serve l'estrazione \"Distinta Base\" da Fata (il gestionale): il file .xls così come Fata lo esporta, senza risalvarlo o convertirlo in altri formati — l'app riconosce da sola se sotto l'estensione .xls c'è XML o Excel binario vero.",
                "Se il file segue la convenzione di nome DBP_<codice>_<timestamp>, l'app aggiunge da sola l'assieme generale come componente in più: non serve fare nulla di diverso.",
                "Se non vuoi usare la cartella di installazione, scegli la cartella di lavoro (\"File ▸ Scegli cartella di lavoro...\") prima di importare la distinta: è lì che finiscono CSV, \"raw\" e, dopo l'esportazione con Creo, \"step\".",
                "Se la cartella di lavoro è già stata usata per un'altra distinta, conviene pulire \"raw\" e \"step\" prima di ripartire (\"File ▸ Pulisci raw e step...\"): \"File ▸ Nuovo\" azzera solo lo stato dell'app, non i file già copiati su disco.",
            ]
        ),
        new(
            "1. Database",
            "All'avvio l'app carica da sola \"cad_index.db\" dalla cartella di installazione. Un pallino verde/rosso indica se un database è caricato.",
            [
                "Pallino rosso (nessun database): premi \"Aggiorna indice\" per scansionare le cartelle di primo livello della share (X:\\) e crearlo. La prima volta richiede qualche minuto, i giri successivi aggiornano solo quello che è cambiato.",
                "Database da un'altra postazione: \"Apri DB...\" lo carica solo finché non chiudi il programma. Per usarlo sempre, copialo nella cartella di installazione come cad_index.db.",
            ]
        ),
        new(
            "2. Importa Distinta Base",
            "Due passi in sequenza:",
            [
                "Carica la distinta: trascina il file .xls nella finestra, oppure premi \"Scegli file distinta...\". Le righe importate compaiono nella griglia (Componente/Descrizione) e viene scritto un CSV nella cartella di lavoro.",
                "Verifica la presenza dei file sul server: compare solo dopo un import riuscito. Cerca ogni componente nel database — le righe della griglia si colorano di verde (trovato) o rosso (non trovato nell'indice).",
            ],
            "\"Avanti\" si sblocca solo dopo il passo 2, non basta il solo import: è il modo per accorgersi subito se il database è disallineato rispetto alla share prima di andare avanti.",
            true
        ),
        new(
            "3. Crea cartella raw",
            "Premi \"Crea cartella raw\": per ogni componente della distinta trovato nell'indice, l'app ne copia il file CAD dalla share nella cartella \"raw\" (dentro la cartella di lavoro). La griglia mostra il percorso CAD copiato per ogni componente."
        ),
        new(
            "4. Trova componenti referenziati",
            "Gli assiemi (.asm) referenziano altri file (sotto-assiemi, parti, componenti soppressi, riferimenti esterni) che Creo deve poter caricare insieme all'assieme principale, anche se non compaiono nella distinta del gestionale. Premi \"Trova componenti referenziati\": l'app legge i file .asm già in \"raw\", risolve ricorsivamente tutto l'albero e copia anche quei file in \"raw\".\n\nSi apre una finestra con l'elenco di quanto trovato e copiato, con in fondo eventuali codici non corrispondenti a nessun file indicizzato (possono essere disegni, componenti davvero mancanti, o falsi positivi — vale la pena controllarli). Da lì si può anche aprire direttamente la cartella \"raw\".",
            null,
            "Passo opzionale se la distinta contiene solo parti singole senza sotto-assiemi: in quel caso si può passare direttamente alla fase successiva."
        ),
        new(
            "5. Verifica completezza",
            "Mostra i file .asm della distinta già in \"raw\", trascinabili. Da qui il passaggio a Creo è manuale, fuori da quest'app:",
            [
                "Apri Creo Distributed Batch (dal menu Start di Windows, o dal file ptcdbatch.bat nella cartella bin dell'installazione Creo).",
                "Crea (o riusa, se già presente in azienda) un gruppo di attività per l'esportazione STEP: menu Actions ▸ New Task Group.",
                "Aggiungi i file: trascina i .asm dalla finestra dell'app (o dalla cartella \"raw\" in Esplora risorse) sul gruppo di attività, oppure sfoglia e selezionali a mano.",
                "Verifica che il gruppo di attività punti al config.pro/profilo di export STEP giusto (sezione Configuration Files) — di norma è già impostato una volta sola per tutti.",
                "Avvia l'elaborazione (Start/Run): Distributed Batch legge ogni .asm, con tutto l'albero di sotto-componenti già raccolto nelle fasi 3-4, ed esporta i file STEP nella cartella \"step\" (dentro la cartella di lavoro, accanto a \"raw\").",
            ],
            "Se Distributed Batch fallisce con \"[-4] Dati di input non completi\", quasi sempre manca un file nell'albero dei componenti — Creo non dice quale. Torna alla fase 4 e controlla l'elenco dei \"non trovati\": è il punto di partenza per capire cosa recuperare prima di riprovare.",
            true
        ),
        new(
            "Ripartire da capo",
            "Quando devi processare un'altra distinta, usa \"File ▸ Nuovo\" (Ctrl+N): svuota le griglie e la verifica delle fasi 2-5 e riporta al passo 2, senza dover ricaricare il database né cambiare la cartella di lavoro. Non cancella nessun file su disco: CSV, \"raw\" e \"step\" restano.",
            null,
            "Per ripulire le cartelle \"raw\" e \"step\" della cartella di lavoro prima di un nuovo giro (senza toccare l'indice), usa \"File ▸ Pulisci raw e step...\"; per eliminare i CSV che ogni distinta importata lascia nella cartella di lavoro, usa \"File ▸ Elimina CSV delle distinte...\"."
        ),
    ];

    /// <summary>Una RichTextBox che ignora i clic sinistri, destri e i doppi clic
    /// (WM_LBUTTONDOWN/WM_RBUTTONDOWN/WM_LBUTTONDBLCLK), mostra sempre il cursore a freccia
    /// (WM_SETCURSOR) e nasconde il caret dopo aver ricevuto il focus (WM_SETFOCUS): niente
    /// effetto "testo modificabile" e niente selezione.</summary>
    private sealed class TestoSolaLettura : RichTextBox
    {
        /// <summary>
        /// These are Win32 window message ids that `WndProc` compares against `m.Msg`; their values
        /// must match the Windows definitions or the filtering silently stops working.
        /// </summary>
        private const int WM_SETFOCUS = 0x0007;
        private const int WM_SETCURSOR = 0x0020;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_RBUTTONDOWN = 0x0204;

        /// <summary>
        /// Declared by hand because WinForms exposes no managed call to hide an edit control's
        /// caret; the return value is not checked.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool HideCaret(nint hWnd);

        /// <summary>
        /// Returning without calling `base.WndProc` drops the message entirely, so the underlying
        /// control never sees those clicks and cannot place the caret or start a selection.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_LBUTTONDOWN:
                case WM_LBUTTONDBLCLK:
                case WM_RBUTTONDOWN:
                    return;
                // A nonzero `m.Result` tells Windows the cursor was already set, so the control's
                // default text cursor is not put back over the arrow.
                case WM_SETCURSOR:
                    Cursor.Current = Cursors.Arrow;
                    m.Result = (nint)1;
                    return;
            }

            // Focus is still handed to the base control first; the caret is hidden only
            // afterwards, once the control's own focus handling has run.
            base.WndProc(ref m);
            if (m.Msg == WM_SETFOCUS)
                HideCaret(Handle);
        }
    }

    public GuidaForm()
    {
        Text = "Guida";
        ClientSize = new Size(1000, 680);
        MinimumSize = new Size(640, 440);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.5f);

        // `ExtractAssociatedIcon` throws on a bad or unreadable path; only those two exception
        // types are swallowed, leaving the form's default icon, and anything else still
        // propagates.
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            /* Icona opzionale, nessun impatto funzionale */
        }

        // Fixed 40-pixel strip whose single label fills it, with a 16-pixel left padding lining
        // the title up with the list text below.
        var barraSuperiore = new Panel
        {
            Dock = DockStyle.Top,
            Height = 40,
            BackColor = SystemColors.ControlLight,
        };
        barraSuperiore.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "Guida",
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(16, 0, 0, 0),
            Font = new Font(Font, FontStyle.Bold),
        });

        // Lista a sinistra: sfondo delle card, riga selezionata con sfondo blu primario e testo
        // bianco, niente blu di sistema.
        var lista = new ListBox
        {
            Dock = DockStyle.Left,
            Width = 230,
            IntegralHeight = false,
            BorderStyle = BorderStyle.None,
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = 34,
            BackColor = UiStile.ColoreSfondoCard,
        };
        // Only the titles are added, in array order, which is what lets `SelectedIndexChanged` use
        // the list index directly as an index into `Sezioni`.
        foreach (var sezione in Sezioni)
            lista.Items.Add(sezione.Titolo);
        // Called once per visible row; `e.Index` is -1 when the list paints with no item to draw,
        // and returning early avoids indexing `Items` with it.
        lista.DrawItem += (_, e) =>
        {
            if (e.Index < 0)
                return;
            var selezionata = (e.State & DrawItemState.Selected) != 0;
            // A new brush and font are created per row and disposed by `using` at the end of the
            // lambda, so repeated repaints do not leak GDI objects.
            using var sfondoPennello = new SolidBrush(
                selezionata ? UiStile.ColorePrimario : UiStile.ColoreSfondoCard
            );
            e.Graphics.FillRectangle(sfondoPennello, e.Bounds);
            var coloreTesto = selezionata ? Color.White : ColoreTesto;
            using var fontRiga = new Font(lista.Font, selezionata ? FontStyle.Bold : FontStyle.Regular);
            // The text box starts 16 pixels in from the row's left edge and is 20 pixels narrower,
            // leaving a 4-pixel right margin; e.g. on a 230-pixel row the text spans x 16 to 226,
            // and `EndEllipsis` cuts longer titles with "...".
            var rettangoloTesto = new Rectangle(
                e.Bounds.X + 16,
                e.Bounds.Y,
                e.Bounds.Width - 20,
                e.Bounds.Height
            );
            TextRenderer.DrawText(
                e.Graphics,
                lista.Items[e.Index].ToString()!,
                fontRiga,
                rettangoloTesto,
                coloreTesto,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
            );
        };

        // `ReadOnly` blocks typing, while `TabStop` false keeps keyboard focus from landing here;
        // mouse selection is blocked separately by the subclass.
        var testo = new TestoSolaLettura
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            TabStop = false,
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            Font = new Font(Font.FontFamily, 10f),
        };

        // The guard skips the case where the selection is cleared to -1, which would otherwise
        // index `Sezioni` out of range.
        lista.SelectedIndexChanged += (_, _) =>
        {
            if (lista.SelectedIndex >= 0)
                ScriviSezione(testo, Sezioni[lista.SelectedIndex]);
        };

        // The returned pair is split here: the first part is docked into the form below, the
        // second is the container that receives the close button.
        var (barraInferiore, pannelloDestra) = UiStile.FloatBar();
        var chiudi = new Button { Text = "Chiudi" };
        UiStile.Primario(chiudi);
        UiStile.Arrotonda(chiudi, 10);
        chiudi.Click += (_, _) => Close();
        pannelloDestra.Controls.Add(chiudi);
        // Assigning `CancelButton` makes Esc click this button, which closes the form just like a
        // mouse click on it.
        CancelButton = chiudi;

        // A RichTextBox has no padding of its own, so this white panel supplies the 24/20 pixel
        // margins around the text while matching its background.
        var contenitoreTesto = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24, 20, 24, 20),
            BackColor = Color.White,
        };
        contenitoreTesto.Controls.Add(testo);

        // WinForms docks the last-added control first, so the top bar is laid out first across the
        // full width, then the bottom bar, then the list on the left, and the Fill panel added
        // first takes whatever space remains.
        Controls.Add(contenitoreTesto);
        Controls.Add(lista);
        Controls.Add(barraInferiore);
        Controls.Add(barraSuperiore);

        // Changing from -1 to 0 raises `SelectedIndexChanged`, so the first section is written
        // into the pane before the form is shown.
        lista.SelectedIndex = 0;
    }

    /// <summary>
    /// Flusso uniforme per tutte le sezioni (stessa struttura del riquadro, diversi contenuti):
    /// titolo -> introduzione (intro) -> passi numerati (se presenti) -> nota informativa/di
    /// attenzione (se presente).
    /// </summary>
    private static void ScriviSezione(RichTextBox box, Sezione sezione)
    {
        // Without the clear, each selection would append its section after the previous one
        // instead of replacing it.
        box.Clear();

        // The title uses 14-point bold, body text 10-point regular, and step numbers and note
        // headings 10-point bold, all in the pane's font family.
        var fontTitolo = new Font(box.Font.FontFamily, 14f, FontStyle.Bold);
        var fontIntro = new Font(box.Font.FontFamily, 10f, FontStyle.Regular);
        var fontPasso = new Font(box.Font.FontFamily, 10f, FontStyle.Bold);

        // For "Panoramica", which has no steps but has a note, this yields the title, a blank
        // line, the intro, then a blank line and a "Nota" block in the info colours.
        AggiungiTesto(sezione.Titolo + "\n\n", fontTitolo, UiStile.ColorePrimario);
        AggiungiTesto(sezione.Intro + "\n", fontIntro, ColoreTesto);

        // The pattern rejects both null and an empty array, so a section with no steps gets no
        // extra blank line.
        if (sezione.Passi is { Length: > 0 })
        {
            AggiungiTesto("\n", fontIntro, ColoreTesto);
            for (int i = 0; i < sezione.Passi.Length; i++)
            {
                // Each step is two runs: the number, for example "1.  ", in bold primary colour,
                // then the text followed by "\n\n", which leaves a blank line between steps; both
                // runs use indent 8.
                AggiungiTesto($"{i + 1}.  ", fontPasso, UiStile.ColorePrimario, indent: 8);
                AggiungiTesto(sezione.Passi[i] + "\n\n", fontIntro, ColoreTesto, indent: 8);
            }
        }

        if (sezione.NotaTesto is not null)
        {
            var sfondo = sezione.NotaAttenzione
                ? ColoreNotaAttenzioneSfondo
                : ColoreNotaInfoSfondo;
            var testo = sezione.NotaAttenzione
                ? ColoreNotaAttenzioneTesto
                : ColoreNotaInfoTesto;
            // The heading word and both colours all follow the same `NotaAttenzione` flag, so a
            // note cannot mix the warning heading with the info palette.
            var intestazione = sezione.NotaAttenzione ? "Attenzione" : "Nota";
            AggiungiTesto("\n", fontIntro, ColoreTesto);
            // The leading space, plus the trailing space on the body line, widen the background
            // highlight by one character on each side, since `SelectionBackColor` colours only the
            // characters themselves.
            AggiungiTesto(" " + intestazione + "\n", fontPasso, testo, indent: 12, sfondo: sfondo);
            AggiungiTesto(" " + sezione.NotaTesto + " \n", fontIntro, ColoreTesto, indent: 12, sfondo: sfondo);
        }

        // This collapses the selection left by the last `AggiungiTesto` call to an empty caret at the
        // start, so no styled run stays highlighted as selected.
        box.SelectionStart = 0;
        box.SelectionLength = 0;

        // Appends one run of text and styles exactly that run. It records the old `TextLength` as
        // the start, appends, selects from the start to the new end and sets the font, colour,
        // background and indent. For example, with 20 characters already present, appending "1.  "
        // selects characters 20 to 24. Every property is set on each call, with `null` background
        // falling back to the box colour, so no formatting carries over from the previous run.
        void AggiungiTesto(
            string testo,
            Font font,
            Color colore,
            int indent = 0,
            Color? sfondo = null
        )
        {
            int inizio = box.TextLength;
            box.AppendText(testo);
            box.Select(inizio, box.TextLength - inizio);
            box.SelectionFont = font;
            box.SelectionColor = colore;
            box.SelectionBackColor = sfondo ?? box.BackColor;
            // `SelectionIndent` applies to the whole paragraphs the selection touches, so runs in
            // the same paragraph must share an indent, as the number and text of each step do.
            box.SelectionIndent = indent;
        }
    }
}
