namespace PrepStep;

/// <summary>Snapshot dell'avanzamento di una scansione, pubblicato da ScanAsync via IProgress.</summary>
public sealed record ScanProgress(
    string Cartella,
    long FattiCartella,      // file processati nella cartella corrente
    long PrevistiCartella,   // quanti ne conteva nel DB (fotografia di scan-start)
    long FattiTotali,
    long PrevistiTotali,     // totale radici, anch'esso fotografia
    int Nuovi,
    int Aggiornati,
    int Invariati,
    int Rimossi,
    TimeSpan Trascorso);
