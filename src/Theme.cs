/*
 * Builds the look shared by the application's windows: a right-to-left layout, a fixed set of
 * colours, and one font family. Factory methods return configured buttons, labels and drop-down
 * lists. Two helpers show warning messages and open files or links through the shell.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ZenteVel
{
    /// <summary>مظهر نوافذ الماهر: تخطيط عربي من اليمين، الخط والألوان.</summary>
    public static class Theme
    {
        public static readonly Color Teal = Color.FromArgb(12, 83, 85);
        public static readonly Color Ink = Color.FromArgb(24, 48, 52);
        public static readonly Color Muted = Color.FromArgb(98, 116, 120);
        public static readonly Color Line = Color.FromArgb(188, 207, 202);
        public static readonly Color Red = Color.FromArgb(178, 40, 40);
        public static readonly Color Background = Color.FromArgb(244, 248, 247);

        public static Font Font(float size, FontStyle style)
        {
            // Each call creates a new Font, which the caller or the control it is assigned to must
            // dispose.
            return new Font("Tahoma", size, style);
        }

        public static void Form(Form form, int width, int height)
        {
            // RightToLeftLayout only mirrors the form when RightToLeft is also Yes, so both are
            // set together.
            form.RightToLeft = RightToLeft.Yes;
            form.RightToLeftLayout = true;
            form.Font = Font(10f, FontStyle.Regular);
            form.BackColor = Background;
            form.ForeColor = Ink;
            form.ClientSize = new Size(width, height);
            form.StartPosition = FormStartPosition.CenterScreen;
        }

        public static Button Button(string text, bool primary)
        {
            // A primary button is filled teal with white text. Any other button is white with ink
            // text and a light border. Flat style with UseVisualStyleBackColor off is what lets
            // these colours show.
            Button button = new Button { Text = text, AutoSize = true, MinimumSize = new Size(96, 36), Margin = new Padding(5), FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, BackColor = primary ? Teal : Color.White, ForeColor = primary ? Color.White : Ink };
            button.FlatAppearance.BorderColor = primary ? Teal : Line;
            return button;
        }

        public static Label Label(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(5, 11, 5, 0), ForeColor = Ink };
        }

        public static ComboBox Combo(params object[] items)
        {
            // DropDownList restricts the user to the supplied items, with no free typing.
            ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(5) };
            combo.Items.AddRange(items);
            return combo;
        }

        public static void Error(IWin32Window owner, Exception error)
        {
            // RightAlign and RtlReading make the box read correctly for Arabic text. Only the
            // exception message is shown, not its type or stack.
            MessageBox.Show(owner, error.Message, "الماهر في الطباعة", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        }

        public static void Open(string target)
        {
            // The shell picks the handler for the file or link. Any returned process handle is
            // released at once without waiting, and using tolerates a null return.
            using (Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })) { }
        }
    }
}
