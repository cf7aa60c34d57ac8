/*
 * Finds component codes in an assembly's Latin1 text by heuristics, without a fixed list of code
 * keys. Numeric codes are counted and kept when they appear at least twice; a bare code must also
 * pass the placement-context test. When known codes are supplied, tokens equal to one of them are
 * added under similar rules. The local HaPlacement test serves both passes.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PrepStep;

/// <summary>
/// Scansione del contenuto di un assieme alla ricerca dei codici dei
/// componenti referenziati, senza chiavi codice cablate.
/// </summary>
public static class AssemblyComponentScanner
{
    /// <summary>
    /// A code seen only once is treated as noise wherever the count decides.
    /// </summary>
    private const int OccorrenzeMinime = 2;

    /// <summary>
    /// Matches 8 to 12 digits, then up to 2 letters, then an optional suffix like _01 or _A123; a
    /// hit right after ModelView# is skipped.
    /// </summary>
    private static readonly Regex CodiceNumericoRegex = new(
        @"(?<!ModelView#)\b\d{8,12}[A-Za-z]{0,2}(?:_[A-Za-z]?\d{2,4})?\b",
        RegexOptions.Compiled);

    private static readonly Regex CodiceNudoRegex = new(@"^\d{8,12}[A-Za-z]{0,2}$", RegexOptions.Compiled);

    private static readonly Regex TokenGenericoRegex = new(@"[A-Za-z0-9_-]{3,}", RegexOptions.Compiled);
    private static readonly Regex SuffissoRegex = new(@"_[A-Za-z]?\d{2,4}$", RegexOptions.Compiled);

    /// <summary>Prefisso prima del primo trattino basso.</summary>
    public static string CodiceRadice(string codice) => codice.Split('_')[0];

    /// <summary>
    /// Codici referenziati dal file: codici numerici ricorrenti e, se forniti,
    /// codici noti presenti nel testo con un riferimento di posizionamento
    /// o con occorrenze sufficienti.
    /// </summary>
    public static HashSet<string> EstraiCodiciReferenziati(string percorsoAsm, ICollection<string>? codiciNoti = null)
    {
        var testo = Encoding.Latin1.GetString(File.ReadAllBytes(percorsoAsm));

        // True if the code appears inside a Component id (...) text, twice in a row separated by
        // nulls, after family_name, or followed by <; each call rescans the whole text.
        bool HaPlacement(string codice) =>
            Regex.IsMatch(testo, @"Component(?:e)? id \d+ \([^()]*" + Regex.Escape(codice) + @"[^()]*\)", RegexOptions.IgnoreCase)
            || testo.Contains(codice + "\x00" + codice + "\x00")
            || testo.Contains("family_name\x00" + codice + "\x00")
            || testo.Contains(codice + "<");

        var risultato = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var occorrenzeCodice = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in CodiceNumericoRegex.Matches(testo))
        {
            occorrenzeCodice[match.Value] = occorrenzeCodice.GetValueOrDefault(match.Value) + 1;
        }

        foreach (var (codice, occorrenze) in occorrenzeCodice)
        {
            // A code with an _ suffix needs only two hits; a bare one such as 12345678 also needs
            // placement context.
            if (occorrenze >= OccorrenzeMinime
                && (!CodiceNudoRegex.IsMatch(codice) || HaPlacement(codice)))
            {
                risultato.Add(codice);
            }
        }

        if (codiciNoti is not null && codiciNoti.Count > 0)
        {
            var occorrenzeToken = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in TokenGenericoRegex.Matches(testo))
            {
                // Only whole tokens equal to a known code count, so a code embedded in a longer
                // token is missed; matching follows the collection's own comparer.
                if (codiciNoti.Contains(match.Value))
                {
                    occorrenzeToken[match.Value] = occorrenzeToken.GetValueOrDefault(match.Value) + 1;
                }
            }

            foreach (var (codice, occorrenze) in occorrenzeToken)
            {
                // Skips codes that are already found; suffixed, UNI and CUSCI_ codes need two
                // hits, and all others need placement context whatever their count.
                if (!risultato.Contains(codice)
                    && (SuffissoRegex.IsMatch(codice)
                        || codice.StartsWith("UNI", StringComparison.OrdinalIgnoreCase)
                        || codice.StartsWith("CUSCI_", StringComparison.OrdinalIgnoreCase)
                        ? occorrenze >= OccorrenzeMinime
                        : HaPlacement(codice)))
                {
                    risultato.Add(codice);
                }
            }
        }

        return risultato;
    }
}
