/*
 * Checks the rules the jobs rest on, with no form involved. These are the reading of an assembly's
 * members section by AsmRecordReader and its errors on layouts it does not expect, the fallback
 * code scan and the folder-version choice of Form1's static helpers, and the latest-version table
 * Indexer keeps across rescans. Assembly bytes are built by Prova.Assieme and encoded in Latin1,
 * so every character becomes exactly one byte. Form1's private static methods are reached through
 * Chiama on typeof(Form1).
 */
using System.IO;
using Microsoft.Data.Sqlite;
using static PrepStep.Tests.Prova;

namespace PrepStep.Tests;

/// <summary>The rules the jobs rest on: reading assemblies, choosing versions and paths.</summary>
public class RegoleTests
{
    const string ConfigName = "\u00e3ConfigName\0\u00e23CFG#AF2\0\u0003\u0082{";

    [Fact]
    public void LeggiMembriLeggeIlPrimoGliAltriEIlNomeDelleIstanze()
    {
        var membri = AsmRecordReader.LeggiMembri(Latin1.GetBytes(ConfigName + Assieme("BASE", "VITE<VITE_M6>", "CFGGEN")));
        // Members are numbered from 1, and the second field is 2 for each of them here.
        // "VITE<VITE_M6>" is expected to split into code VITE and instance VITE_M6.
        Assert.Equal([new(1, 2, "BASE", "BASE"), new(2, 2, "VITE", "VITE_M6"), new AsmRecordReader.Membro(3, 2, "CFG", "CFGGEN")], membri);
        // Records past the declared count are not members.
        Assert.Equal([new AsmRecordReader.Membro(1, 2, "A", "A")], AsmRecordReader.LeggiMembri(Latin1.GetBytes(Assieme("A", "B").Replace("\0\0\0\u0002", "\0\0\0\u0001"))));
    }

    [Theory]
    [InlineData("nessuna sezione", "sezione 'members' assente")]
    [InlineData("\0members\0 doppia", "trovate piu' occorrenze di 'members'")]
    [InlineData("\u00e3ConfigName\0altro", "trovati 1 record 'ConfigName' ma solo 0")]
    [InlineData("\0objname\0\u00e2\u00e0\u0001object_type\0\u0001\u00e0\nname\0BASE\0\u00e0\u0001model_t_type\0\u0001\u00e0\nmodel_name\0BASE_C01\0\u00e0\ngeneric_name\0\0", "il file e' esso stesso l'istanza 'BASE_C01'")]
    public void LeggiMembriRifiutaUnFormatoInatteso(string prima, string messaggio)
    {
        // The "nessuna sezione" case is passed alone. Every other prefix goes in front of a valid
        // two-member assembly, so only the prefix can cause the error.
        var testo = prima == "nessuna sezione" ? prima : prima + Assieme("A", "B");
        var ex = Assert.Throws<InvalidDataException>(() => AsmRecordReader.LeggiMembri(Latin1.GetBytes(testo)));
        Assert.Contains(messaggio, ex.Message);
    }

    [Fact]
    public void LeggiMembriRifiutaUnNumeroDiMembriDiversoDaQuelloDichiarato()
    {
        // The declared count is changed from 2 to 3 while only two member records follow.
        var ex = Assert.Throws<InvalidDataException>(() => AsmRecordReader.LeggiMembri(Latin1.GetBytes(Assieme("A", "B").Replace("\0\0\0\u0002", "\0\0\0\u0003"))));
        Assert.StartsWith("attesi 3 membri, trovati 2", ex.Message);
    }

    [Fact]
    public void SeLAssiemeNonSiLeggeLaRicercaRipiegaSuiCodiciRicorrentiECollocati()
    {
        var asm = Path.Combine(NuovaCartella(), "TOP.asm.1");
        File.WriteAllText(asm, "Component id 5 (PIASTRA.PRT) 12345678_01 12345678_01 87654321 87654321 STAFFA STAFFA", Latin1);
        // Of the repeated tokens, only 12345678_01 is expected, plus PIASTRA from "(PIASTRA.PRT)".
        // STAFFA and 87654321 also repeat but are expected to be left out.
        var codici = (IEnumerable<string>)Chiama(typeof(Form1), "EstraiCodiciReferenziati", asm, new HashSet<string> { "PIASTRA", "STAFFA" })!;
        Assert.Equal(["12345678_01", "PIASTRA"], codici.OrderBy(c => c));
    }

    [Fact]
    public void ScegliPerCartellaPreferisceLaCartellaDelPadrePoiVersionePoiData()
    {
        // Each candidate is a type, a path, a version and a date.
        var candidati = new List<(string, string, int, string)>
        {
            ("prt", Path.Combine("F1", "A.prt.5"), 5, "2026-01-01"),
            ("prt", Path.Combine("F2", "A.prt.1"), 1, "2026-01-01"),
            ("asm", Path.Combine("F1", "A.asm.2"), 2, "2026-01-01"),
            ("asm", Path.Combine("F3", "A.asm.2"), 2, "2026-02-01"),
        };
        // With parent folder F2, the prt in F2 wins despite version 1 against 5. No asm sits in F2
        // and both asm are version 2, so the later date picks F3. One result comes back per type.
        Assert.Equal([("prt", Path.Combine("F2", "A.prt.1")), ("asm", Path.Combine("F3", "A.asm.2"))], (List<(string, string)>)Chiama(typeof(Form1), "ScegliPerCartella", candidati, "F2")!);
        // With no parent folder, the highest version, 5, wins.
        Assert.Equal(("prt", Path.Combine("F1", "A.prt.5")), ((List<(string, string)>)Chiama(typeof(Form1), "ScegliPerCartella", candidati, null)!)[0]);
    }

    [Fact]
    public void LIndiceTieneLUltimaVersionePerCartellaEscludeTempERimuoveICancellati()
    {
        var radice = NuovaCartella();
        // Nothing under temp_x is expected to be indexed.
        var db = CreaIndice(radice, ("Fam/A.prt.1", ""), ("Fam/A.prt.3", ""), ("Fam/sub/A.prt.3", ""), ("Altra/A.prt.2", ""), ("temp_x/A.prt.9", ""));
        // Fam/A.prt.3 and Fam/sub/A.prt.3 tie at version 3 under the same top folder, so this
        // older date leaves the sub copy as the one kept.
        File.SetLastWriteTimeUtc(Path.Combine(radice, "Fam", "A.prt.3"), DateTime.UtcNow.AddDays(-1));
        Indexer.ScanAsync(radice, db, new Progress<ScanProgress>(), CancellationToken.None).Wait();
        Assert.Equal(["Altra/A.prt.2", "Fam/sub/A.prt.3"], UltimeVersioni(db));

        // Once the kept file is deleted, the rescan falls back to Fam/A.prt.3.
        File.Delete(Path.Combine(radice, "Fam", "sub", "A.prt.3"));
        Indexer.ScanAsync(radice, db, new Progress<ScanProgress>(), CancellationToken.None).Wait();
        Assert.Equal(["Altra/A.prt.2", "Fam/A.prt.3"], UltimeVersioni(db));

        // Removing a whole folder drops its entry from the table as well.
        Directory.Delete(Path.Combine(radice, "Altra"), true);
        Indexer.ScanAsync(radice, db, new Progress<ScanProgress>(), CancellationToken.None).Wait();
        Assert.Equal(["Fam/A.prt.3"], UltimeVersioni(db));
    }

    static List<string> UltimeVersioni(string db)
    {
        using var con = new SqliteConnection($"Data Source={db}");
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT cartella_radice, percorso_relativo FROM files_ultima_versione ORDER BY cartella_radice";
        using var righe = cmd.ExecuteReader();
        var risultato = new List<string>();
        while (righe.Read()) risultato.Add(righe.GetString(0) + "/" + righe.GetString(1).Replace('\\', '/'));
        return risultato;
    }
}
