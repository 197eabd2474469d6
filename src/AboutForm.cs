/*
 * Builds a fixed-size About dialog entirely in code: a bold title, a version line, a short
 * description and one close button, each placed with absolute bounds inside a 320 by 150 client
 * area. Every way of dismissing it (the button, Enter or Escape) ends in the form's own Close.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// The About window opened by the "?" button. SearchForm runs it on a thread of its own.
/// </summary>
internal sealed class AboutForm : Form
{
    internal AboutForm()
    {
        Text = "О программе";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = SystemColors.Control;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(320, 150);

        Label title = new Label();
        title.Text = "Поиск по фото";
        title.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        title.SetBounds(16, 14, 288, 26);
        Controls.Add(title);

        Label version = new Label();
        // The number comes from the version in the name of the assembly that holds this class, so
        // it changes with the build and is never typed in by hand.
        version.Text = "Версия " + Assembly.GetExecutingAssembly().GetName().Version;
        version.SetBounds(16, 42, 288, 20);
        Controls.Add(version);

        Label description = new Label();
        description.Text = "Ищет в Яндексе или Google то, что видно в камере микроскопа.";
        // The label is 36 pixels high, which leaves room for the description to wrap onto a second
        // line.
        description.SetBounds(16, 66, 288, 36);
        Controls.Add(description);

        Button closeButton = new Button();
        closeButton.Text = "Закрыть";
        // The button's right edge is 229 + 75 = 304, which matches the labels' right edge of 16 +
        // 288 = 304 and keeps a 16-pixel margin on both sides.
        closeButton.SetBounds(229, 112, 75, 27);
        closeButton.Click += delegate { Close(); };
        Controls.Add(closeButton);
        // Enter and Escape both close the window.
        AcceptButton = closeButton;
        CancelButton = closeButton;
    }
}
