/*
 * The shared look of the windows: the floating bar of buttons docked at a window's bottom, the
 * primary, filled secondary and outlined secondary button styles, equal widths, rounded corners
 * and the white card that groups a phase's controls.
 */
using System.Drawing.Drawing2D;

namespace PrepStep;

/// <summary>Colours and styling helpers shared by Form1 and GuidaForm.</summary>
public static class UiStile
{
    public static readonly Color ColorePrimario = Color.FromArgb(0x00, 0x63, 0xB1);
    public static readonly Color ColoreSfondoCard = Color.White;
    private static readonly Color ColoreSecondarioPieno = Color.FromArgb(0xE4, 0xE8, 0xEE);

    /// <summary>
    /// Returns the bar to dock at the window's bottom and the inner panel that holds its buttons,
    /// laid out right to left, so the first button added sits in the bottom-right corner.
    /// </summary>
    public static (Panel barra, FlowLayoutPanel pulsanti) FloatBar()
    {
        var barra = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(12, 10, 12, 10), BackColor = SystemColors.Control };
        var pulsanti = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        barra.Controls.Add(pulsanti);
        return (barra, pulsanti);
    }

    /// <summary>Filled with the primary colour and white bold text.</summary>
    public static void Primario(Button b) => Stile(b, ColorePrimario, Color.White, ColorePrimario, FontStyle.Bold);

    /// <summary>Filled with a light grey and dark text, for the action beside the primary one.</summary>
    public static void SecondarioPieno(Button b) => Stile(b, ColoreSecondarioPieno, SystemColors.ControlText, ColoreSecondarioPieno, FontStyle.Regular);

    /// <summary>White with a primary-coloured outline and text.</summary>
    public static void Secondario(Button b) => Stile(b, Color.White, ColorePrimario, ColorePrimario, FontStyle.Regular);

    /// <summary>
    /// Sets the look only; the margin is left as the caller set it. The button grows with its text
    /// from a minimum of 100 by 34 pixels.
    /// </summary>
    private static void Stile(Button b, Color sfondo, Color testo, Color bordo, FontStyle stile)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.BorderColor = bordo;
        b.BackColor = sfondo;
        b.ForeColor = testo;
        b.Font = new Font("Segoe UI", 9.5f, stile);
        b.Cursor = Cursors.Hand;
        b.AutoSize = true;
        b.MinimumSize = new Size(100, 34);
        b.Padding = new Padding(12, 0, 12, 0);
    }

    /// <summary>Gives every button the preferred width of the widest one.</summary>
    public static void LarghezzaUguale(params Button[] pulsanti)
    {
        var larghezza = pulsanti.Max(b => Math.Max(b.PreferredSize.Width, b.MinimumSize.Width));
        foreach (var b in pulsanti) b.MinimumSize = new Size(larghezza, b.MinimumSize.Height);
    }

    /// <summary>Clips the control to a rectangle with rounded corners, redone on every resize.</summary>
    public static void Arrotonda(Control c, int raggio)
    {
        void Applica()
        {
            if (c.Width <= 0 || c.Height <= 0) return;
            var d = Math.Min(raggio * 2, Math.Min(c.Width, c.Height));
            using var path = new GraphicsPath();
            path.AddArc(0, 0, d, d, 180, 90);
            path.AddArc(c.Width - d, 0, d, d, 270, 90);
            path.AddArc(c.Width - d, c.Height - d, d, d, 0, 90);
            path.AddArc(0, c.Height - d, d, d, 90, 90);
            path.CloseFigure();
            c.Region = new Region(path);
        }
        c.Resize += (_, _) => Applica();
        Applica();
    }

    /// <summary>A white rounded panel that grows with the content the caller adds to it.</summary>
    public static Panel Card()
    {
        var card = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(20, 16, 20, 16),
            BackColor = ColoreSfondoCard,
        };
        Arrotonda(card, 8);
        return card;
    }
}
