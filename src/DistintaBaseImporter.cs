/*
 * Turns the Distinta Base sheet of a workbook into a semicolon CSV with a Componente;Descrizione
 * header. ConvertiInCsv picks the reader from the file's first bytes and gets one (column B,
 * column C) pair per row. It then drops the header and blank rows and may prepend the general
 * assembly code taken from the file name. It writes the CSV beside the input or into the given
 * folder. Both readers throw InvalidDataException when the sheet is missing.
 */
using System.Linq;
using System.IO;
using System.Text;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace PrepStep;

/// <summary>
/// Conversione in CSV del foglio "Distinta Base". Due forme dello stesso
/// file, distinte dai primi 5 byte:
///  - "&lt;?xml": SpreadsheetML singolo-file, letto direttamente come XML;
///  - altrimenti: Excel binario, letto con ExcelDataReader.
/// Colonne lette: B (componente) e C (descrizione).
/// </summary>
internal static class DistintaBaseImporter
{
    /// <summary>
    /// Registers code-page encodings, which ExcelDataReader needs for legacy binary workbooks; as a
    /// static constructor it runs once before first use.
    /// </summary>
    static DistintaBaseImporter() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private static readonly XNamespace Ss = "urn:schemas-microsoft-com:office:spreadsheet";
    private const string NomeFoglio = "Distinta Base";

    /// <summary>
    /// DBP_&lt;codice_generale&gt;_&lt;numero&gt;: il codice dell'assieme
    /// generale, aggiunto in testa una sola volta se non gia' presente
    /// fra le righe lette.
    /// </summary>
    private static readonly Regex NomeFileDistintaRegex = new Regex(
        @"^DBP_(?<codice>\d+)_\d+$", RegexOptions.Compiled);

    /// <summary>
    /// Restituisce il percorso del CSV prodotto e l'elenco di
    /// (Modello, Descrizione) letti dal foglio, nell'ordine delle righe
    /// (riga 1 intestazione esclusa, righe vuote scartate).
    /// </summary>
    public static (string percorsoCsv, List<(string Modello, string Descrizione)> righe) ConvertiInCsv(string percorsoInput, string? cartellaOutput = null)
    {
        var righeLette = EImmagineSpreadsheetMl(percorsoInput)
            ? LeggiRigheSpreadsheetMl(percorsoInput)
            : LeggiRigheExcelBinario(percorsoInput);
        // Skip(1) drops the header row in both forms; a row is kept if either of its cells is
        // non-empty.
        var righe = righeLette.Skip(1).Where(r => r.Modello.Length > 0 || r.Descrizione.Length > 0).ToList();

        // Aggiunta condizionata, nessun altro cambio alla distinta letta.
        var corrispondenzaNome = NomeFileDistintaRegex.Match(Path.GetFileNameWithoutExtension(percorsoInput));
        // Example: DBP_12345_2.xls yields 12345, inserted first as Assieme generale unless some
        // row already has that code, ignoring case; other names leave the rows unchanged.
        if (corrispondenzaNome.Success)
        {
            var codiceGenerale = corrispondenzaNome.Groups["codice"].Value;
            if (!righe.Any(r => string.Equals(r.Modello, codiceGenerale, StringComparison.OrdinalIgnoreCase)))
            {
                righe.Insert(0, (codiceGenerale, "Assieme generale"));
            }
        }

        // An existing CSV with the same base name is overwritten; Encoding.UTF8 makes the writer
        // emit a byte order mark.
        var percorsoOutput = Path.Combine(
            cartellaOutput ?? Path.GetDirectoryName(Path.GetFullPath(percorsoInput))!,
            Path.GetFileNameWithoutExtension(percorsoInput) + ".csv");
        using (var writer = new StreamWriter(percorsoOutput, false, Encoding.UTF8))
        {
            writer.WriteLine("Componente;Descrizione");
            foreach (var (modello, descrizione) in righe)
            {
                writer.WriteLine($"{EscapeCsv(modello)};{EscapeCsv(descrizione)}");
            }
        }
        // The returned rows include any prepended code and are not escaped.
        return (percorsoOutput, righe);
    }

    /// <summary>"&lt;?xml" nei primi 5 byte: SpreadsheetML 2003.</summary>
    private static bool EImmagineSpreadsheetMl(string percorso)
    {
        Span<byte> buffer = stackalloc byte[5];
        using var stream = File.OpenRead(percorso);
        // A file shorter than 5 bytes, or a single Read that returns fewer, falls back to the
        // binary reader.
        var letti = stream.Read(buffer);
        return letti >= 5 && Encoding.ASCII.GetString(buffer) == "<?xml";
    }

    private static List<(string Modello, string Descrizione)> LeggiRigheSpreadsheetMl(string percorsoInput)
    {
        // Takes the first Worksheet whose ss:Name equals the sheet name exactly, with
        // case-sensitive comparison.
        var foglio = XDocument.Load(percorsoInput)
            .Descendants(Ss + "Worksheet")
            .FirstOrDefault(w => (string?)w.Attribute(Ss + "Name") == NomeFoglio)
            ?? throw new InvalidDataException($"Foglio '{NomeFoglio}' non trovato nel file.");

        var righe = foglio.Descendants(Ss + "Row").ToList();
        if (righe.Count == 0)
        {
            throw new InvalidDataException($"Il foglio '{NomeFoglio}' non contiene righe.");
        }

        // Riga 1 e' l'intestazione, scartata da ConvertiInCsv.
        return righe.Select(LeggiColonneBeCSpreadsheetMl).ToList();
    }

    private static (string Modello, string Descrizione) LeggiColonneBeCSpreadsheetMl(XElement riga)
    {
        string modello = "", descrizione = "";
        var colonna = 0;
        foreach (var cella in riga.Elements(Ss + "Cell"))
        {
            var indice = cella.Attribute(Ss + "Index");
            // ss:Index is 1-based and skips omitted cells; without it, the column is the previous
            // one plus one. Example: a first cell with Index 3 is the description, and the next
            // cell without Index is column 4, which is ignored.
            colonna = indice != null ? int.Parse(indice.Value) : colonna + 1;
            if (colonna == 2)
            {
                // A cell without Data gives an empty string; a later cell on the same column
                // overwrites it.
                modello = cella.Element(Ss + "Data")?.Value ?? "";
            }
            else if (colonna == 3)
            {
                descrizione = cella.Element(Ss + "Data")?.Value ?? "";
            }
        }
        return (modello, descrizione);
    }

    private static List<(string Modello, string Descrizione)> LeggiRigheExcelBinario(string percorsoInput)
    {
        using var stream = File.Open(percorsoInput, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = ExcelReaderFactory.CreateReader(stream);
        // AsDataSet without options keeps the first row as data, so the header is dropped later as
        // in the XML form; Tables[name] is null when no sheet has that name.
        var foglio = reader.AsDataSet().Tables[NomeFoglio]
            ?? throw new InvalidDataException($"Foglio '{NomeFoglio}' non trovato nel file.");

        var righe = new List<(string Modello, string Descrizione)>();
        foreach (System.Data.DataRow riga in foglio.Rows)
        {
            // Indices 1 and 2 are columns B and C; a narrower sheet yields empty strings, and
            // DBNull cells also become empty strings.
            var modello = riga.Table.Columns.Count > 1 ? riga[1]?.ToString() ?? "" : "";
            var descrizione = riga.Table.Columns.Count > 2 ? riga[2]?.ToString() ?? "" : "";
            righe.Add((modello, descrizione));
        }
        return righe;
    }

    /// <summary>
    /// Quotes a value that holds ;, " or a newline and doubles its inner quotes, e.g. a"b;c becomes
    /// "a""b;c".
    /// </summary>
    private static string EscapeCsv(string valore) =>
        valore.Contains(';') || valore.Contains('"') || valore.Contains('\n')
            ? "\"" + valore.Replace("\"", "\"\"") + "\""
            : valore;
}
