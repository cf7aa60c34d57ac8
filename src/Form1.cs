/*
 * Drives a five-step wizard window for one bill of materials at a time. The phase panels are built
 * once and swapped by VaiAllaFase, which lets the user move forward only when AvantiConsentito
 * finds the fields the current step fills: the database path, the imported rows, the presence
 * check and the raw folder. The steps use those fields in order. Bill codes are looked up in the
 * SQLite index, and the matching files are copied into the working folder's raw subfolder. A
 * breadth-first walk over the copied assemblies then copies their referenced components into the
 * same folder, and the last step lists the bill's copied assemblies for dragging out as files.
 */
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO.Compression;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace PrepStep;

/// <summary>
/// Holds all wizard state in its fields. The component walk runs on a pool thread through Task.Run
/// while a modal progress dialog blocks the window until it ends.
/// </summary>
public class Form1 : Form
{
    /// <summary>
    /// Phase titles. The array length sets the number of panels, bounds VaiAllaFase and hides
    /// Avanti on the last index, so this order must match the panel indices assigned in BuildUi.
    /// </summary>
    private static readonly string[] NomiFasi = { "1. Database", "2. Importa Distinta Base", "3. Crea cartella raw", "4. Trova componenti referenziati", "5. Verifica completezza" };
    private static readonly string[] TipiPredefiniti = { "prt", "asm" };

    /// <summary>
    /// Per-user settings folder under the roaming application data path; it is created on the first
    /// save.
    /// </summary>
    private static readonly string CartellaImpostazioni = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrepStep");
    /// <summary>
    /// Plain-text file that holds only the last chosen working folder path.
    /// </summary>
    private static readonly string PercorsoImpostazioniCartella = Path.Combine(CartellaImpostazioni, "ultima_cartella_lavoro.txt");

    /// <summary>
    /// Read by the indicator's Paint handler; each writer calls Invalidate afterwards so the dot is
    /// repainted.
    /// </summary>
    private bool _dbCaricato = false;
    /// <summary>
    /// Index into NomiFasi and _panelFasi of the visible phase.
    /// </summary>
    private int _faseAttuale = 0;
    /// <summary>
    /// Root scanned by Aggiorna indice; the scan is refused when this path does not exist.
    /// </summary>
    private const string RadiceDiscoDefault = @"X:\";
    /// <summary>
    /// Set only after CaricaDatabase has queried the file successfully; while it is null, phase 0
    /// cannot be left.
    /// </summary>
    private string? _dbPath;
    /// <summary>
    /// Stays null until the Load handler runs InizializzaCartellaLavoro, so the phase-0 gate is
    /// closed during construction.
    /// </summary>
    private string _cartellaLavoro = null!;
    /// <summary>
    /// Source file of the current bill; cleared on a failed import or a new extraction.
    /// </summary>
    private string? _percorsoInputCorrente;
    /// <summary>
    /// Rows of the current bill as code and description; the codes are what gets matched against
    /// the index.
    /// </summary>
    private List<(string componente, string descrizione)>? _righeCorrenti;
    /// <summary>
    /// Result of the last presence check, mapping each code to its newest paths. Null means the
    /// current bill has not been checked, which blocks leaving phase 1.
    /// </summary>
    private Dictionary<string, List<string>>? _ultimaVerifica;
    /// <summary>
    /// Raw folder of the current bill. It stays null until CreaCartellaRaw runs, and both the tree
    /// walk and the asm preview depend on it.
    /// </summary>
    private string? _ultimaCartellaRaw;

    /// <summary>
    /// One panel per phase, filled in BuildUi in the order of NomiFasi.
    /// </summary>
    private readonly Panel[] _panelFasi = new Panel[NomiFasi.Length];
    private readonly Panel _faseContainer = new() { Dock = DockStyle.Fill };
    private readonly Label _lblFase = new();
    private readonly Button _btnIndietro = new();
    private readonly Button _btnAvanti = new();
    private readonly Button _btnApriDb = new();
    private readonly Button _btnAggiorna = new();
    private readonly Button _btnCreaRaw = new();
    private readonly Button _btnTrovaPrt = new();
    private readonly Button _btnVerifica = new();
    private readonly FlowLayoutPanel _rigaVerifica = new();
    private readonly ListView _lstAnteprimaAsm = new();
    private readonly Label _lblStatus = new();
    private readonly Label _lblDb = new();
    private readonly Label _lblUltimoAggiornamento = new();
    private readonly Panel _indicatoreDb = new();
    private readonly DataGridView _gridImport = new();
    private readonly DataGridView _gridRaw = new();
    private readonly Label _lblImportStatus = new();
    private readonly ToolTip _tipImportStatus = new();
    private readonly MenuStrip _menu = new();
    private readonly ToolStripMenuItem _mnuNuovaEstrazione = new("Nuovo");
    private readonly ToolStripMenuItem _mnuPulisci = new("Pulisci raw e step...");
    private readonly ToolStripMenuItem _mnuEliminaCsv = new("Elimina CSV delle distinte...");
    private readonly ToolStripMenuItem _mnuCambiaCartella = new("Scegli cartella di lavoro...");
    /// <summary>
    /// Designer container, released in Dispose.
    /// </summary>
    private IContainer components = null!;

    public Form1()
    {
        // Runs first so the client size and font scaling are set before BuildUi adds the docked
        // controls.
        InitializeComponent();
        BuildUi();

        // Loading happens on Load rather than here, so until then Avanti stays disabled on phase
        // 0. The database loads before the folder, and both paths end in AggiornaStatoAvanti, so
        // the gate is rechecked once both are set.
        Load += (_, _) =>
        {
            InizializzaDatabase();
            InizializzaCartellaLavoro();
        };
    }

    private void BuildUi()
    {
        AllowDrop = true;
        // Accepts a drag only when it carries file paths; anything else shows the no-drop cursor.
        DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        DragDrop += (_, e) =>
        {
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            {
                // Only the first dropped file is imported, whichever phase is showing; the other
                // files are ignored.
                ImportaDistinta(files[0]);
            }
        };
        var assemblyVersion = typeof(Form1).Assembly.GetName().Version;
        Text = "PrepStep - Ixnonex " + assemblyVersion?.ToString(3);
        // Niente MaximumSize fisso: la finestra si adatta al contenuto al resize (AutoSize=true
        // sui pannelli); MinimumSize è solo una soglia d'usabilità per evitare tabelle troppo
        // schiacciate a finestre minuscole.
        MinimumSize = new Size(760, 480);
        Font = new Font("Segoe UI", 9.5f);
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            // Resta l'icona di default se l'exe non ha icona associata o non è leggibile.
        }

        var statusBar = new Panel { Dock = DockStyle.Bottom, Height = 40, BackColor = SystemColors.ControlLight };
        _lblFase.Dock = DockStyle.Fill;
        _lblFase.TextAlign = ContentAlignment.MiddleLeft;
        _lblFase.Padding = new Padding(12, 0, 0, 0);
        _lblFase.Font = new Font(Font, FontStyle.Bold);
        statusBar.Controls.Add(_lblFase);

        // FloatBar returns the outer bar that is added to the form and the inner panel that hosts
        // the two navigation buttons.
        var (navBar, floatNav) = UiStile.FloatBar();
        _btnAvanti.Text = "Avanti ›";
        UiStile.Primario(_btnAvanti);
        _btnIndietro.Text = "‹ Indietro";
        _btnIndietro.Margin = new Padding(8, 0, 0, 0);
        UiStile.SecondarioPieno(_btnIndietro);
        // Widths are equalised so both buttons keep the same size whatever their text.
        UiStile.LarghezzaUguale(_btnAvanti, _btnIndietro);
        UiStile.Arrotonda(_btnAvanti, 10);
        UiStile.Arrotonda(_btnIndietro, 10);
        // Avanti and Indietro move by one; VaiAllaFase discards out-of-range targets and blocked
        // forward moves.
        _btnAvanti.Click += (_, _) => VaiAllaFase(_faseAttuale + 1);
        floatNav.Controls.Add(_btnAvanti);
        _btnIndietro.Click += (_, _) => VaiAllaFase(_faseAttuale - 1);
        floatNav.Controls.Add(_btnIndietro);

        var status = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = SystemColors.ControlLight };
        _lblStatus.Dock = DockStyle.Fill;
        _lblStatus.TextAlign = ContentAlignment.MiddleLeft;
        _lblStatus.Padding = new Padding(12, 0, 0, 0);
        _lblStatus.Text = "Pronto.";
        status.Controls.Add(_lblStatus);

        // These indices are the phase numbers tested by AvantiConsentito and by the phase-4
        // preview refresh, so they must stay aligned with NomiFasi.
        _panelFasi[0] = BuildFaseDatabase();
        _panelFasi[1] = BuildFaseImporta();
        _panelFasi[2] = BuildFaseCreaRaw();
        _panelFasi[3] = BuildFaseTrovaComponenti();
        _panelFasi[4] = BuildFaseVerifica();
        // All panels share the container and fill it; only the one for _faseAttuale is made
        // visible.
        foreach (var panel in _panelFasi)
        {
            panel.Dock = DockStyle.Fill;
            panel.Visible = false;
            _faseContainer.Controls.Add(panel);
        }

        var mnuFile = new ToolStripMenuItem("File");
        _mnuNuovaEstrazione.ShortcutKeys = Keys.Control | Keys.N;
        _mnuNuovaEstrazione.Click += (_, _) => NuovaEstrazione();
        mnuFile.DropDownItems.Add(_mnuNuovaEstrazione);
        _mnuCambiaCartella.Click += (_, _) => ScegliCartellaLavoro();
        mnuFile.DropDownItems.Add(_mnuCambiaCartella);
        _mnuPulisci.Click += (_, _) => PulisciRawEStep();
        mnuFile.DropDownItems.Add(_mnuPulisci);
        _mnuEliminaCsv.Click += (_, _) => EliminaCsv();
        mnuFile.DropDownItems.Add(_mnuEliminaCsv);

        var mnuAiuto = new ToolStripMenuItem("Aiuto");
        var mnuGuida = new ToolStripMenuItem("Guida") { ShortcutKeys = Keys.F1 };
        mnuGuida.Click += (_, _) => new GuidaForm().ShowDialog(this);
        mnuAiuto.DropDownItems.Add(mnuGuida);

        _menu.Items.Add(mnuFile);
        _menu.Items.Add(mnuAiuto);
        MainMenuStrip = _menu;

        // WinForms docks controls in reverse order of addition. The menu and the bars therefore
        // claim their edges first, the last added sitting nearest the edge, and the phase
        // container, added first, fills what is left.
        Controls.Add(_faseContainer);
        Controls.Add(status);
        Controls.Add(navBar);
        Controls.Add(statusBar);
        Controls.Add(_menu);

        // Shows phase 0 even though _faseAttuale is already 0: the same-index path hides and
        // re-shows panel 0 and sets the labels and buttons.
        VaiAllaFase(0);
    }

    /// <summary>
    /// Going back is always allowed. Going forward checks only the gate of the phase being left, so
    /// a jump of several steps is judged by the current phase alone. Example: on phase 2 with no
    /// raw folder, Avanti calls VaiAllaFase(3), AvantiConsentito(2) is false and nothing changes.
    /// </summary>
    private void VaiAllaFase(int fase)
    {
        if (fase < 0 || fase >= NomiFasi.Length) return;
        if (fase > _faseAttuale && !AvantiConsentito(_faseAttuale)) return;

        _panelFasi[_faseAttuale].Visible = false;
        _faseAttuale = fase;
        _panelFasi[_faseAttuale].Visible = true;

        _lblFase.Text = NomiFasi[_faseAttuale];
        _btnIndietro.Visible = _faseAttuale > 0;
        _btnAvanti.Visible = _faseAttuale < NomiFasi.Length - 1;
        // Re-evaluates the gate for the new phase so Avanti reflects that phase's own
        // requirements.
        AggiornaStatoAvanti();
        // Index 4 is the last phase. Its list is rebuilt on each entry so it reflects files that
        // phase 3 added to raw.
        if (_faseAttuale == 4) AggiornaAnteprimaAsm();
    }

    /// <summary>
    /// Rebuilds the asm list from the raw folder. A file appears when ParseFilename gives type asm
    /// and a name that is one of the current bill's codes, compared ignoring case. Sub-assemblies
    /// copied by the tree walk are therefore left out unless they are also bill rows.
    /// </summary>
    private void AggiornaAnteprimaAsm()
    {
        _lstAnteprimaAsm.Items.Clear();
        // Images are cleared together with the items, so each new item's image index, taken as the
        // current image count, starts again from zero. SmallImageList is set in BuildFaseVerifica,
        // which BuildUi runs before any phase change.
        _lstAnteprimaAsm.SmallImageList!.Images.Clear();
        // With no raw folder or no bill, the list stays empty.
        if (_ultimaCartellaRaw == null || !Directory.Exists(_ultimaCartellaRaw) || _righeCorrenti == null) return;

        var codiciDistinta = _righeCorrenti.Select(r => r.componente).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.GetFiles(_ultimaCartellaRaw).Where(p =>
        {
            var (nome, tipo, _) = Indexer.ParseFilename(Path.GetFileName(p));
            return tipo.Equals("asm", StringComparison.OrdinalIgnoreCase) && codiciDistinta.Contains(nome);
        }))
        {
            // If icon extraction fails, a system icon is used instead, so each item still has an
            // image at its index.
            Icon? icona = null;
            try { icona = Icon.ExtractAssociatedIcon(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
            var indice = _lstAnteprimaAsm.SmallImageList.Images.Count;
            _lstAnteprimaAsm.SmallImageList.Images.Add(icona?.ToBitmap() ?? SystemIcons.WinLogo.ToBitmap());
            icona?.Dispose();
            // The full path stored in Tag is what ItemDrag hands out as the dragged file.
            _lstAnteprimaAsm.Items.Add(new ListViewItem(Path.GetFileName(file), indice) { Tag = file });
        }
    }

    /// <summary>
    /// Gate for leaving each phase. Phase 0 needs a loaded database and a working folder, phase 1
    /// needs at least one bill row and a completed presence check, and phase 2 needs the raw
    /// folder; later phases never block.
    /// </summary>
    private bool AvantiConsentito(int fase) => fase switch
    {
        0 => _dbPath != null && _cartellaLavoro != null,
        1 => _righeCorrenti is { Count: > 0 } && _ultimaVerifica != null,
        2 => _ultimaCartellaRaw != null,
        _ => true,
    };

    /// <summary>
    /// Called after each change to a field the gate reads.
    /// </summary>
    private void AggiornaStatoAvanti() => _btnAvanti.Enabled = AvantiConsentito(_faseAttuale);

    /// <summary>
    /// Clears everything tied to the current bill but keeps the database and working folder, then
    /// opens phase 1. The opening check repeats phase 0's gate: from phase 0, VaiAllaFase(1) is a
    /// forward move and would otherwise be refused without any message.
    /// </summary>
    private void NuovaEstrazione()
    {
        if (_dbPath == null || _cartellaLavoro == null)
        {
            MessageBox.Show(this, "Carica prima il database in fase 1.", "Nuovo", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _percorsoInputCorrente = null;
        _righeCorrenti = null;
        _ultimaCartellaRaw = null;
        _ultimaVerifica = null;
        // Grids, the preview list and the status are emptied so no data from the previous bill
        // stays visible.
        _gridImport.Rows.Clear();
        _gridRaw.Rows.Clear();
        _lstAnteprimaAsm.Items.Clear();
        ImpostaStatoImport("", Color.Black);
        // The verify row appears again only after a successful import.
        _rigaVerifica.Visible = false;
        VaiAllaFase(1);
    }

    /// <summary>
    /// Builds the database card: status dot, path and last-scan labels, and the buttons that open a
    /// database or rebuild it from the disk root. InizializzaDatabase and CaricaDatabase fill the
    /// labels later.
    /// </summary>
    private Panel BuildFaseDatabase()
    {
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            ColumnCount = 1,
            Padding = new Padding(16),
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var intestazione = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 0, 0, 16),
            Text = "L'indice CAD viene caricato automaticamente all'avvio, se già presente.",
        };
        content.Controls.Add(intestazione);

        var card = UiStile.Card();
        var cardContent = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            ColumnCount = 1,
        };
        cardContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var riga1 = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 0, 0, 6) };
        _indicatoreDb.Size = new Size(10, 10);
        _indicatoreDb.Margin = new Padding(0, 5, 8, 0);
        // Draws the status dot in one of two colours chosen by _dbCaricato; width and height minus
        // one keep the ellipse edge inside the 10-pixel panel.
        _indicatoreDb.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(_dbCaricato ? Color.FromArgb(0x1E, 0xA0, 0x5A) : Color.FromArgb(0xC8, 0x3C, 0x3C));
            e.Graphics.FillEllipse(brush, 0, 0, _indicatoreDb.Width - 1, _indicatoreDb.Height - 1);
        };
        riga1.Controls.Add(_indicatoreDb);
        var etichettaDb = new Label { AutoSize = true, Font = new Font(Font, FontStyle.Bold), Text = "Database" };
        riga1.Controls.Add(etichettaDb);
        cardContent.Controls.Add(riga1);

        _lblDb.Dock = DockStyle.Top;
        _lblDb.AutoSize = true;
        _lblDb.ForeColor = SystemColors.ControlText;
        _lblDb.Margin = new Padding(0, 0, 0, 2);
        cardContent.Controls.Add(_lblDb);
        _lblUltimoAggiornamento.AutoSize = true;
        _lblUltimoAggiornamento.ForeColor = SystemColors.GrayText;
        _lblUltimoAggiornamento.Margin = new Padding(0, 0, 0, 14);
        cardContent.Controls.Add(_lblUltimoAggiornamento);

        var rigaBottoni = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        _btnApriDb.Text = "Apri DB...";
        _btnApriDb.Margin = new Padding(0, 0, 8, 0);
        UiStile.Secondario(_btnApriDb);
        UiStile.Arrotonda(_btnApriDb, 6);
        _btnApriDb.Click += (_, _) => ScegliDatabase();
        rigaBottoni.Controls.Add(_btnApriDb);
        _btnAggiorna.Text = "Aggiorna indice";
        UiStile.Secondario(_btnAggiorna);
        UiStile.Arrotonda(_btnAggiorna, 6);
        _btnAggiorna.Click += (_, _) => AggiornaIndice();
        rigaBottoni.Controls.Add(_btnAggiorna);
        cardContent.Controls.Add(rigaBottoni);
        card.Controls.Add(cardContent);
        content.Controls.Add(card);

        // The content is docked to the top of a plain wrapper; BuildUi later docks the wrapper to
        // fill the container.
        var wrapper = new Panel();
        wrapper.Controls.Add(content);
        return wrapper;
    }

    /// <summary>
    /// Builds the import phase: a file chooser, the verify row (hidden until a successful import),
    /// a status label and the read-only preview grid.
    /// </summary>
    private Panel BuildFaseImporta()
    {
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            ColumnCount = 1,
            Padding = new Padding(16),
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var intestazione = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 0, 0, 8),
            Text = "Trascina qui il file .xls/.xml esportato dal gestionale (foglio 'Distinta Base'), oppure scegli il file col pulsante sotto: genera un CSV con Componente e Descrizione, in anteprima nella griglia.",
        };
        content.Controls.Add(intestazione);

        var azioneImporta = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 0, 0, 8) };
        var btnScegli = new Button { Text = "Scegli file distinta...", Margin = new Padding(0, 0, 8, 0) };
        UiStile.Secondario(btnScegli);
        btnScegli.Click += (_, _) => ScegliFileDistinta();
        azioneImporta.Controls.Add(btnScegli);
        azioneImporta.Controls.Add(new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 9, 0, 0), Text = "1. Carica la distinta" });
        content.Controls.Add(azioneImporta);

        _rigaVerifica.AutoSize = true;
        _rigaVerifica.FlowDirection = FlowDirection.LeftToRight;
        _rigaVerifica.Margin = new Padding(0, 0, 0, 8);
        _rigaVerifica.Visible = false;
        _btnVerifica.Text = "Verifica presenza";
        _btnVerifica.Margin = new Padding(0, 0, 8, 0);
        UiStile.Secondario(_btnVerifica);
        _btnVerifica.Click += (_, _) => VerificaCodiciNelDb();
        _rigaVerifica.Controls.Add(_btnVerifica);
        _rigaVerifica.Controls.Add(new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 9, 0, 0), Text = "2. Verifica la presenza dei file sul server" });
        content.Controls.Add(_rigaVerifica);

        _lblImportStatus.Dock = DockStyle.Top;
        // A fixed height with an ellipsis keeps long error messages on one line;
        // ImpostaStatoImport puts the full text in a tooltip.
        _lblImportStatus.AutoSize = false;
        _lblImportStatus.AutoEllipsis = true;
        _lblImportStatus.Height = 24;
        _lblImportStatus.ForeColor = SystemColors.GrayText;
        content.Controls.Add(_lblImportStatus);

        _gridImport.Dock = DockStyle.Fill;
        _gridImport.ReadOnly = true;
        _gridImport.BorderStyle = BorderStyle.None;
        _gridImport.BackgroundColor = SystemColors.Window;
        _gridImport.RowHeadersVisible = false;
        _gridImport.AllowUserToAddRows = false;
        _gridImport.AllowUserToDeleteRows = false;
        _gridImport.AllowUserToResizeRows = false;
        _gridImport.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _gridImport.MultiSelect = false;
        _gridImport.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _gridImport.ColumnHeadersHeight = 32;
        _gridImport.ColumnHeadersDefaultCellStyle.Font = new Font(Font, FontStyle.Bold);
        _gridImport.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
        _gridImport.RowTemplate.Height = 26;
        _gridImport.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(0xF5, 0xF7, 0xFA);
        _gridImport.DefaultCellStyle.SelectionBackColor = UiStile.ColorePrimario;
        _gridImport.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
        // The column names componente and descrizione are the keys VerificaCodiciNelDb uses to
        // read cells.
        _gridImport.Columns.Add("componente", "Componente");
        _gridImport.Columns.Add("descrizione", "Descrizione");
        // The fill weights split the width 30 to 70 between code and description.
        _gridImport.Columns["componente"]!.FillWeight = 30;
        _gridImport.Columns["descrizione"]!.FillWeight = 70;

        // The grid is added before the top-docked content, so the content docks first and the grid
        // fills the space below it.
        var wrapper = new Panel();
        wrapper.Controls.Add(_gridImport);
        wrapper.Controls.Add(content);
        return wrapper;
    }

    /// <summary>
    /// Builds the raw phase: a button that copies the found files and a grid of codes with their
    /// joined CAD paths.
    /// </summary>
    private Panel BuildFaseCreaRaw()
    {
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            ColumnCount = 1,
            Padding = new Padding(16),
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var azione = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 0, 0, 12) };
        _btnCreaRaw.Text = "Crea cartella raw";
        _btnCreaRaw.Margin = new Padding(0, 0, 8, 0);
        UiStile.Primario(_btnCreaRaw);
        _btnCreaRaw.Click += (_, _) => CreaCartellaRaw();
        azione.Controls.Add(_btnCreaRaw);
        azione.Controls.Add(new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 9, 0, 0), Text = "Copia i file dal server nella cartella 'raw'." });
        content.Controls.Add(azione);

        _gridRaw.Dock = DockStyle.Fill;
        _gridRaw.ReadOnly = true;
        _gridRaw.BorderStyle = BorderStyle.None;
        _gridRaw.BackgroundColor = SystemColors.Window;
        _gridRaw.RowHeadersVisible = false;
        _gridRaw.AllowUserToAddRows = false;
        _gridRaw.AllowUserToDeleteRows = false;
        _gridRaw.AllowUserToResizeRows = false;
        _gridRaw.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _gridRaw.MultiSelect = false;
        _gridRaw.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _gridRaw.ColumnHeadersHeight = 32;
        _gridRaw.ColumnHeadersDefaultCellStyle.Font = new Font(Font, FontStyle.Bold);
        _gridRaw.RowTemplate.Height = 26;
        _gridRaw.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(0xF5, 0xF7, 0xFA);
        _gridRaw.DefaultCellStyle.SelectionBackColor = UiStile.ColorePrimario;
        _gridRaw.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
        _gridRaw.Columns.Add("componente", "Componente");
        // This second column holds the paths joined with "; ", which ApriCartellaFileSelezionato
        // reads by index 1 and splits on the same separator.
        _gridRaw.Columns.Add("percorso", "Percorso CAD");
        _gridRaw.Columns["componente"]!.FillWeight = 25;
        _gridRaw.Columns["percorso"]!.FillWeight = 75;
        // Double-click opens Explorer on the first path of the current row.
        _gridRaw.CellDoubleClick += (_, _) => ApriCartellaFileSelezionato();
        var wrapper = new Panel();
        wrapper.Controls.Add(_gridRaw);
        wrapper.Controls.Add(content);
        return wrapper;
    }

    /// <summary>
    /// Builds phase 3: a description and one button that starts the referenced-components walk.
    /// </summary>
    private Panel BuildFaseTrovaComponenti()
    {
        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            ColumnCount = 1,
            Padding = new Padding(16),
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var intestazione = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 0, 0, 12),
            Text = "Gli assiemi referenziano altri PRT e sotto-assiemi al loro interno: premi qui per risolvere l'albero componenti (ricorsivamente) e copiare tutto ciò che viene trovato nell'indice dentro 'raw'.",
        };
        content.Controls.Add(intestazione);

        _btnTrovaPrt.Text = "Trova componenti referenziati";
        UiStile.Secondario(_btnTrovaPrt);
        _btnTrovaPrt.Click += (_, _) => TrovaPrtReferenziati();
        content.Controls.Add(_btnTrovaPrt);

        var wrapper = new Panel();
        wrapper.Controls.Add(content);
        return wrapper;
    }

    /// <summary>
    /// Builds the last phase: a header and a list of the bill's asm files in raw, which can be
    /// dragged out as files.
    /// </summary>
    private Panel BuildFaseVerifica()
    {
        var wrapper = new Panel { Padding = new Padding(16) };

        var intestazione = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            ColumnCount = 1,
        };
        intestazione.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var intestazioneLabel = new Label
        {
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(0, 0, 0, 4),
            Text = "File .asm della distinta trovati nell'indice (trascinali su Creo/Esplora risorse):",
        };
        intestazione.Controls.Add(intestazioneLabel);

        _lstAnteprimaAsm.View = View.Details;
        _lstAnteprimaAsm.MultiSelect = true;
        _lstAnteprimaAsm.FullRowSelect = true;
        _lstAnteprimaAsm.GridLines = false;
        _lstAnteprimaAsm.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        // 20-pixel images; AggiornaAnteprimaAsm fills this image list in step with the items.
        _lstAnteprimaAsm.SmallImageList = new ImageList { ImageSize = new Size(20, 20) };
        // Width -2 sizes the single column to its header; the Resize handler below widens it to
        // the client width.
        _lstAnteprimaAsm.Columns.Add("File .asm", -2);
        _lstAnteprimaAsm.Dock = DockStyle.Fill;
        _lstAnteprimaAsm.Margin = new Padding(0, 4, 0, 12);
        _lstAnteprimaAsm.BorderStyle = BorderStyle.None;
        _lstAnteprimaAsm.Resize += (_, _) =>
        {
            if (_lstAnteprimaAsm.Columns.Count > 0)
            {
                _lstAnteprimaAsm.Columns[0]!.Width = _lstAnteprimaAsm.ClientSize.Width;
            }
        };
        // Dragging starts from any selected item and carries all selected items as a file-drop
        // list built from their Tag paths. Targets that accept dropped files therefore receive the
        // raw copies.
        _lstAnteprimaAsm.ItemDrag += (_, _) =>
        {
            var rifs = _lstAnteprimaAsm.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag!).ToArray();
            if (rifs.Length > 0)
            {
                _lstAnteprimaAsm.DoDragDrop(new DataObject(DataFormats.FileDrop, rifs), DragDropEffects.Copy);
            }
        };
        // The list is added first and docked Fill, and the header is added last and docked Top, so
        // the header takes the top edge.
        wrapper.Controls.Add(_lstAnteprimaAsm);
        wrapper.Controls.Add(intestazione);
        return wrapper;
    }

    /// <summary>
    /// Opens the bill file chooser; cancelling leaves the current import untouched.
    /// </summary>
    private void ScegliFileDistinta()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "File distinta base (*.xls;*.xml)|*.xls;*.xml|Tutti i file|*.*",
            Title = "Seleziona il file Distinta Base",
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            ImportaDistinta(dialog.FileName);
        }
    }

    /// <summary>
    /// Converts the bill into a CSV in the working folder and keeps the returned rows; the first
    /// tuple item is not used here. Any failure clears the bill and shows the message in red, and
    /// in both cases the gate is rechecked.
    /// </summary>
    private void ImportaDistinta(string percorso)
    {
        try
        {
            var (_, righe) = DistintaBaseImporter.ConvertiInCsv(percorso, _cartellaLavoro);
            _percorsoInputCorrente = percorso;
            _righeCorrenti = righe;
            _gridImport.Rows.Clear();
            foreach (var (componente, descrizione) in righe)
            {
                _gridImport.Rows.Add(componente, descrizione);
            }

            // A new bill invalidates the previous raw folder and presence check. This also closes
            // the phase-1 gate until Verifica presenza runs again.
            _gridRaw.Rows.Clear();
            _ultimaCartellaRaw = null;
            _ultimaVerifica = null;
            ImpostaStatoImport("", Color.Black);
            _rigaVerifica.Visible = true;
        }
        catch (Exception ex)
        {
            // After a failure no rows remain, so phase 1 cannot be left.
            _percorsoInputCorrente = null;
            _righeCorrenti = null;
            _gridImport.Rows.Clear();
            ImpostaStatoImport("Errore durante la conversione: " + ex.Message, Color.DarkRed);
            _rigaVerifica.Visible = false;
        }
        AggiornaStatoAvanti();
    }

    /// <summary>
    /// Sets the text and colour of the import status label and copies the text into its tooltip,
    /// because the label truncates with an ellipsis.
    /// </summary>
    private void ImpostaStatoImport(string testo, Color colore)
    {
        _lblImportStatus.ForeColor = colore;
        _lblImportStatus.Text = testo;
        _tipImportStatus.SetToolTip(_lblImportStatus, testo);
    }

    /// <summary>
    /// Looks up each bill code in the index and stores the result for the phase-1 gate and for
    /// CreaCartellaRaw. It then tints each grid row by whether its code has at least one path.
    /// </summary>
    private void VerificaCodiciNelDb()
    {
        if (_righeCorrenti == null) return;
        var trovati = TrovaPercorsiCad(_righeCorrenti.Select(r => r.componente));
        _ultimaVerifica = trovati;
        foreach (DataGridViewRow row in _gridImport.Rows)
        {
            // The grid rows were added from _righeCorrenti, so each code here matches a key
            // exactly as it was passed to TrovaPercorsiCad.
            var componente = (string)row.Cells["componente"].Value!;
            row.DefaultCellStyle.BackColor = trovati.ContainsKey(componente)
                ? Color.FromArgb(0xC6, 0xEF, 0xCE)
                : Color.FromArgb(0xFF, 0xC7, 0xCE);
        }
        AggiornaStatoAvanti();
    }

    /// <summary>
    /// Fills the raw grid from the stored presence check, or runs the lookup now if none is stored,
    /// then copies each distinct found path into raw under the working folder. Example: 10 rows
    /// with 8 codes found, each with a prt and an asm, give up to 16 copies; the message shows 8 su
    /// 10 plus the number of files actually copied.
    /// </summary>
    private void CreaCartellaRaw()
    {
        if (_percorsoInputCorrente == null || _righeCorrenti == null) return;
        var trovati = _ultimaVerifica ?? TrovaPercorsiCad(_righeCorrenti.Select(r => r.componente));

        _gridRaw.Rows.Clear();
        foreach (var (componente, _) in _righeCorrenti)
        {
            // Codes without a path get an empty cell, which ApriCartellaFileSelezionato ignores.
            var percorso = trovati.TryGetValue(componente, out var percorsi) ? string.Join("; ", percorsi) : "";
            _gridRaw.Rows.Add(componente, percorso);
        }

        var cartellaRaw = Path.Combine(_cartellaLavoro, "raw");
        // Distinct removes paths shared by several codes so each is copied once; same-name files
        // from different folders overwrite each other in raw.
        var copiati = CopiaFileTrovati(trovati.Values.SelectMany(p => p).Distinct(), cartellaRaw);
        // Set only after copying, so phase 2's gate opens and phase 3 has a folder to scan.
        _ultimaCartellaRaw = cartellaRaw;

        ImpostaStatoImport($"{trovati.Count} componenti con percorso CAD trovato su {_righeCorrenti.Count}. {copiati} file copiati in {cartellaRaw}", Color.DarkGreen);
        AggiornaStatoAvanti();
    }

    /// <summary>
    /// After confirmation, deletes the top-level files (not subfolders) of raw and step in the
    /// working folder. Files that cannot be deleted are skipped, so the reported count can be lower
    /// than the number of files present. The bill state is left as is.
    /// </summary>
    private void PulisciRawEStep()
    {
        var root = _cartellaLavoro;
        // Only existing folders are listed and cleaned; if neither exists, the user is told and
        // nothing happens.
        var cartelle = new[] { Path.Combine(root, "raw"), Path.Combine(root, "step") }.Where(Directory.Exists).ToList();
        if (cartelle.Count == 0)
        {
            MessageBox.Show(this, "Nessuna cartella 'raw' o 'step' trovata in " + root + ".", "Pulisci raw e step", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show(this, "Eliminare tutti i file in:\n" + string.Join("\n", cartelle) + "\n\nL'operazione non è reversibile.", "Pulisci raw e step", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        int eliminati = 0;
        foreach (var cartella in cartelle)
        {
            foreach (var file in Directory.GetFiles(cartella))
            {
                try { File.Delete(file); eliminati++; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        MessageBox.Show(this, $"{eliminati} file eliminati da {string.Join(" e ", cartelle)}.", "Pulisci raw e step", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Deletes the CSV files at the top level of the working folder after a confirmation that lists
    /// at most 15 names. Example: 20 files show 15 names followed by "... e altri 5".
    /// </summary>
    private void EliminaCsv()
    {
        var root = _cartellaLavoro;
        var files = Directory.Exists(root) ? Directory.GetFiles(root, "*.csv") : Array.Empty<string>();
        if (files.Length == 0)
        {
            MessageBox.Show(this, $"Nessun file CSV trovato in {root}.", "Elimina CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var anteprima = files.Select(Path.GetFileName).Take(15).ToList();
        if (files.Length > anteprima.Count) anteprima.Add($"... e altri {files.Length - anteprima.Count}");

        if (MessageBox.Show(this, $"Eliminare {files.Length} file CSV da {root}?\n\n{string.Join("\n", anteprima)}\n\nL'operazione non è reversibile.", "Elimina CSV", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        int eliminati = 0;
        foreach (var file in files)
        {
            // Failed deletions are skipped and not counted.
            try { File.Delete(file); eliminati++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        MessageBox.Show(this, $"{eliminati} file CSV eliminati da {root}.", "Elimina CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Loads, for each code (ignoring case), the newest path for each of prt and asm from
    /// files_ultima_versione. Example: if code A has a prt row dated earlier and another dated
    /// later, only the later one is kept. The tree walk uses only the keys, as the known-code set
    /// for the fallback scanner.
    /// </summary>
    private static Dictionary<string, List<(string tipo, string percorso)>> CaricaCodiciNoti(string dbPath)
    {
        var codici = new Dictionary<string, List<(string tipo, string percorso)>>(StringComparer.OrdinalIgnoreCase);

        using var conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT codice, tipo_file, percorso_completo FROM files_ultima_versione WHERE LOWER(tipo_file) IN ('prt', 'asm') ORDER BY codice, tipo_file, data_modifica DESC";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var codice = reader.GetString(0);
            // The type is lowered so that "PRT" and "prt" count as the same type in the duplicate
            // check.
            var tipo = reader.GetString(1).ToLowerInvariant();
            var percorso = reader.GetString(2);
            if (!codici.TryGetValue(codice, out var lista)) codici[codice] = lista = [];
            if (!lista.Any(x => x.tipo == tipo))
                lista.Add((tipo, percorso)); // primo = più recente: deciso in SQL
        }
        return codici;
    }

    /// <summary>
    /// Loads every prt and asm version from the files table and keeps, per code, type and folder,
    /// only the row with the highest version; equal versions keep the first one read. Example: code
    /// B as prt in F1 at versions 2 and 5 and in F2 at version 1 leaves two entries, F1 v5 and F2
    /// v1. The modification date is kept as a string for the final tie-break in ScegliPerCartella.
    /// </summary>
    private static Dictionary<string, List<(string tipo, string percorso, int versione, string dataModifica)>> CaricaCandidati(string dbPath)
    {
        var candidati = new Dictionary<string, List<(string tipo, string percorso, int versione, string dataModifica)>>(StringComparer.OrdinalIgnoreCase);
        using var conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT codice, tipo_file, percorso_completo, versione, data_modifica FROM files WHERE LOWER(tipo_file) IN ('prt', 'asm')";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var codice = reader.GetString(0);
            var tipo = reader.GetString(1).ToLowerInvariant();
            var percorso = reader.GetString(2);
            var versione = reader.GetInt32(3);
            if (!candidati.TryGetValue(codice, out var lista)) candidati[codice] = lista = [];
            var cartella = Path.GetDirectoryName(percorso) ?? "";
            // Folders are compared ignoring case, so paths differing only in letter case merge
            // into one entry.
            var indice = lista.FindIndex(c => c.tipo == tipo && string.Equals(Path.GetDirectoryName(c.percorso), cartella, StringComparison.OrdinalIgnoreCase));
            if (indice < 0) lista.Add((tipo, percorso, versione, reader.GetString(4)));
            else if (versione > lista[indice].versione) lista[indice] = (tipo, percorso, versione, reader.GetString(4));
        }
        return candidati;
    }

    /// <summary>
    /// Picks one path per type. A candidate in the parent assembly's folder wins first, then the
    /// higher version, then the later date string. With the entries above and parent F2, the result
    /// is F2 v1; with a null parent the folder key is false for all, so F1 v5 wins.
    /// </summary>
    private static List<(string tipo, string percorso)> ScegliPerCartella(List<(string tipo, string percorso, int versione, string dataModifica)> candidati, string? cartellaPadre)
        => candidati.GroupBy(c => c.tipo).Select(perTipo =>
        {
            var migliore = perTipo.OrderByDescending(c => cartellaPadre != null && string.Equals(Path.GetDirectoryName(c.percorso), cartellaPadre, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(c => c.versione)
                .ThenByDescending(c => c.dataModifica).First();
            return (migliore.tipo, migliore.percorso);
        }).ToList();
    private static IEnumerable<string> EstraiCodiciReferenziati(string percorsoAsm, ICollection<string> codiciNoti)
    {
        // Lettura strutturata dell'assieme; se il formato non è riconosciuto si ripiega
        // sulla scansione a tappeto confrontata coi codici noti.
        try
        {
            return AsmRecordReader.EstraiCodiciReferenziati(percorsoAsm);
        }
        catch (InvalidDataException)
        {
            // Only InvalidDataException triggers the fallback; any other exception reaches the
            // caller.
            return AssemblyComponentScanner.EstraiCodiciReferenziati(percorsoAsm, codiciNoti);
        }
    }
    private static IEnumerable<string> CodiciSoppressi(string percorsoAsm)
    {
        // Regola progetto: non tutti i componenti devono essere presenti fisicamente; in un
        // gruppo possono essere usati solo alcune viti o solo alcuni accessori. Il file .asm
        // registra i nomi salvati delle repliche inattive; il CRFA del modello corrente non
        // contiene registro equivalente, quindi in quel caso non si interpreta nulla.
        try
        {
            return AsmRecordReader.EstraiCodiciSoppressi(percorsoAsm);
        }
        catch (InvalidDataException)
        {
            // CRFA non decompone i chunk, quindi nessun codice viene segnalato come soppresso.
            return [];
        }
    }
    /// <summary>
    /// Finds the index folder a raw file was copied from. The code is the file name up to its first
    /// dot. Among that code's candidates with the same file name, the first whose indexed file
    /// exists with the same byte length gives the folder. No match, an unknown code or an I/O error
    /// returns null, and the walk then chooses without a parent folder.
    /// </summary>
    private static string? CartellaDiOrigine(string fileInRaw, Dictionary<string, List<(string tipo, string percorso, int versione, string dataModifica)>> candidati)
    {
        var nome = Path.GetFileName(fileInRaw);
        if (!candidati.TryGetValue(nome.Split('.')[0], out var righe)) return null;
        try
        {
            var lunghezza = new FileInfo(fileInRaw).Length;
            foreach (var riga in righe.Where(c => string.Equals(Path.GetFileName(c.percorso), nome, StringComparison.OrdinalIgnoreCase)))
            {
                var fileIndexato = new FileInfo(riga.percorso);
                if (fileIndexato.Exists && fileIndexato.Length == lunghezza) return Path.GetDirectoryName(riga.percorso);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Breadth-first walk over the assemblies. Each dequeued raw file is read for active,
    /// suppressed and external references, and each new code gets one path per type, chosen near
    /// its parent's folder and copied into raw at once. New asm files are queued with their origin
    /// folder. The walk runs on a pool thread and reads _dbPath and _ultimaCartellaRaw, which the
    /// caller has already set.
    /// </summary>
    private (List<(string codice, string tipo, string percorso)> trovati, List<string> nonTrovati) RisolviAlberoComponenti(IEnumerable<string> asmIniziali, IProgress<(int fatti, int totale)>? progress = null)
    {
        // Each queue item holds the raw path, the folder of origin (null for starting files,
        // resolved later by CartellaDiOrigine) and whether the assembly is presumed, i.e. reached
        // through an external reference.
        var coda = new Queue<(string percorso, string? cartella, bool isPresunto)>(asmIniziali.Select(f => (f, (string?)null, false)));
        // asmIniziali is enumerated a second time here, so it must be re-enumerable; the caller
        // passes a list.
        var asmIniziale = asmIniziali.Select(f => Path.GetFileName(f).Split('.')[0]).ToList();
        // Seeding with the starting codes and their CodiceRadice forms keeps the walk from copying
        // or queuing the top assemblies again when a child refers back to them.
        var codiciAsm = new HashSet<string>(asmIniziale.Concat(asmIniziale.Select(AssemblyComponentScanner.CodiceRadice)), StringComparer.OrdinalIgnoreCase);
        // gestiti deduplicates external references and presuntiGestiti deduplicates suppressed
        // ones, separately from codiciAsm.
        var gestiti = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var presuntiGestiti = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var trovati = new List<(string codice, string tipo, string percorso)>();
        var nonTrovati = new List<string>();

        if (coda.Count == 0 || _dbPath == null) return (trovati, nonTrovati);

        // Both loads read the whole index once before the loop; every later lookup is a dictionary
        // hit.
        var codiciNoti = CaricaCodiciNoti(_dbPath);
        var candidati = CaricaCandidati(_dbPath);
        var componenti = 0;

        while (coda.Count > 0)
        {
            var (rif, cartella, presunto) = coda.Dequeue();
            // Queued children already carry their origin folder; only the starting files need the
            // size-based lookup.
            cartella ??= CartellaDiOrigine(rif, candidati);
            componenti++;

            foreach (var codice in EstraiCodiciReferenziati(rif, codiciNoti.Keys))
            {
                // codiciAsm is the visited set for active references. A code is resolved once, at
                // its first sighting, using that parent's folder preference; later references to
                // it are skipped.
                if (!codiciAsm.Add(codice)) continue;
                if (!candidati.TryGetValue(codice, out var dbRighe))
                {
                    // Missing codes are reported only from assemblies in the bill's own tree, not
                    // from presumed ones.
                    if (!presunto) nonTrovati.Add(codice);
                    continue;
                }
                foreach (var (tipo, percorso) in ScegliPerCartella(dbRighe, cartella))
                {
                    // Copied before queuing because the queued path points into raw, where a later
                    // iteration reads the file.
                    CopiaFileTrovati([percorso], _ultimaCartellaRaw!);
                    trovati.Add((codice, tipo, percorso));
                    // A child asm inherits the parent's presumed flag and carries its own source
                    // folder.
                    if (tipo == "asm") coda.Enqueue((Path.Combine(_ultimaCartellaRaw!, Path.GetFileName(percorso)), Path.GetDirectoryName(percorso), presunto));
                }
            }
            // Gli inattivi non seguono più gli stessi riferimenti: non vanno sostituiti né erano
            // effettivamente referenziati. Se già risolto come attivo, la soppressione non riduce
            // il fabbisogno; un codice genuinamente solo soppresso viene copiato una volta sola.
            foreach (var codice in CodiciSoppressi(rif).Where(codice => presuntiGestiti.Add(codice) && !codiciAsm.Contains(codice) && candidati.TryGetValue(codice, out _)))
            {
                // Suppressed codes are copied but never queued, so their own references are not
                // followed.
                foreach (var (tipo, percorso) in ScegliPerCartella(candidati[codice], cartella))
                {
                    CopiaFileTrovati([percorso], _ultimaCartellaRaw!);
                    trovati.Add((codice, tipo, percorso));
                }
            }
            // Riferimenti esterni: se si risolvono nel database vengono copiati; gli .asm trovati
            // si accodano come presunti, quindi i loro codici mancanti non vengono segnalati.
            foreach (var codice in AsmRecordReader.EstraiCodiciRiferimentiEsterni(rif).Where(codice => gestiti.Add(codice) && !codiciAsm.Contains(codice) && candidati.TryGetValue(codice, out _)))
            {
                foreach (var (tipo, percorso) in ScegliPerCartella(candidati[codice], cartella))
                {
                    CopiaFileTrovati([percorso], _ultimaCartellaRaw!);
                    trovati.Add((codice, tipo, percorso));
                    if (tipo == "asm") coda.Enqueue((Path.Combine(_ultimaCartellaRaw!, Path.GetFileName(percorso)), Path.GetDirectoryName(percorso), true));
                }
            }
            // The total is processed plus queued, so it grows as new assemblies are found; for
            // example, after 3 processed with 4 queued the report is 3 of 7.
            progress?.Report((componenti, componenti + coda.Count));
        }
        return (trovati, nonTrovati);
    }
    /// <summary>
    /// Starts the walk from the raw files whose name contains ".asm." and runs it on a pool thread
    /// behind a modal progress dialog. It then reports the counts and opens the list of found and
    /// missing components.
    /// </summary>
    private async void TrovaPrtReferenziati()
    {
        if (_ultimaCartellaRaw == null || !Directory.Exists(_ultimaCartellaRaw)) return;
        if (_dbPath == null)
        {
            ImpostaStatoImport("Nessun database caricato: impossibile risolvere i componenti referenziati.", Color.DarkRed);
            return;
        }

        // The match needs text after the asm extension, so a name ending exactly in ".asm" is not
        // a starting file.
        var asmIniziali = Directory.GetFiles(_ultimaCartellaRaw).Where(p => Path.GetFileName(p).Contains(".asm.")).ToList();

        using var progressForm = new ProgressoComponentiForm();
        // Created on the UI thread, so the worker's reports are posted back to that thread before
        // they update the dialog.
        var progress = new Progress<(int fatti, int totale)>(p => progressForm.Aggiorna(p.fatti, p.totale));
        var task = Task.Run(() => RisolviAlberoComponenti(asmIniziali, progress));
        // Closing is done in Shown so the dialog is already open when Close runs; ShowDialog then
        // returns.
        progressForm.Shown += async (_, _) =>
        {
            // Waits for the walk whatever its outcome; the await below rethrows its exception.
            await Task.WhenAny(task);
            progressForm.Close();
        };

        progressForm.ShowDialog(this);
        // The task has already finished here; awaiting it yields the result or rethrows its
        // exception.
        var (trovati, nonTrovati) = await task;

        // These count entries in trovati, one per copied path, split by type.
        var prt = trovati.Count(r => r.tipo == "prt");
        var asm = trovati.Count(r => r.tipo == "asm");
        ImpostaStatoImport($"Componenti referenziati: {prt} PRT e {asm} sotto-assiemi trovati e copiati in raw, {nonTrovati.Count} codici referenziati non trovati nell'indice.", Color.DarkGreen);

        using var formMancanti = new PrtMancantiForm(trovati, nonTrovati, _ultimaCartellaRaw!);
        formMancanti.ShowDialog(this);
    }

    /// <summary>
    /// Copies each path into the target folder under its own file name, overwriting existing files,
    /// with up to six copies at once. Returns how many succeeded: I/O and access errors skip the
    /// file without counting it. Example: three paths with one locked return 2.
    /// </summary>
    internal static int CopiaFileTrovati(IEnumerable<string> percorsi, string cartellaRaw)
    {
        // Creates the folder if it is missing, so callers need not.
        Directory.CreateDirectory(cartellaRaw);
        int copiati = 0;
        // I network share sono latency-bound: copia in parallelo con un limite fisso.
        Parallel.ForEach(percorsi, new ParallelOptions { MaxDegreeOfParallelism = 6 }, percorso =>
        {
            try
            {
                File.Copy(percorso, Path.Combine(cartellaRaw, Path.GetFileName(percorso)), overwrite: true);
                // Interlocked is needed because the lambda runs on several threads at once.
                Interlocked.Increment(ref copiati);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        });
        return copiati;
    }

    /// <summary>
    /// Looks up each distinct code with one prepared query, changing only the code parameter, and
    /// keeps the first path per type, which the ORDER BY makes the most recent by data_modifica.
    /// Codes with no rows are left out, so ContainsKey tells whether a code was found. With no
    /// database the result is empty.
    /// </summary>
    private Dictionary<string, List<string>> TrovaPercorsiCad(IEnumerable<string> codici)
    {
        var risultato = new Dictionary<string, List<string>>();
        if (_dbPath == null) return risultato;

        using var conn = new SqliteConnection($"Data Source={_dbPath};Mode=ReadOnly");
        conn.Open();

        // Per ogni codice si tiene un solo percorso per tipo_file: il più recente.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT tipo_file, percorso_completo FROM files_ultima_versione\nWHERE LOWER(codice) = LOWER(@codice) AND LOWER(tipo_file) IN (" + string.Join(",", TipiPredefiniti.Select((_, i) => $"@tipo{i}")) + ")\nORDER BY tipo_file, data_modifica DESC";
        var pCodice = cmd.Parameters.Add("@codice", SqliteType.Text);
        for (int i = 0; i < TipiPredefiniti.Length; i++)
            cmd.Parameters.AddWithValue($"@tipo{i}", TipiPredefiniti[i]);

        // Distinct is case-sensitive while the SQL match ignores case, so "a1" and "A1" are looked
        // up separately and both stored.
        foreach (var codice in codici.Distinct())
        {
            pCodice.Value = codice;
            // Each reader is disposed before the same command executes again.
            using var reader = cmd.ExecuteReader();
            var percorsi = new List<string>();
            var tipiGiaVisti = new HashSet<string>();
            while (reader.Read())
            {
                var tipo = reader.GetString(0).ToLowerInvariant();
                if (!tipiGiaVisti.Add(tipo)) continue; // già preso il percorso per questo tipo
                percorsi.Add(reader.GetString(1));
            }
            if (percorsi.Count > 0) risultato[codice] = percorsi;
        }
        return risultato;
    }

    /// <summary>
    /// Uses the saved working folder if it still exists; otherwise it uses the application folder.
    /// </summary>
    private void InizializzaCartellaLavoro()
    {
        var salvata = LeggiUltimaCartellaLavoro();
        _cartellaLavoro = salvata != null && Directory.Exists(salvata) ? salvata : AppContext.BaseDirectory;
        AggiornaStatoAvanti();
    }

    /// <summary>
    /// Lets the user pick the working folder and saves it for the next start; cancelling changes
    /// nothing. The current bill state and the raw folder path are kept.
    /// </summary>
    private void ScegliCartellaLavoro()
    {
        using var dialog = new FolderBrowserDialog { Description = "Seleziona la cartella di lavoro (CSV, raw, step)", SelectedPath = _cartellaLavoro ?? string.Empty };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _cartellaLavoro = dialog.SelectedPath;
        SalvaUltimaCartellaLavoro(_cartellaLavoro);
        AggiornaStatoAvanti();
    }

    /// <summary>
    /// Returns the trimmed saved path, or null when the file is missing or reading it throws
    /// IOException.
    /// </summary>
    private static string? LeggiUltimaCartellaLavoro()
    {
        try { return File.Exists(PercorsoImpostazioniCartella) ? File.ReadAllText(PercorsoImpostazioniCartella).Trim() : null; }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// IOException while saving is swallowed; the choice then lasts only for this session.
    /// </summary>
    private static void SalvaUltimaCartellaLavoro(string path)
    {
        try
        {
            Directory.CreateDirectory(CartellaImpostazioni);
            File.WriteAllText(PercorsoImpostazioniCartella, path);
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Loads cad_index.db from the application folder if it is there. Otherwise it marks the
    /// database as not loaded and tells the user how to open or create one.
    /// </summary>
    private void InizializzaDatabase()
    {
        var defaultDbPath = Path.Combine(AppContext.BaseDirectory, "cad_index.db");
        if (!File.Exists(defaultDbPath))
        {
            _lblStatus.Text = "Database non trovato. Usa 'Apri DB...' per selezionarlo oppure 'Aggiorna indice' per crearlo.";
            _lblDb.Text = "Nessun database caricato. Premi 'Aggiorna indice' per crearlo da X:\\, oppure 'Apri DB...' se ne hai già uno.";
            _lblUltimoAggiornamento.Text = "";
            _dbCaricato = false;
            _indicatoreDb.Invalidate();
            AggiornaStatoAvanti();
            return;
        }
        CaricaDatabase(defaultDbPath);
    }

    private void ScegliDatabase()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "Database SQLite (*.db)|*.db|Tutti i file (*.*)|*.*",
            Title = "Seleziona cad_index.db",
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            CaricaDatabase(dialog.FileName);
        }
    }

    /// <summary>
    /// Opens the file read-only and queries the row count and the latest scansionato_il value;
    /// _dbPath changes only when both queries succeed. On failure the previous database stays
    /// active, and the flag and indicator reflect it.
    /// </summary>
    private void CaricaDatabase(string path)
    {
        try
        {
            using var conn = new SqliteConnection($"Data Source={path};Mode=ReadOnly");
            conn.Open();
            using var cmd = new SqliteCommand("SELECT COUNT(*) FROM files", conn);
            // A null result from ExecuteScalar is treated as zero rows.
            var count = (long)(cmd.ExecuteScalar() ?? 0L);

            using var cmdSync = new SqliteCommand("SELECT MAX(scansionato_il) FROM files", conn);
            var ultimoSync = cmdSync.ExecuteScalar();

            _dbPath = path;
            _lblDb.Text = $"Database: {path}  ({count:N0} file indicizzati)";
            // Only a string value that DateTime.TryParse accepts is shown. Anything else,
            // including the NULL from an empty table, shows sconosciuto.
            _lblUltimoAggiornamento.Text = ultimoSync is string s && DateTime.TryParse(s, out var dt)
                ? $"Ultimo aggiornamento indice: {dt.ToLocalTime():dd/MM/yyyy HH:mm}"
                : "Ultimo aggiornamento indice: sconosciuto";
            _lblStatus.Text = "Pronto.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Impossibile aprire il database:\n" + ex.Message, "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        _dbCaricato = _dbPath != null;
        _indicatoreDb.Invalidate();
        AggiornaStatoAvanti();
    }

    /// <summary>
    /// Rebuilds the index by scanning the disk root into the current database, or into cad_index.db
    /// in the application folder when none is loaded, then reloads it. The button stays disabled
    /// for the whole run, so two scans cannot start together.
    /// </summary>
    private async void AggiornaIndice()
    {
        var dbPath = _dbPath ?? Path.Combine(AppContext.BaseDirectory, "cad_index.db");
        if (!Directory.Exists(RadiceDiscoDefault))
        {
            MessageBox.Show(this, "Disco non raggiungibile: " + RadiceDiscoDefault, "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        _btnAggiorna.Enabled = false;
        _lblStatus.Text = "Aggiornamento indice in corso...";

        using var cts = new CancellationTokenSource();
        using var dialog = new ProgressForm();
        var progress = new Progress<ScanProgress>(dialog.Aggiorna);
        // Cancel in the dialog signals the token passed to ScanAsync.
        dialog.Annullato += (_, _) => cts.Cancel();
        var scanTask = Indexer.ScanAsync(RadiceDiscoDefault, dbPath, progress, cts.Token);
        // Runs on a pool thread when the scan ends, whatever the outcome, and closes the dialog
        // through this form's BeginInvoke because forms must be touched on the UI thread; the UI
        // thread runs it from the dialog's modal loop, even if the scan ended before the dialog
        // was shown.
        scanTask.ContinueWith(_ => BeginInvoke(new Action(dialog.Close)), TaskScheduler.Default);
        // Blocks here until the dialog closes.
        dialog.ShowDialog(this);

        try
        {
            // Awaiting observes the scan's outcome: success reloads the database, while
            // cancellation and errors only update the status.
            await scanTask;
            _lblStatus.Text = "Indice aggiornato.";
            CaricaDatabase(dbPath);
        }
        catch (OperationCanceledException)
        {
            _lblStatus.Text = "Aggiornamento annullato.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Errore durante l'aggiornamento dell'indice:\n" + ex.Message, "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _lblStatus.Text = "Aggiornamento fallito.";
        }
        finally
        {
            _btnAggiorna.Enabled = true;
        }
    }

    /// <summary>
    /// Opens Explorer with the first CAD path of the current raw-grid row selected; a row without a
    /// path does nothing.
    /// </summary>
    private void ApriCartellaFileSelezionato()
    {
        if (_gridRaw.CurrentRow == null) return;
        var percorso = _gridRaw.CurrentRow.Cells[1].Value as string;
        if (string.IsNullOrEmpty(percorso)) return;

        // Only the first of several "; "-joined paths is shown.
        var primo = percorso.Split("; ")[0];
        try
        {
            Process.Start("explorer.exe", $"/select,\"{primo}\"");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Impossibile aprire Esplora risorse:\n" + ex.Message, "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Releases the designer container before the base form cleanup.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Sets the base client size and font-based scaling; the controls themselves come from BuildUi.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        SuspendLayout();
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(1000, 650);
        Name = "Form1";
        ResumeLayout(false);
    }
}
