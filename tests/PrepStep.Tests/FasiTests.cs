/*
 * Drives a shown Form1 through its private fields and handlers, reached by reflection through
 * Prova, and checks each wizard phase and menu job against the controls and files it leaves
 * behind. Each test body runs inside ConForm on the shared STA thread. A job that opens a modal
 * dialog blocks its own call until that dialog closes, so the answer is queued beforehand with
 * AllApertura, whose timer keeps ticking inside the dialog's modal loop. Inputs are temporary
 * folders from NuovaCartella, SQLite indexes built by CreaIndice, and workbooks written from the
 * Foglio template or copied from the Dati folder beside the test binaries.
 */
using System.Diagnostics;
using System.Drawing;
using static PrepStep.Tests.Prova;

namespace PrepStep.Tests;

/// <summary>One test per job of the wizard and of its menus, through Form1's own handlers.</summary>
public class FasiTests
{
    /// <summary>
    /// SpreadsheetML template whose {0} takes the sheet name through string.Format. Its rows are a
    /// header, a part whose description holds quotes, an empty row, and a row with only the third
    /// cell filled (ss:Index="3"). The expected result keeps the quotes, drops the empty row and
    /// leaves the code of the last row empty.
    /// </summary>
    const string Foglio = """
        <?xml version="1.0"?>
        <Workbook xmlns="urn:schemas-microsoft-com:office:spreadsheet" xmlns:ss="urn:schemas-microsoft-com:office:spreadsheet">
         <Worksheet ss:Name="{0}"><Table>
          <Row><Cell><Data>Pos</Data></Cell><Cell><Data>Componente</Data></Cell><Cell><Data>Descrizione</Data></Cell></Row>
          <Row><Cell><Data>1</Data></Cell><Cell><Data>PARTA</Data></Cell><Cell><Data>Parte "A"</Data></Cell></Row>
          <Row></Row>
          <Row><Cell ss:Index="3"><Data>solo descrizione</Data></Cell></Row>
         </Table></Worksheet>
        </Workbook>
        """;

    [Fact]
    public void FinestraPrincipaleMostraLeCinqueFasi() => ConForm(form =>
    {
        // Filling the database path, the rows, the verification result and the raw folder gives
        // every phase what it needs before Next is allowed, so five clicks walk through all of
        // them.
        Imposta(form, "_dbPath", "indice.db");
        Imposta(form, "_righeCorrenti", new List<(string, string)> { ("PARTA", "") });
        Imposta(form, "_ultimaVerifica", new Dictionary<string, List<string>>());
        Imposta(form, "_ultimaCartellaRaw", NuovaCartella());
        // The fields were written behind the form's back, so the Next state is recomputed from
        // them before the first click.
        Chiama(form, "AggiornaStatoAvanti");
        var titoli = new List<string>();
        // Each heading is read before its click, so the list holds the titles of phases one to
        // five and, after the last click, Next is expected hidden.
        for (var fase = 0; fase < 5; fase++)
        {
            titoli.Add(Campo<Label>(form, "_lblFase").Text);
            Campo<Button>(form, "_btnAvanti").PerformClick();
        }
        Assert.Equal(["1. Database", "2. Importa Distinta Base", "3. Crea cartella raw", "4. Trova componenti referenziati", "5. Verifica completezza"], titoli);
        Assert.False(Campo<Button>(form, "_btnAvanti").Visible);
    });

    [Fact]
    public void GuidaMostraLeSezioniESiChiude() => ConForm(form =>
    {
        var sezioni = new List<string>();
        // All is given a lambda that always returns true only so that it visits every item of the
        // guide's list box. The condition therefore depends on Premi finding Chiudi, and the timer
        // stops once the guide is closed.
        AllApertura(f => f is GuidaForm && Controlli(f).OfType<ListBox>().Single().Items.Cast<object>().All(s => { sezioni.Add(s.ToString()!); return true; }) && Premi(f, "Chiudi"));
        var aiuto = Campo<MenuStrip>(form, "_menu").Items.Cast<ToolStripMenuItem>().Single(m => m.Text == "Aiuto");
        // PerformClick shows the guide modally and returns only after the timer above has pressed
        // Chiudi.
        aiuto.DropDownItems.Cast<ToolStripItem>().Single(m => m.Text == "Guida").PerformClick();
        Assert.Equal(9, sezioni.Count);
        Assert.Contains("4. Trova componenti referenziati", sezioni);
        // The guide must be gone from OpenForms, not merely hidden.
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is GuidaForm);
    });

    [Fact]
    public void CaricaIlDatabaseCostruitoDallIndexerETieneQuelloBuonoSeUnAltroNonSiApre() => ConForm(form =>
    {
        // Two indexed files, which is why the label is expected to read "(2 file indicizzati)".
        var db = CreaIndice(NuovaCartella(), ("Fam/PARTA.prt.1", ""), ("Fam/TOP.asm.1", ""));
        Chiama(form, "CaricaDatabase", db);
        Assert.Equal(db, Campo<string>(form, "_dbPath"));
        Assert.Contains("(2 file indicizzati)", Campo<Label>(form, "_lblDb").Text);
        Assert.True(Campo<bool>(form, "_dbCaricato"));

        var nonDb = Path.Combine(NuovaCartella(), "altro.db");
        // A plain text file under a .db name. Loading it is expected to fail, the error box is
        // dismissed with OK, and the database loaded before stays in _dbPath.
        File.WriteAllText(nonDb, "non un database SQLite, ma abbastanza lungo da avere un'intestazione da rifiutare");
        // Queued before the call, because the error box is modal and would block CaricaDatabase
        // until it is answered.
        AllApertura(f => Premi(f, "OK"));
        Chiama(form, "CaricaDatabase", nonDb);
        Assert.Equal(db, Campo<string>(form, "_dbPath"));
    });

    [Fact]
    public void AggiornaIndiceScandisceIlDiscoXNelDatabaseELoCarica() => ConForm(form =>
    {
        // On Linux the disk X:\ is a folder of that name in the working directory.
        var cartella = NuovaCartella();
        Directory.CreateDirectory(Path.Combine(cartella, @"X:\", "Fam"));
        File.WriteAllText(Path.Combine(cartella, @"X:\", "Fam", "A.prt.1"), "");
        Imposta(form, "_dbPath", Path.Combine(cartella, "cad_index.db"));
        // AggiornaIndice is expected to find X:\ relative to the current directory, so the working
        // directory is switched to the temporary folder before the call.
        Environment.CurrentDirectory = cartella;
        Chiama(form, "AggiornaIndice");
        Assert.Contains("(1 file indicizzati)", Campo<Label>(form, "_lblDb").Text);
        Assert.Equal("Pronto.", Campo<Label>(form, "_lblStatus").Text);

        // A scan that ends before its dialog is shown still closes it; a failed one is reported.
        Imposta(form, "_dbPath", Path.Combine(cartella, "manca", "cad_index.db"));
        AllApertura(f => Premi(f, "OK"));
        // Holding the dialog back lets the scan end before it is shown.
        EventHandler attesa = (_, _) => Thread.Sleep(500);
        // EnterThreadModal is raised on the UI thread as the progress dialog goes modal. Sleeping
        // there for 500 ms gives the scan time to finish before the dialog is shown.
        Application.EnterThreadModal += attesa;
        Chiama(form, "AggiornaIndice");
        // Unhooked right after the call, because the event is static and every test shares the one
        // UI thread.
        Application.EnterThreadModal -= attesa;
        Assert.Equal("Aggiornamento fallito.", Campo<Label>(form, "_lblStatus").Text);
    });

    [Fact]
    public void ImportaUnaDistintaSpreadsheetMlInCsvEAggiungeIlCodiceGenerale() => ConForm(form =>
    {
        Imposta(form, "_dbPath", "indice.db");
        // VaiAllaFase(1) moves to the import phase, whose verification row is checked after the
        // import.
        Chiama(form, "VaiAllaFase", 1);
        var lavoro = NuovaCartella();
        Imposta(form, "_cartellaLavoro", lavoro);
        // From the file name DBP_123_1, code 123 is expected as the first row, described as
        // "Assieme generale", ahead of the sheet's own rows.
        var xml = Path.Combine(NuovaCartella(), "DBP_123_1.xml");
        File.WriteAllText(xml, string.Format(Foglio, "Distinta Base"));
        Chiama(form, "ImportaDistinta", xml);
        Assert.Equal([("123", "Assieme generale"), ("PARTA", "Parte \"A\""), ("", "solo descrizione")], Campo<List<(string, string)>>(form, "_righeCorrenti"));
        // The CSV uses ';' as separator. A field with quotes is wrapped in quotes and its inner
        // quotes are doubled, so Parte "A" becomes "Parte ""A""".
        Assert.Equal(["Componente;Descrizione", "123;Assieme generale", "PARTA;\"Parte \"\"A\"\"\"", ";solo descrizione"], File.ReadAllLines(Path.Combine(lavoro, "DBP_123_1.csv")));
        Assert.True(Campo<FlowLayoutPanel>(form, "_rigaVerifica").Visible);
    });

    [Fact]
    public void ImportaUnaDistintaExcelBinariaInCsv() => ConForm(form =>
    {
        var lavoro = NuovaCartella();
        Imposta(form, "_cartellaLavoro", lavoro);
        // The file name is not of the DBP_ form, so no general-code row is expected in front. The
        // ';' in "Assieme; principale" forces that field into quotes.
        Chiama(form, "ImportaDistinta", Path.Combine(AppContext.BaseDirectory, "Dati", "distinta.xls"));
        Assert.Equal([("PARTA", "Parte A"), ("TOP", "Assieme; principale")], Campo<List<(string, string)>>(form, "_righeCorrenti"));
        Assert.Equal(["Componente;Descrizione", "PARTA;Parte A", "TOP;\"Assieme; principale\""], File.ReadAllLines(Path.Combine(lavoro, "distinta.csv")));
    });

    [Theory]
    [InlineData("Foglio1.xml")]
    [InlineData("senza_foglio.xls")]
    public void UnaDistintaSenzaIlFoglioVieneRifiutata(string nome) => ConForm(form =>
    {
        Imposta(form, "_cartellaLavoro", NuovaCartella());
        var percorso = Path.Combine(NuovaCartella(), nome);
        if (nome.EndsWith(".xml")) File.WriteAllText(percorso, string.Format(Foglio, "Foglio1"));
        else File.Copy(Path.Combine(AppContext.BaseDirectory, "Dati", nome), percorso);
        // A previous list is planted so the test can see a failed import reset it to null rather
        // than keep it.
        Imposta(form, "_righeCorrenti", new List<(string, string)> { ("VECCHIA", "") });
        Chiama(form, "ImportaDistinta", percorso);
        Assert.Null(Campo<object?>(form, "_righeCorrenti"));
        Assert.Equal("Errore durante la conversione: Foglio 'Distinta Base' non trovato nel file.", Campo<Label>(form, "_lblImportStatus").Text);
        Assert.False(Campo<FlowLayoutPanel>(form, "_rigaVerifica").Visible);
    });

    [Fact]
    public void VerificaPresenzaTrovaLUltimaVersioneDiOgniCodice() => ConForm(form =>
    {
        var radice = NuovaCartella();
        // PARTA has versions 1 and 2, and TOP exists both as asm and as prt. The lookups below use
        // "parta" in lower case.
        var db = CreaIndice(radice, ("Fam/PARTA.prt.1", ""), ("Fam/PARTA.prt.2", ""), ("Fam/TOP.asm.1", ""), ("Fam/TOP.prt.1", ""));
        Chiama(form, "CaricaDatabase", db);
        Imposta(form, "_righeCorrenti", new List<(string, string)> { ("parta", ""), ("TOP", ""), ("MANCA", "") });
        // The grid gets the same three codes in the same order, so MANCA's row sits at index 2,
        // where the red colour is checked.
        foreach (var codice in new[] { "parta", "TOP", "MANCA" }) Campo<DataGridView>(form, "_gridImport").Rows.Add(codice, "");
        Chiama(form, "VerificaCodiciNelDb");
        var verifica = Campo<Dictionary<string, List<string>>>(form, "_ultimaVerifica");
        // The lookup ignores case, the key keeps the row's spelling, and only the highest version,
        // 2, is listed.
        Assert.Equal([Path.Combine(radice, "Fam", "PARTA.prt.2")], verifica["parta"]);
        // Both file types of TOP are kept, asm before prt.
        Assert.Equal([Path.Combine(radice, "Fam", "TOP.asm.1"), Path.Combine(radice, "Fam", "TOP.prt.1")], verifica["TOP"]);
        Assert.False(verifica.ContainsKey("MANCA"));
        Assert.Equal(Color.FromArgb(0xFF, 0xC7, 0xCE), Campo<DataGridView>(form, "_gridImport").Rows[2].DefaultCellStyle.BackColor);
        // Even with one code missing, Next from phase 1 is still expected to be allowed.
        Assert.True((bool)Chiama(form, "AvantiConsentito", 1)!);
    });

    [Fact]
    public void CreaCartellaRawCopiaIFileTrovati() => ConForm(form =>
    {
        var radice = NuovaCartella();
        // The contents "parte" and "assieme" let the copied files be compared with their sources.
        Chiama(form, "CaricaDatabase", CreaIndice(radice, ("Fam/PARTA.prt.1", "parte"), ("Fam/TOP.asm.1", "assieme")));
        var lavoro = NuovaCartella();
        Imposta(form, "_cartellaLavoro", lavoro);
        Imposta(form, "_percorsoInputCorrente", "distinta.xls");
        Imposta(form, "_righeCorrenti", new List<(string, string)> { ("PARTA", ""), ("TOP", ""), ("MANCA", "") });
        Chiama(form, "CreaCartellaRaw");
        var raw = Path.Combine(lavoro, "raw");
        Assert.Equal(raw, Campo<string>(form, "_ultimaCartellaRaw"));
        // MANCA has no index entry, so only two files reach raw, and its path cell in the raw grid
        // (row 2) stays empty.
        Assert.Equal(["PARTA.prt.1", "TOP.asm.1"], Directory.GetFiles(raw).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal("parte", File.ReadAllText(Path.Combine(raw, "PARTA.prt.1")));
        Assert.Equal("", Campo<DataGridView>(form, "_gridRaw").Rows[2].Cells[1].Value);
        Assert.StartsWith("2 componenti con percorso CAD trovato su 3. 2 file copiati", Campo<Label>(form, "_lblImportStatus").Text);
    });

    [Fact]
    public void ApriInEsploraRisorseSelezionaIlPrimoPercorsoDellaRiga() => ConForm(form =>
    {
        var cartella = NuovaCartella();
        var explorer = Path.Combine(cartella, "explorer.exe");
        // A shell script named explorer.exe is put first on PATH and writes its arguments to
        // "chiamata". The call Form1 makes can then be read back without a real file manager.
        File.WriteAllText(explorer, $"#!/bin/sh\necho \"$*\" > {cartella}/chiamata\n");
        Process.Start("chmod", $"+x {explorer}")!.WaitForExit();
        Environment.SetEnvironmentVariable("PATH", cartella + ":" + Environment.GetEnvironmentVariable("PATH"));
        var griglia = Campo<DataGridView>(form, "_gridRaw");
        // The path cell holds two paths joined by "; ". Only the first is expected after
        // "/select,".
        griglia.Rows.Add("PARTA", "/srv/A/PARTA.prt.1; /srv/B/PARTA.prt.1");
        griglia.CurrentCell = griglia.Rows[0].Cells[0];
        Chiama(form, "ApriCartellaFileSelezionato");
        var chiamata = Path.Combine(cartella, "chiamata");
        // The process starts without being awaited, so the file is polled up to 100 times every 50
        // ms, about five seconds in all.
        for (var attese = 0; attese < 100 && !File.Exists(chiamata); attese++) Thread.Sleep(50);
        Assert.Equal("/select,/srv/A/PARTA.prt.1", File.ReadAllText(chiamata).Trim());
    });

    [Fact]
    public void TrovaComponentiCopiaLAlberoInRawEMostraIMancanti() => ConForm(form =>
    {
        var radice = NuovaCartella();
        // SUB is itself an assembly that lists PARTB, and PARTB exists only as version 4, so PARTB
        // can be found only by opening SUB as well.
        Chiama(form, "CaricaDatabase", CreaIndice(radice, ("Fam/PARTA.prt.1", ""), ("Fam/SUB.asm.1", Assieme("PARTB")), ("Fam/PARTB.prt.4", "")));
        var raw = NuovaCartella();
        // TOP in raw references PARTA, SUB and MANCA1. It is written in Latin1 like the indexed
        // files, one byte per character.
        File.WriteAllText(Path.Combine(raw, "TOP.asm.1"), Assieme("PARTA", "SUB", "MANCA1"), Latin1);
        Imposta(form, "_ultimaCartellaRaw", raw);
        var righe = new List<string>();
        // Each item is recorded as its code, its type and its group header, with All used only to
        // visit every item, as in the guide test.
        AllApertura(f => f is PrtMancantiForm && Controlli(f).OfType<ListView>().Single().Items.Cast<ListViewItem>().All(i => { righe.Add(i.Text + " " + i.SubItems[1].Text + " " + i.Group!.Header); return true; }) && Premi(f, "Chiudi"));
        Chiama(form, "TrovaPrtReferenziati");
        // Found components appear in the order they were reached, with PARTB after SUB. MANCA1 has
        // an empty type and sits in the not-found group.
        Assert.Equal(["PARTA prt Trovati e copiati in raw (3)", "SUB asm Trovati e copiati in raw (3)", "PARTB prt Trovati e copiati in raw (3)", "MANCA1  Non trovati nell'indice (1)"], righe);
        // TOP.asm.1 stays in raw, and the three components found are copied beside it.
        Assert.Equal(["PARTA.prt.1", "PARTB.prt.4", "SUB.asm.1", "TOP.asm.1"], Directory.GetFiles(raw).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal("Componenti referenziati: 2 PRT e 1 sotto-assiemi trovati e copiati in raw, 1 codici referenziati non trovati nell'indice.", Campo<Label>(form, "_lblImportStatus").Text);

        // A walk that fails on a database it cannot read still closes its dialog.
        var nonDb = Path.Combine(NuovaCartella(), "altro.db");
        File.WriteAllText(nonDb, "non un database SQLite, ma abbastanza lungo da avere un'intestazione da rifiutare");
        // The next walk reads this unreadable file as its index, so it fails partway.
        Imposta(form, "_dbPath", nonDb);
        Chiama(form, "TrovaPrtReferenziati");
        // Even after the failure, the progress dialog must have been closed.
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is ProgressoComponentiForm);
    });

    [Fact]
    public void VerificaCompletezzaElencaSoloGliAssiemiDellaDistinta() => ConForm(form =>
    {
        var raw = NuovaCartella();
        // Among the rows, only "top" matches an assembly, and it matches TOP.asm.2 regardless of
        // case. SUB.asm.1 is in raw but not among the rows, and PARTA is a prt, so neither is
        // listed.
        foreach (var nome in new[] { "TOP.asm.2", "SUB.asm.1", "PARTA.prt.1" }) File.WriteAllText(Path.Combine(raw, nome), "");
        Imposta(form, "_dbPath", "indice.db");
        Imposta(form, "_righeCorrenti", new List<(string, string)> { ("top", ""), ("PARTA", "") });
        Imposta(form, "_ultimaCartellaRaw", raw);
        Chiama(form, "VaiAllaFase", 4);
        var voci = Campo<ListView>(form, "_lstAnteprimaAsm").Items.Cast<ListViewItem>();
        // Each item's Tag holds the full path of its file in raw.
        Assert.Equal([("TOP.asm.2", Path.Combine(raw, "TOP.asm.2"))], voci.Select(v => (v.Text, (string)v.Tag!)));
    });

    [Fact]
    public void NuovoAzzeraLaDistintaSoloConUnDatabase() => ConForm(form =>
    {
        Imposta(form, "_righeCorrenti", new List<(string, string)> { ("PARTA", "") });
        // With no database path, NuovaEstrazione is expected to show a message, answered OK, and
        // to leave the rows untouched.
        AllApertura(f => Premi(f, "OK"));
        Chiama(form, "NuovaEstrazione");
        Assert.NotNull(Campo<object?>(form, "_righeCorrenti"));

        Imposta(form, "_dbPath", "indice.db");
        Imposta(form, "_ultimaCartellaRaw", NuovaCartella());
        Campo<DataGridView>(form, "_gridImport").Rows.Add("PARTA", "");
        // With a database set, no dialog is expected. Rows, raw folder and grid are cleared, and
        // the wizard goes back to the import phase.
        Chiama(form, "NuovaEstrazione");
        Assert.Null(Campo<object?>(form, "_righeCorrenti"));
        Assert.Null(Campo<string?>(form, "_ultimaCartellaRaw"));
        Assert.Empty(Campo<DataGridView>(form, "_gridImport").Rows);
        Assert.Equal("2. Importa Distinta Base", Campo<Label>(form, "_lblFase").Text);
    });

    [Fact]
    public void PulisciRawEStepEliminaSoloDopoConferma() => ConForm(form =>
    {
        var lavoro = NuovaCartella();
        Imposta(form, "_cartellaLavoro", lavoro);
        foreach (var nome in new[] { "raw/TOP.asm.1", "step/top.stp", "step/vecchi/a.stp", "distinta.csv" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(lavoro, nome))!);
            File.WriteAllText(Path.Combine(lavoro, nome), "");
        }
        // Answering No must keep every file.
        AllApertura(f => Premi(f, "No"));
        Chiama(form, "PulisciRawEStep");
        Assert.True(File.Exists(Path.Combine(lavoro, "raw", "TOP.asm.1")));

        // Both timers tick together. The confirmation box has no OK button and the closing box has
        // no Yes, so each timer presses only its own.
        AllApertura(f => Premi(f, "Yes"));
        AllApertura(f => Premi(f, "OK"));
        Chiama(form, "PulisciRawEStep");
        // Files directly in raw and step are removed, while step/vecchi/a.stp and distinta.csv in
        // the working folder remain.
        Assert.Equal(["distinta.csv", "a.stp"], Directory.GetFiles(lavoro, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
    });

    [Fact]
    public void EliminaCsvTogliePoiSoloICsvDellaCartellaDiLavoro() => ConForm(form =>
    {
        var lavoro = NuovaCartella();
        Imposta(form, "_cartellaLavoro", lavoro);
        foreach (var nome in new[] { "a.csv", "b.csv", "distinta.xls" }) File.WriteAllText(Path.Combine(lavoro, nome), "");
        // Yes confirms the deletion and OK dismisses the box that follows, as in the cleanup test.
        AllApertura(f => Premi(f, "Yes"));
        AllApertura(f => Premi(f, "OK"));
        Chiama(form, "EliminaCsv");
        // Only the .csv files at the top of the working folder are removed, and the .xls stays.
        Assert.Equal(["distinta.xls"], Directory.GetFiles(lavoro).Select(Path.GetFileName));
    });

    [Fact]
    public void LaCartellaDiLavoroSalvataVieneRilettaAllAvvioSeEsisteAncora()
    {
        var cartella = NuovaCartella();
        // Static method called on the type. The saved value goes under the XDG_CONFIG_HOME that
        // Prova sets to a temporary folder, so the next Form1 reads it back.
        Chiama(typeof(Form1), "SalvaUltimaCartellaLavoro", cartella);
        ConForm(form => Assert.Equal(cartella, Campo<string>(form, "_cartellaLavoro")));
        // Once the saved folder no longer exists, a new form is expected to fall back to the
        // folder of the executable.
        Directory.Delete(cartella);
        ConForm(form => Assert.Equal(AppContext.BaseDirectory, Campo<string>(form, "_cartellaLavoro")));
    }
}
