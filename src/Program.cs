/*
 * Starts the Windows Forms application with Form1 as its main window.
 */
namespace PrepStep;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Form1());
    }
}
