using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The runtime's intro screen: the logo, or the product name when there is no logo. It closes by
/// itself after a short moment, or on a click or a key.
/// </summary>
internal sealed class RalnoTorIntroForm : Form
{
    // How long the intro stays up, in milliseconds.
    private const int ShowMilliseconds = 1500;
    private readonly Timer timer = new Timer { Interval = ShowMilliseconds };

    internal RalnoTorIntroForm(Image logo)
    {
        Text = "RalnoTor Runtime";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        BackColor = Color.Black;
        ClientSize = logo != null ? logo.Size : new Size(480, 200);
        Control content = logo != null
            ? (Control)new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom }
            : new Label { Text = "RalnoTor Runtime", ForeColor = Color.White, Font = new Font(FontFamily.GenericSansSerif, 28, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
        content.Dock = DockStyle.Fill;
        content.Click += (sender, e) => Close();
        Controls.Add(content);
        KeyPreview = true;
        KeyDown += (sender, e) => Close();
        Click += (sender, e) => Close();
        timer.Tick += (sender, e) => Close();
        Shown += (sender, e) => timer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
