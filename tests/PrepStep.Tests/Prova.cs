using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Text;

namespace PrepStep.Tests;

/// <summary>
/// Runs Form1 on its own STA thread, reaches its private members, answers its dialogs from a timer
/// of their modal loop, and writes the index and assembly files the jobs read.
/// </summary>
static class Prova
{
    const BindingFlags Membri = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

    // Mono posts every await continuation to the thread that first made a form, so all forms live on one.
    static readonly BlockingCollection<Action> Coda = [];

    static Prova()
    {
        // Keeps the saved working folder of these runs away from the user's own settings.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NuovaCartella());
        var thread = new Thread(() => { foreach (var lavoro in Coda.GetConsumingEnumerable()) lavoro(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static string NuovaCartella()
    {
        var cartella = Path.Combine(Path.GetTempPath(), "prepstep-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(cartella);
        return cartella;
    }

    /// <summary>Shows a new Form1, as the program starts it, and hands it to the body.</summary>
    public static void ConForm(Action<Form1> corpo)
    {
        Exception? errore = null;
        using var fatto = new ManualResetEventSlim();
        Coda.Add(() =>
        {
            try
            {
                using var form = new Form1();
                form.Show();
                Application.DoEvents();
                corpo(form);
            }
            catch (Exception ex) { errore = ex; }
            finally { fatto.Set(); }
        });
        Assert.True(fatto.Wait(TimeSpan.FromMinutes(1)), "Form1 bloccata da una finestra rimasta aperta");
        if (errore != null) ExceptionDispatchInfo.Capture(errore).Throw();
    }

    public static object? Chiama(object oggetto, string metodo, params object?[] argomenti)
    {
        var tipo = oggetto as Type ?? oggetto.GetType();
        try { return tipo.GetMethod(metodo, Membri)!.Invoke(oggetto is Type ? null : oggetto, argomenti); }
        catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException!).Throw(); throw; }
    }

    public static T Campo<T>(object oggetto, string nome) => (T)oggetto.GetType().GetField(nome, Membri)!.GetValue(oggetto)!;

    public static void Imposta(object oggetto, string nome, object? valore) => oggetto.GetType().GetField(nome, Membri)!.SetValue(oggetto, valore);

    public static IEnumerable<Control> Controlli(Control padre) => padre.Controls.Cast<Control>().SelectMany(c => Controlli(c).Prepend(c));

    /// <summary>
    /// Once a window other than Form1 is open, runs the action on it until it returns true, e.g.
    /// after pressing one of its buttons.
    /// </summary>
    public static void AllApertura(Func<Form, bool> azione)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().Where(f => f is not Form1 && f.Visible).ToList().Any(azione)) timer.Dispose();
        };
        timer.Start();
    }

    /// <summary>Clicks the window's button with that text, if it has one.</summary>
    public static bool Premi(Form finestra, string testo)
    {
        var pulsante = Controlli(finestra).OfType<Button>().FirstOrDefault(b => b.Text == testo);
        pulsante?.PerformClick();
        return pulsante != null;
    }

    /// <summary>Writes the files, given by path under the root and Latin1 content, and indexes the root.</summary>
    public static string CreaIndice(string radice, params (string nome, string contenuto)[] file)
    {
        foreach (var (nome, contenuto) in file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(radice, nome))!);
            File.WriteAllText(Path.Combine(radice, nome), contenuto, Latin1);
        }
        var db = Path.Combine(radice, "cad_index.db");
        Indexer.ScanAsync(radice, db, new Progress<ScanProgress>(), CancellationToken.None).Wait();
        return db;
    }

    /// <summary>
    /// An assembly whose members section declares and lists these names: the first in its labelled
    /// layout, the others as e3 records.
    /// </summary>
    public static string Assieme(params string[] membri) =>
        "\0members\0\0\0" + (char)membri.Length
        + $"\u0001id\0\u0001\u00e0\u0001type\0\u0002\u00e0\nname\0{membri[0]}\0\u00e0\nfamily_name\0{membri[0]}\0"
        + string.Concat(membri.Skip(1).Select((m, i) => $"\u00e3{(char)(i + 2)}\u0002{m}\0{m}\0"))
        + "#MdlStatus";
}
