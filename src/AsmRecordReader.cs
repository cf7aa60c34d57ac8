/*
 * Decodes a native assembly file as Latin1 and extracts its records with byte-level regexes; with
 * Latin1 each byte becomes one char, so string indices equal byte offsets. LeggiMembri is the
 * core: it maps table instance ids from ConfigName records, reads the members section against its
 * declared count, and rejects files that are themselves a table instance. EstraiCodiciReferenziati
 * and EstraiCodiciSoppressi both build on LeggiMembri. EstraiCodiciRiferimentiEsterni instead
 * scans bounded segments between a start marker and an end char. When a layout check fails, the
 * reader raises InvalidDataException instead of returning a partial list.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PrepStep;

/// <summary>
/// Lettura dei record dei file .asm nativi.
/// Cfr. docs/formato-asm-record.md. Se il contenuto non corrisponde al
/// formato atteso, la lettura solleva.
/// </summary>
public static class AsmRecordReader
{
    // Intero a lunghezza variabile da 1, 2 o 3 byte (docs/formato-asm-record.md §1).
    private const string Int = @"([\x00-\x7f]|[\x80-\xbf][\x00-\xff]|[\xc0-\xdf][\x00-\xff][\x00-\xff])";

    // Marcatori di inizio e di fine del segmento dei riferimenti esterni e
    // lunghezza massima del segmento esaminato.
    private const string InizioRiferimenti = "ò÷\x05ãâ";
    private const char FineRiferimenti = 'ó';
    /// <summary>
    /// Caps each scanned segment: if no end char appears within 4096 chars of a start marker, the
    /// segment is cut at that length.
    /// </summary>
    private const int LunghezzaMassimaRiferimenti = 4096;

    /// <summary>
    /// Counts hits with ordinal comparison, resuming one char after each hit, so overlapping hits
    /// are counted too; text without the marker gives 0.
    /// </summary>
    private static int ContaOccorrenze(string testo, string marcatore)
    {
        var conteggio = 0;
        for (var posizione = testo.IndexOf(marcatore, StringComparison.Ordinal); posizione >= 0;
             posizione = testo.IndexOf(marcatore, posizione + 1, StringComparison.Ordinal))
        {
            conteggio++;
        }
        return conteggio;
    }

    /// <summary>
    /// Pattern di un membro del BOM: tag <c>e3</c>, coppia di interi
    /// (<see cref="Int"/>), poi due stringhe nulla-terminate.
    /// </summary>
    private static readonly Regex MemberRegex = new(
        @"\xe3" + Int + Int + @"([\x20-\x7e]+)\x00([\x20-\x7e]+)\x00",
        RegexOptions.Compiled);

    /// <summary>
    /// <c>ConfigName</c>: elenco delle istanze di tabella, letto solo
    /// per associare l'identificativo di istanza ai codici nominali; non conta
    /// come membro.
    /// </summary>
    private static readonly Regex ConfigNameRegex = new(
        @"\xe3ConfigName\x00\xe23(?:\xf7[\x00-\xff])?([\x20-\x7e]+)\x00" + Int + @"\x82\x7b",
        RegexOptions.Compiled);

    /// <summary>
    /// Decodes a captured Int by length: the first char keeps 7, 6 or 5 low bits for lengths 1, 2
    /// or 3, and each following char is appended as the next 8 bits. Example: \x81\x05 gives ((0x81
    /// &amp; 0x3f) &lt;&lt; 8) | 0x05 = 261.
    /// </summary>
    private static int AsInt(string bytes)
    {
        var bitUtili = bytes.Length switch { 1 => 0x7f, 2 => 0x3f, 3 => 0x1f, _ => throw new ArgumentException("lunghezza intero non valida") };
        var valore = bytes[0] & bitUtili;
        for (var i = 1; i < bytes.Length; i++)
        {
            valore = (valore << 8) | bytes[i];
        }
        return valore;
    }

    /// <summary>
    /// <c>objname</c>: nome dell'entità descritta dal record.
    /// </summary>
    private static readonly Regex ObjNameRegex = new(
        @"\x00objname\x00\xe2\xe0\x01object_type\x00[\x00-\x7f]\xe0\x0aname\x00([^\x00]+)\x00",
        RegexOptions.Compiled);

    /// <summary>
    /// Strips a trailing #AF plus digits, e.g. PART#AF12 becomes PART.
    /// </summary>
    private static readonly Regex SuffissoArrayFeatureRegex = new(@"#AF\d+$", RegexOptions.Compiled);

    /// <summary>
    /// Identità del *modello stesso* (tipo e nome), non un riferimento
    /// [docs/formato-asm-record.md §7]: consente di riconoscere se il file
    /// aperto *è* un'istanza della tabella.
    /// </summary>
    private static readonly Regex OwnModelIdentityRegex = new(
        @"\xe0\x01model_t_type\x00" + Int + @"\xe0\x0amodel_name\x00([\x20-\x7e]+)\x00\xe0\x0ageneric_name\x00\x00",
        RegexOptions.Compiled);

    /// <summary>
    /// Un codice con istanza di tabella [docs/formato-asm-record.md §7]
    /// è indicato come "generico&lt;istanza&gt;".
    /// </summary>
    private static readonly Regex IstanzaConGenericoRegex = new(
        @"^([\x20-\x7e]+?)<([\x20-\x7e]+)>$", RegexOptions.Compiled);

    /// <summary>
    /// A trailing _C followed by two or more digits, e.g. BASE_C01; it detects a model name that is
    /// a table instance of the objname.
    /// </summary>
    private static readonly Regex SuffissoIstanzaFamilyTableRegex = new(@"_C\d{2,}$", RegexOptions.Compiled);

    /// <summary>
    /// Primo membro: introdotto da <c>\x01id</c>, con i campi id, type, name
    /// e family_name [docs/formato-asm-record.md §7].
    /// </summary>
    private static readonly Regex FirstMemberRegex = new(
        @"\x01id\x00" + Int + @"\xe0\x01type\x00" + Int + @"\xe0\x0aname\x00([^\x00]+)\x00\xe0\x0afamily_name\x00([^\x00]+)\x00",
        RegexOptions.Compiled);

    /// <summary>
    /// Id and Tipo are decoded Ints; for a plain member, Nome and Generico hold the same name, as
    /// set by the mapping at the end of LeggiMembri.
    /// </summary>
    public sealed record Membro(int Id, int Tipo, string Nome, string Generico);

    /// <summary>
    /// Nome dell'entità descritta dal record (<c>objname</c>).
    /// </summary>
    public static string NomeProprio(byte[] dati)
    {
        // Latin1 keeps every byte as one char, so the byte patterns match; only the first objname
        // record is used.
        var nomeEntita = ObjNameRegex.Match(Encoding.Latin1.GetString(dati));
        if (!nomeEntita.Success)
        {
            throw new InvalidDataException("record 'objname' non trovato");
        }
        return nomeEntita.Groups[1].Value;
    }

    /// <summary>
    /// Membri della sezione <c>members</c>: il primo è letto con
    /// <see cref="FirstMemberRegex"/>, i successivi con <see cref="MemberRegex"/>;
    /// il numero letto deve coincidere con quello dichiarato.
    /// </summary>
    public static List<Membro> LeggiMembri(byte[] dati)
    {
        var testo = Encoding.Latin1.GetString(dati);

        var configNames = ConfigNameRegex.Matches(testo).Cast<Match>().ToList();
        // Every ConfigName tag must also parse with the full pattern; if the counts differ, some
        // record has another shape and the instance map would be incomplete, so reading stops.
        var conteggioConfigName = ContaOccorrenze(testo, "ãConfigName\0");
        if (configNames.Count != conteggioConfigName)
        {
            throw new InvalidDataException(
                $"trovati {conteggioConfigName} record 'ConfigName' ma solo {configNames.Count} " +
                "interpretati: formato del parametro diverso da quello atteso (vedi §4, costante \\x82\\x7b), " +
                "lettura non affidabile");
        }

        var istanze = new Dictionary<int, string>();
        foreach (Match match in configNames)
        {
            // Maps the decoded instance id to the config name without its #AF suffix; with a
            // duplicate id, the last record wins.
            istanze[AsInt(match.Groups[2].Value)] = SuffissoArrayFeatureRegex.Replace(match.Groups[1].Value, "");
        }

        var inizioSezione = testo.IndexOf("\0members\0", StringComparison.Ordinal);
        if (inizioSezione < 0)
        {
            throw new InvalidDataException("sezione 'members' assente");
        }
        // A second members section makes it unclear which list is the BOM, so the file is rejected
        // instead of guessing.
        if (testo.IndexOf("\0members\0", inizioSezione + "\0members\0".Length, StringComparison.Ordinal) >= 0)
        {
            throw new InvalidDataException(
                "trovate piu' occorrenze di 'members': probabile rappresentazione semplificata, mai verificata " +
                "(vedi §7) - non e' chiaro quale sezione descriva la BOM");
        }

        inizioSezione += "\0members\0".Length;
        // Reads the declared member count from the raw byte two positions past the marker;
        // indexing dati with a text index works only because Latin1 gives one char per byte. Being
        // a byte, the count is 0 to 255.
        var conteggioDichiarato = dati[inizioSezione + 2];

        var fineCorretta = testo.IndexOf("#MdlStatus", inizioSezione, StringComparison.Ordinal);
        // The body ends at #MdlStatus, or at the end of the text if it is absent; the search
        // starts after a positive index, so > 0 just tests presence.
        var fine = fineCorretta > 0 ? fineCorretta : testo.Length;
        var corpo = testo[inizioSezione..fine];

        var risultato = new List<(int Id, int Tipo, string Nome)>();
        // The first member has its own labelled layout; when it matches, the generic scan resumes
        // after it so it is not read twice.
        var primo = FirstMemberRegex.Match(corpo);
        if (primo.Success)
        {
            risultato.Add((AsInt(primo.Groups[1].Value), AsInt(primo.Groups[2].Value), primo.Groups[3].Value));
            corpo = corpo[(primo.Index + primo.Length)..];
        }
        foreach (Match match in MemberRegex.Matches(corpo))
        {
            // Stopping at the declared count, the first member included, ignores any later e3
            // records beyond the members.
            if (risultato.Count == conteggioDichiarato)
            {
                break;
            }
            risultato.Add((AsInt(match.Groups[1].Value), AsInt(match.Groups[2].Value), match.Groups[3].Value));
        }

        // A count differing from the declared one means the regexes lost alignment with the
        // records.
        if (risultato.Count != conteggioDichiarato)
        {
            throw new InvalidDataException(
                $"attesi {conteggioDichiarato} membri, trovati {risultato.Count}: lettura disallineata");
        }

        // Se il file aperto e' esso stesso un'istanza della tabella, il suo
        // "members" descrive solo quella rappresentazione, non le sorelle.
        // Rifiutato, non reinterpretato.
        var identitaModello = OwnModelIdentityRegex.Match(testo);
        var nomeEntita = ObjNameRegex.Match(testo);
        // Example: model_name BASE_C01 with objname base has the suffix, and BASE equals base
        // ignoring case, so the file is rejected.
        if (identitaModello.Success && nomeEntita.Success
            && SuffissoIstanzaFamilyTableRegex.IsMatch(identitaModello.Groups[2].Value)
            && string.Equals(
                SuffissoIstanzaFamilyTableRegex.Replace(identitaModello.Groups[2].Value, ""),
                nomeEntita.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"assieme con family table: il file e' esso stesso l'istanza '{identitaModello.Groups[2].Value}', " +
                "'members' descriverebbe solo questa rappresentazione, non le istanze sorelle - " +
                "vedi docs/formato-asm-record.md §7");
        }

        // Per member: an id found in the ConfigName map gets the config name as Nome and the read
        // name as Generico; a name like BASE<BASE_C01> splits into Nome BASE and Generico
        // BASE_C01; any other name fills both fields.
        return risultato
            .Select(m =>
            {
                if (istanze.TryGetValue(m.Id, out var istanza))
                {
                    return new Membro(m.Id, m.Tipo, istanza, m.Nome);
                }
                // Riferimento con istanza di tabella: il nome indicato nel
                // membro e' generico<istanza> [§7].
                var riferimento = IstanzaConGenericoRegex.Match(m.Nome);
                return riferimento.Success
                    ? new Membro(m.Id, m.Tipo, riferimento.Groups[1].Value, riferimento.Groups[2].Value)
                    : new Membro(m.Id, m.Tipo, m.Nome, m.Nome);
            })
            .ToList();
    }

    /// <summary>
    /// Codici generici dei membri del BOM.
    /// </summary>
    public static HashSet<string> EstraiCodiciReferenziati(string percorsoAsm)
    {
        // Reads the whole file and propagates every exception from LeggiMembri; the set ignores
        // case, so codes that differ only in case collapse into one.
        var membri = LeggiMembri(File.ReadAllBytes(percorsoAsm));
        return membri
            .Select(m => m.Generico)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Captures the code before .PRT or .ASM in text such as Component id 12 (ABC.PRT); the code
    /// needs at least 3 letters, digits, _ or -.
    /// </summary>
    private static readonly Regex PlacementRegex = new(
        @"Component(?:e)? [Ii][Dd] \d+ \(([A-Za-z0-9_\-]{3,})\.(?:PRT|ASM)\)",
        RegexOptions.Compiled);

    /// <summary>
    /// Codici soppressi: nominati nella <c>Placement table</c> del file
    /// contenitore ma senza alcun membro corrispondente nella BOM.
    /// </summary>
    public static HashSet<string> EstraiCodiciSoppressi(string percorsoAsm)
    {
        var dati = File.ReadAllBytes(percorsoAsm);
        var membri = LeggiMembri(dati);
        // Both Nome and Generico count as present, so a placement naming either the generic or the
        // instance is not reported as suppressed.
        var inBom = membri.Select(m => m.Generico)
            .Concat(membri.Select(m => m.Nome))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var testo = Encoding.Latin1.GetString(dati);
        var soppressi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Placement codes are taken from the whole file, not only from the members section; each
        // code absent from the BOM set is reported.
        foreach (Match match in PlacementRegex.Matches(testo))
        {
            if (!inBom.Contains(match.Groups[1].Value))
            {
                soppressi.Add(match.Groups[1].Value);
            }
        }
        return soppressi;
    }

    /// <summary>
    /// Riferimento esterno: tag <c>e3</c> <c>e2</c>, byte <c>\x01</c> o
    /// <c>\x02</c>, nome nulla-terminato di almeno 3 caratteri.
    /// </summary>
    private static readonly Regex RiferimentoRegex = new(
        @"\xe3\xe2[\x01\x02]([\x20-\x7e]{3,})\x00", RegexOptions.Compiled);

    /// <summary>
    /// Does not go through LeggiMembri, so none of its layout checks apply here. Every start marker
    /// opens its own segment; segments can overlap, and the set drops the duplicates.
    /// </summary>
    public static HashSet<string> EstraiCodiciRiferimentiEsterni(string percorsoAsm)
    {
        var testo = Encoding.Latin1.GetString(File.ReadAllBytes(percorsoAsm));
        var risultato = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var inizio = testo.IndexOf(InizioRiferimenti, StringComparison.Ordinal);
        while (inizio >= 0)
        {
            var lunghezza = Math.Min(LunghezzaMassimaRiferimenti, testo.Length - inizio);
            // The search stays within lunghezza chars, so Substring stays in range; without an end
            // char the whole window is taken.
            var fine = testo.IndexOf(FineRiferimenti, inizio, lunghezza);
            var segmento = testo.Substring(inizio, fine >= 0 ? fine - inizio : lunghezza);
            foreach (Match match in RiferimentoRegex.Matches(segmento))
            {
                var riferimento = IstanzaConGenericoRegex.Match(match.Groups[1].Value);
                // For generic<instance> the instance part is kept, e.g. BASE<BASE_C01> gives
                // BASE_C01; otherwise the name is kept minus any #AF suffix.
                risultato.Add(riferimento.Success
                    ? riferimento.Groups[2].Value
                    : SuffissoArrayFeatureRegex.Replace(match.Groups[1].Value, ""));
            }
            // Searching again one char later also finds markers that fall inside the previous
            // segment.
            inizio = testo.IndexOf(InizioRiferimenti, inizio + 1, StringComparison.Ordinal);
        }
        return risultato;
    }
}
