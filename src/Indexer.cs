/*
 * Mirrors every file under each top-level folder of a root, except folders whose name starts with
 * "temp_", into a SQLite table, along with code, type and version parsed from the file name. Each
 * folder is handled in its own transaction, and every row the walk visits gets that folder's
 * single UTC timestamp. New paths are inserted, changed ones are rewritten and unchanged ones only
 * get the new timestamp. Rows of that folder still carrying an older timestamp are then deleted
 * before commit. Row counts taken before any walk are the progress denominators, and reports are
 * sent every 200 files and after each commit.
 */
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace PrepStep;

public static class Indexer
{
    /// <summary>
    /// Runs at the start of every scan: the table and its indexes are created only if missing, and
    /// the view is rebuilt each time. percorso_completo is UNIQUE and is the key the select, update
    /// and timestamp commands look rows up by. In the view, data_modifica can be ordered as text
    /// because every value is written as a UTC round-trip string in one fixed format. The final
    /// percorso_completo key makes the winner deterministic even when version and time are equal.
    /// </summary>
    internal const string Schema = """
        CREATE TABLE IF NOT EXISTS files (
            id INTEGER PRIMARY KEY,
            percorso_completo TEXT UNIQUE NOT NULL,
            percorso_relativo TEXT,
            nome_file TEXT,
            cartella_radice TEXT,
            famiglia TEXT,
            codice TEXT,
            tipo_file TEXT,
            versione INTEGER,
            dimensione_byte INTEGER,
            data_modifica TEXT,
            scansionato_il TEXT
        );
        CREATE INDEX IF NOT EXISTS idx_files_codice ON files(codice);
        CREATE INDEX IF NOT EXISTS idx_files_tipo ON files(tipo_file);
        CREATE INDEX IF NOT EXISTS idx_files_cartella ON files(cartella_radice);

        -- DROP+CREATE invece di "IF NOT EXISTS": la vista e' ricalcolata a ogni avvio di scan,
        -- cosi' un DB gia' esistente prende la definizione corrente senza reindicizzare.
        DROP VIEW IF EXISTS files_ultima_versione;
        CREATE VIEW files_ultima_versione AS
        SELECT percorso_completo, percorso_relativo, nome_file, cartella_radice, famiglia,
               codice, tipo_file, versione, dimensione_byte, data_modifica, scansionato_il
        FROM (
            SELECT f.*, ROW_NUMBER() OVER (
                PARTITION BY cartella_radice, codice, tipo_file
                -- A parita' di versione (stesso codice in due sottocartelle della stessa
                -- radice, es. una copia vecchia in una cartella di lavoro) vince il file
                -- modificato piu' di recente: senza questo criterio il pareggio e' rotto in
                -- modo arbitrario e puo' vincere la copia obsoleta, nascondendo del tutto
                -- quella buona. Il file copiato in "raw" sarebbe allora un modello diverso da
                -- quello che l'assieme si aspetta, e Creo non riesce ad aprirlo.
                ORDER BY versione DESC, data_modifica DESC, percorso_completo
            ) AS rn
            FROM files f
        ) WHERE rn = 1;
        """;

    /// <summary>
    /// The whole scan runs on a thread-pool thread, so progress.Report is called from that thread,
    /// not the caller's. A token that is already cancelled stops the task before Scan starts. Later
    /// cancellation surfaces as OperationCanceledException from ThrowIfCancellationRequested.
    /// </summary>
    public static Task ScanAsync(string root, string dbPath, IProgress<ScanProgress> progress, CancellationToken ct)
        => Task.Run(() => Scan(root, dbPath, progress, ct), ct);

    private static void Scan(string root, string dbPath, IProgress<ScanProgress> progress, CancellationToken ct)
    {
        // One connection serves the whole scan, and every command and transaction below runs on
        // it.
        using var con = new SqliteConnection($"Data Source={dbPath}");
        con.Open();

        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = Schema;
            cmd.ExecuteNonQuery();
        }

        // Cleanup una tantum: righe indicizzate da <root>/temp_* prima della
        // (ri)introduzione dell'esclusione. Chiave esplicita, non scansionato_il,
        // per non cancellare il contenuto reale dello scan corrente.
        using (var cmd = con.CreateCommand())
        {
            // The ESCAPE clause makes the underscore literal, so "temp_a" matches but "tempa" does
            // not. SQLite LIKE ignores ASCII case, which matches the OrdinalIgnoreCase filter on
            // folder names below.
            cmd.CommandText = "DELETE FROM files WHERE cartella_radice LIKE 'temp\\_%' ESCAPE '\\'";
            cmd.ExecuteNonQuery();
        }

        // Only immediate subfolders are scanned, so files lying directly in root are never
        // indexed. Each folder's bare name becomes cartella_radice.
        var cartelle = Directory.GetDirectories(root)
            .Select(Path.GetFileName)
            .Where(c => !c.StartsWith("temp_", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        // Rows of top-level folders that are gone since an earlier scan are removed too.
        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = $"DELETE FROM files WHERE cartella_radice NOT IN ({string.Join(", ", cartelle.Select((_, i) => "@c" + i))})";
            for (var i = 0; i < cartelle.Length; i++) cmd.Parameters.AddWithValue("@c" + i, cartelle[i]);
            cmd.ExecuteNonQuery();
        }

        // Fotografia a scan-start: stato precedente di ogni radice + denominatore
        // complessivo. I totali live invece dipendono solo dalle chiavi primarie.
        var previstiPerCartella = new Dictionary<string, long>();
        // A folder with no rows yet counts 0, so on an empty database previstiTotali is 0 and the
        // form shows no percentage or estimate.
        foreach (var c in cartelle)
        {
            using var cmd = con.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM files WHERE cartella_radice = @c";
            cmd.Parameters.AddWithValue("@c", c);
            previstiPerCartella[c] = (long)(cmd.ExecuteScalar() ?? 0L);
        }
        long previstiTotali = previstiPerCartella.Values.Sum();

        var sw = Stopwatch.StartNew();
        long fattiTotali = 0;

        // Each folder commits on its own. A cancellation or exception partway through rolls back
        // only the current folder, and folders already committed keep their changes.
        foreach (var cartella in cartelle)
        {
            ct.ThrowIfCancellationRequested();
            string cartellaPath = Path.Combine(root, cartella);
            // A folder listed at the start may have disappeared by the time it is reached; it is
            // skipped and its rows are left untouched.
            if (!Directory.Exists(cartellaPath)) continue;

            // This one value stamps every visited row and is also the deletion key, so it must not
            // change while the folder is being processed.
            string now = DateTime.UtcNow.ToString("o");
            int nuovi = 0, aggiornati = 0, invariati = 0;
            long fattiCartella = 0;
            // Disposed at the end of each iteration; if Commit was not reached, disposal rolls the
            // folder's changes back.
            using var tx = con.BeginTransaction();

            // The commands are built once per folder and reused for every file, with only the
            // parameter values changing.
            using var selectCmd = con.CreateCommand();
            selectCmd.Transaction = tx;
            selectCmd.CommandText = "SELECT dimensione_byte, data_modifica FROM files WHERE percorso_completo = @p";
            var selectPath = selectCmd.Parameters.Add("@p", SqliteType.Text);

            using var insertCmd = con.CreateCommand();
            insertCmd.Transaction = tx;
            insertCmd.CommandText = """
                INSERT INTO files
                    (percorso_completo, percorso_relativo, nome_file, cartella_radice, famiglia,
                     codice, tipo_file, versione, dimensione_byte, data_modifica, scansionato_il)
                VALUES (@percorso, @relativo, @nome, @cartella, @famiglia, @codice, @tipo, @versione,
                        @dimensione, @modifica, @scansionato)
                """;
            AggiungiParametriRecord(insertCmd);
            // Added apart from the shared record parameters because its value is fixed for the
            // whole folder.
            insertCmd.Parameters.AddWithValue("@scansionato", now);

            using var updateCmd = con.CreateCommand();
            updateCmd.Transaction = tx;
            updateCmd.CommandText = """
                UPDATE files SET percorso_relativo=@relativo, nome_file=@nome, cartella_radice=@cartella,
                    famiglia=@famiglia, codice=@codice, tipo_file=@tipo, versione=@versione,
                    dimensione_byte=@dimensione, data_modifica=@modifica, scansionato_il=@scansionato
                WHERE percorso_completo=@percorso
                """;
            AggiungiParametriRecord(updateCmd);
            updateCmd.Parameters.AddWithValue("@scansionato", now);

            // Touches only the timestamp, which is enough to keep an unchanged row out of the
            // deletion below.
            using var stampaCmd = con.CreateCommand();
            stampaCmd.Transaction = tx;
            stampaCmd.CommandText = "UPDATE files SET scansionato_il=@scansionato WHERE percorso_completo=@percorso";
            stampaCmd.Parameters.AddWithValue("@scansionato", now);
            var stampaPath = stampaCmd.Parameters.Add("@percorso", SqliteType.Text);

            foreach (var file in Walk(cartellaPath))
            {
                ct.ThrowIfCancellationRequested();

                string percorso = file.FullName;
                string relativo = Path.GetRelativePath(cartellaPath, percorso);
                string nome = file.Name;

                // The first segment is the family only when the file sits in a subfolder:
                // "A\B\x.prt.3" gives "A", while "x.prt.3" directly in the folder gives null.
                var segmenti = relativo.Split(Path.DirectorySeparatorChar);
                string? famiglia = segmenti.Length > 1 ? segmenti[0] : null;

                var (codice, tipo, versione) = ParseFilename(nome);

                long dimensione = file.Length;
                // Stored as a UTC round-trip string, so the equality test against the previous
                // value compares identical formats.
                string modifica = file.LastWriteTimeUtc.ToString("o");

                selectPath.Value = percorso;
                object? dimensionePrec = null;
                string? modificaPrec = null;
                bool trovato = false;
                // The reader is disposed before the insert or update runs on the same connection.
                using (var reader = selectCmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        trovato = true;
                        dimensionePrec = reader.IsDBNull(0) ? null : reader.GetInt64(0);
                        modificaPrec = reader.IsDBNull(1) ? null : reader.GetString(1);
                    }
                }

                // Three cases: the path is unknown, so it is inserted; size and modification
                // string both equal the stored ones, so only the timestamp is refreshed; anything
                // else, including a NULL stored size, rewrites the whole row.
                if (!trovato)
                {
                    ImpostaParametriRecord(insertCmd, percorso, relativo, nome, cartella, famiglia, codice, tipo, versione, dimensione, modifica);
                    insertCmd.ExecuteNonQuery();
                    nuovi++;
                }
                else if (dimensionePrec is long dp && dp == dimensione && modificaPrec == modifica)
                {
                    stampaPath.Value = percorso;
                    stampaCmd.ExecuteNonQuery();
                    invariati++;
                }
                else
                {
                    ImpostaParametriRecord(updateCmd, percorso, relativo, nome, cartella, famiglia, codice, tipo, versione, dimensione, modifica);
                    updateCmd.ExecuteNonQuery();
                    aggiornati++;
                }

                // Fatti avanzano su ogni file visitato (nuovo/aggiornato/invariato).
                fattiCartella++;
                fattiTotali++;
                // The counter runs across folders and is not reset, so a report can land at any
                // point inside a folder. Rimossi is 0 here because deletion happens only after the
                // walk.
                if (fattiTotali % 200 == 0)
                    progress.Report(new ScanProgress(cartella, fattiCartella, previstiPerCartella[cartella],
                        fattiTotali, previstiTotali, nuovi, aggiornati, invariati, 0, sw.Elapsed));
            }

            // Cancellati: DOPO il walk ma PRIMA del commit, nella stessa transazione:
            // restano le righe non marcate da questo scan.
            using var deleteCmd = con.CreateCommand();
            deleteCmd.Transaction = tx;
            // Files in subfolders that Walk could not open are not stamped, so their rows are
            // removed here as well.
            deleteCmd.CommandText = "DELETE FROM files WHERE cartella_radice = @c AND scansionato_il != @now";
            deleteCmd.Parameters.AddWithValue("@c", cartella);
            deleteCmd.Parameters.AddWithValue("@now", now);
            int rimossi = deleteCmd.ExecuteNonQuery();

            // The final report for a folder is the only one carrying that folder's deletion count.
            tx.Commit();
            progress.Report(new ScanProgress(cartella, fattiCartella, previstiPerCartella[cartella],
                fattiTotali, previstiTotali, nuovi, aggiornati, invariati, rimossi, sw.Elapsed));
        }
    }

    /// <summary>
    /// Declares the ten parameters that the insert and update share, with their types.
    /// ImpostaParametriRecord fills in their values for each file.
    /// </summary>
    private static void AggiungiParametriRecord(SqliteCommand cmd)
    {
        cmd.Parameters.Add("@percorso", SqliteType.Text);
        cmd.Parameters.Add("@relativo", SqliteType.Text);
        cmd.Parameters.Add("@nome", SqliteType.Text);
        cmd.Parameters.Add("@cartella", SqliteType.Text);
        cmd.Parameters.Add("@famiglia", SqliteType.Text);
        cmd.Parameters.Add("@codice", SqliteType.Text);
        cmd.Parameters.Add("@tipo", SqliteType.Text);
        cmd.Parameters.Add("@versione", SqliteType.Integer);
        cmd.Parameters.Add("@dimensione", SqliteType.Integer);
        cmd.Parameters.Add("@modifica", SqliteType.Text);
    }

    /// <summary>
    /// Null family and version are stored as SQL NULL through DBNull.Value.
    /// </summary>
    private static void ImpostaParametriRecord(SqliteCommand cmd, string percorso, string relativo,
        string nome, string cartella, string? famiglia, string codice, string tipo, int? versione,
        long dimensione, string modifica)
    {
        cmd.Parameters["@percorso"].Value = percorso;
        cmd.Parameters["@relativo"].Value = relativo;
        cmd.Parameters["@nome"].Value = nome;
        cmd.Parameters["@cartella"].Value = cartella;
        cmd.Parameters["@famiglia"].Value = (object?)famiglia ?? DBNull.Value;
        cmd.Parameters["@codice"].Value = codice;
        cmd.Parameters["@tipo"].Value = tipo;
        cmd.Parameters["@versione"].Value = (object?)versione ?? DBNull.Value;
        cmd.Parameters["@dimensione"].Value = dimensione;
        cmd.Parameters["@modifica"].Value = modifica;
    }

    /// <summary>
    /// The greedy codice group takes everything up to the last two dots: "ab.cd.prt.12" gives
    /// codice "ab.cd", tipo "prt", versione 12. "ab.prt", which has no numeric suffix, does not
    /// match.
    /// </summary>
    private static readonly Regex FilenameRegex =
        new(@"^(?<codice>.+)\.(?<tipo>[A-Za-z0-9]+)\.(?<versione>\d+)$", RegexOptions.Compiled);

    /// <summary>
    /// A name that does not match is kept whole as codice, with tipo "altro" and no version. A
    /// digit run beyond int range makes int.Parse throw, which ends the scan and rolls back the
    /// current folder.
    /// </summary>
    internal static (string Codice, string Tipo, int? Versione) ParseFilename(string nomeFile)
    {
        var m = FilenameRegex.Match(nomeFile);
        if (m.Success)
            return (m.Groups["codice"].Value, m.Groups["tipo"].Value, int.Parse(m.Groups["versione"].Value));
        return (nomeFile, "altro", null);
    }

    /// <summary>Enumerazione ricorsiva tollerante agli errori di accesso (icona nascosta, cartella di sistema, ecc.).</summary>
    private static IEnumerable<FileInfo> Walk(string root)
    {
        // Uses an explicit stack rather than recursion. Files are yielded lazily while enumeration
        // goes on, in file-system order, depth first.
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            string corrente = stack.Pop();
            IEnumerable<FileSystemInfo> voci;
            // Only a failure to open a directory is caught; that directory and everything below it
            // is skipped.
            try { voci = new DirectoryInfo(corrente).EnumerateFileSystemInfos(); }
            catch (Exception) { continue; }  // AccessDenied, DirectoryNotFound, ecc.

            foreach (var e in voci)
            {
                if (e is DirectoryInfo di) stack.Push(di.FullName);
                else if (e is FileInfo fi) yield return fi;
            }
        }
    }
}
