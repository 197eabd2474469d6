/*
 * Provides a clickable sidebar tile, a borderless form that hosts it, storage for the chosen image
 * search engine, and a borderless settings form for choosing that engine. The tile draws a rounded
 * red card with a logo, cropped microscope art and a caption, laid out in a 170 by 112 design
 * space scaled to the control. It then overlays a blue scanning band moved by a timer. The host
 * forwards the tile's Click to a caller-supplied handler. The settings form reports OK or Cancel
 * through callbacks instead of closing itself, and SearchPreferences writes and reads the engine
 * name as plain text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

internal sealed class SidebarSearchTile : Control
{
    /// <summary>
    /// Both images are loaded from embedded resources while the tile is being constructed, so a
    /// missing resource makes the constructor throw.
    /// </summary>
    private readonly Image zendezaLogo = LoadImage("Eureka.ZendezaTileLogo.png");
    private readonly Image microscopeArt = LoadImage("Eureka.MicroscopeConceptV1.png");
    private readonly Timer animation = new Timer();
    /// <summary>
    /// Fraction of the card height where the scan line sits; values below 0 or above 1 place it
    /// outside the card.
    /// </summary>
    private float scanProgress = -0.15F;
    private bool hovering;

    internal SidebarSearchTile()
    {
        SetStyle(ControlStyles.UserPaint |
                  ControlStyles.Selectable |
                  ControlStyles.AllPaintingInWmPaint |
                  ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = true;
        Cursor = Cursors.Hand;

        // Each 40 ms tick adds 0.022, so one pass from -0.18 to past 1.18 takes about 62 ticks,
        // roughly 2.5 seconds.
        animation.Interval = 40;
        animation.Tick += delegate {
            scanProgress += 0.022F;
            if (scanProgress > 1.18F) scanProgress = -0.18F;
            Invalidate();
        };
        // The timer runs only while the tile is visible, so a hidden tile does not repaint.
        VisibleChanged += delegate {
            if (Visible) animation.Start(); else animation.Stop();
        };
    }

    /// <summary>
    /// The decoded image is copied into a new Bitmap because GDI+ needs the source stream for the
    /// image's whole lifetime, and that stream is disposed on return.
    /// </summary>
    private static Image LoadImage(string name)
    {
        using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (stream == null) throw new InvalidOperationException("В сборке отсутствует " + name);
            using (Image source = Image.FromStream(stream))
            {
                return new Bitmap(source);
            }
        }
    }

    /// <summary>
    /// Sets the accessible name to the same caption the tile paints and requests a repaint.
    /// </summary>
    internal void SetSearchEngine(ImageSearchEngine engine)
    {
        AccessibleName = "Что я вижу в микроскоп?";
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs args)
    {
        hovering = true;
        Invalidate();
        base.OnMouseEnter(args);
    }

    protected override void OnMouseLeave(EventArgs args)
    {
        hovering = false;
        Invalidate();
        base.OnMouseLeave(args);
    }

    protected override void OnKeyDown(KeyEventArgs args)
    {
        // Enter and Space raise Click, so the keyboard triggers the same handler as the mouse;
        // Selectable and TabStop let the tile take focus.
        if (args.KeyCode == Keys.Return || args.KeyCode == Keys.Space)
        {
            OnClick(EventArgs.Empty);
            args.Handled = true;
        }
        base.OnKeyDown(args);
    }

    protected override void OnPaint(PaintEventArgs args)
    {
        Graphics g = args.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(SystemColors.Control);
        Color red = Color.FromArgb(210, 13, 25);
        // The card is inset 1.5 px so its border stroke stays inside the client area.
        RectangleF cardRect = new RectangleF(1.5F, 1.5F, Width - 3, Height - 3);

        using (GraphicsPath cardPath = RoundedRectangle(cardRect, 11F))
        using (Brush glassBrush = new SolidBrush(hovering ? Color.FromArgb(255, 249, 249) : Color.White))
        using (Pen outerGlow = new Pen(Color.FromArgb(hovering ? 70 : 42, red), hovering ? 7F : 5F))
        using (Pen middleGlow = new Pen(Color.FromArgb(hovering ? 120 : 78, red), hovering ? 4F : 3F))
        using (Pen border = new Pen(red, hovering ? 2.2F : 1.7F))
        {
            // The wide, faint glow is drawn before the narrower, stronger strokes, so each
            // narrower stroke lands on top.
            g.FillPath(glassBrush, cardPath);
            g.DrawPath(outerGlow, cardPath);
            g.DrawPath(middleGlow, cardPath);
            g.DrawPath(border, cardPath);
        }

        // A uniform scale keeps the aspect ratio and centers the layout; for example, 340x112
        // gives scale min(2, 1) = 1, offsetX (340 - 170) / 2 = 85 and offsetY 0.
        float scale = Math.Min(Width / 170F, Height / 112F);
        float offsetX = (Width - 170F * scale) / 2F;
        float offsetY = (Height - 112F * scale) / 2F;
        // The transform is restored before DrawScanner, because the scanner works in unscaled
        // pixels that match cardRect.
        GraphicsState state = g.Save();
        g.TranslateTransform(offsetX, offsetY);
        g.ScaleTransform(scale, scale);

        g.DrawImage(zendezaLogo, new RectangleF(54, 7, 108, 29));
        // Only the source pixel region at 205,42 sized 1160x905 is drawn, fitted into 72x61 design
        // units.
        g.DrawImage(microscopeArt, new RectangleF(5, 27, 72, 61), new RectangleF(205, 42, 1160, 905), GraphicsUnit.Pixel);

        using (Font caption = new Font("Segoe UI", 8.3F, FontStyle.Bold))
        using (Brush red600 = new SolidBrush(red))
        using (StringFormat center = new StringFormat())
        {
            center.Alignment = StringAlignment.Center;
            center.LineAlignment = StringAlignment.Center;
            center.FormatFlags = StringFormatFlags.NoWrap;
            g.DrawString("Что я вижу в микроскоп?", caption, red600,
                         new RectangleF(4, 84, 162, 21), center);
        }

        g.Restore(state);
        DrawScanner(g, cardRect);
        // The focus rectangle is drawn last, inset 6 px, so it sits above the scan band.
        if (Focused) ControlPaint.DrawFocusRectangle(g, new Rectangle(6, 6, Width - 12, Height - 12));
    }

    private void DrawScanner(Graphics g, RectangleF cardRect)
    {
        // For example, progress 0.5 with top 1.5 and height 109 gives y about 56. Positions more
        // than 8 px beyond the card are skipped, which leaves a short blank pause between sweeps.
        float y = cardRect.Top + (scanProgress * cardRect.Height);
        if (y < cardRect.Top - 8F || y > cardRect.Bottom + 8F) return;

        GraphicsState state = g.Save();
        using (GraphicsPath clip = RoundedRectangle(cardRect, 11F))
        {
            // Clipping to the rounded card keeps the band from spilling past the corners.
            g.SetClip(clip);
            RectangleF band = new RectangleF(cardRect.Left + 5, y - 7, cardRect.Width - 10, 14);
            using (LinearGradientBrush scan = new LinearGradientBrush(band, Color.Transparent, Color.Transparent, LinearGradientMode.Horizontal))
            {
                ColorBlend blend = new ColorBlend();
                // The band fades horizontally from transparent at both ends to its most opaque
                // blue at the center.
                blend.Positions = new float[] { 0.0F, 0.18F, 0.50F, 0.82F, 1.0F };
                blend.Colors = new Color[] {
                    Color.Transparent,
                    Color.FromArgb(45, 0, 153, 255),
                    Color.FromArgb(110, 0, 174, 255),
                    Color.FromArgb(45, 0, 153, 255),
                    Color.Transparent
                };
                scan.InterpolationColors = blend;
                g.FillRectangle(scan, band);
            }
            using (Pen line = new Pen(Color.FromArgb(190, 34, 176, 255), 1.4F))
            {
                g.DrawLine(line, cardRect.Left + 8, y, cardRect.Right - 8, y);
            }
            using (Brush glow = new SolidBrush(Color.FromArgb(225, 225, 250, 255)))
            {
                // A 6.4 px dot centered vertically on the line, with its left edge 31 px in from
                // the card's right edge.
                g.FillEllipse(glow, cardRect.Right - 31, y - 3.2F, 6.4F, 6.4F);
            }
        }
        g.Restore(state);
    }

    /// <summary>
    /// Four quarter arcs run clockwise from the top-left corner, and GDI+ joins them with straight
    /// edges; the caller disposes the returned path.
    /// </summary>
    private static GraphicsPath RoundedRectangle(RectangleF rectangle, float radius)
    {
        float diameter = radius * 2F;
        GraphicsPath path = new GraphicsPath();
        path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// The timer and both bitmaps are released only on explicit disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            animation.Dispose();
            zendezaLogo.Dispose();
            microscopeArt.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// A borderless form kept out of the taskbar and placed by its caller; the tile fills it, so clicks
/// and Enter/Space reach the supplied search handler.
/// </summary>
internal sealed class SidebarSearchHost : Form
{
    /// <summary>
    /// Exposed so callers can reach the tile after construction.
    /// </summary>
    internal readonly SidebarSearchTile Tile = new SidebarSearchTile();

    internal SidebarSearchHost(EventHandler search)
    {
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        TopMost = false;
        StartPosition = FormStartPosition.Manual;
        Tile.Dock = DockStyle.Fill;
        Tile.Click += search;
        Controls.Add(Tile);
    }
}

internal static class SearchPreferences
{
    private static string SettingsPath
    {
        get
        {
            // Resolves to EurekaSearch\settings.ini under the user's local application data
            // folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EurekaSearch", "settings.ini");
        }
    }

    /// <summary>
    /// A missing file, any read error, or any trimmed text other than "Google" (case-insensitive)
    /// gives Yandex; for example, " google\r\n" gives Google.
    /// </summary>
    internal static ImageSearchEngine Load()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return ImageSearchEngine.Yandex;
            string value = File.ReadAllText(SettingsPath, System.Text.Encoding.UTF8).Trim();
            return string.Equals(value, "Google", StringComparison.OrdinalIgnoreCase)
                ? ImageSearchEngine.Google : ImageSearchEngine.Yandex;
        }
        catch { return ImageSearchEngine.Yandex; }
    }

    /// <summary>
    /// Creates the folder if needed and writes the enum name that Load reads back; unlike Load,
    /// errors propagate to the caller.
    /// </summary>
    internal static void Save(ImageSearchEngine engine)
    {
        string directory = Path.GetDirectoryName(SettingsPath);
        Directory.CreateDirectory(directory);
        File.WriteAllText(SettingsPath, engine.ToString(), System.Text.Encoding.UTF8);
    }
}

internal sealed class SettingsSearchHost : Form
{
    private readonly ComboBox engineBox = new ComboBox();
    private readonly Button okButton = new Button();
    private readonly Button cancelButton = new Button();
    private readonly Action<ImageSearchEngine> accept;
    private readonly Action cancel;

    /// <summary>
    /// The form never closes itself; accept receives the chosen engine and cancel is invoked with
    /// no argument.
    /// </summary>
    internal SettingsSearchHost(ImageSearchEngine selected, Action<ImageSearchEngine> accept, Action cancel)
    {
        this.accept = accept;
        this.cancel = cancel;
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        BackColor = SystemColors.Control;
        Font = new Font("Segoe UI", 9F);
        GroupBox searchGroup = new GroupBox();
        searchGroup.Text = "Поиск по изображению";
        searchGroup.SetBounds(12, 0, 276, 64);
        searchGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        Label engineLabel = new Label();
        engineLabel.Text = "Поисковик:";
        engineLabel.TextAlign = ContentAlignment.MiddleLeft;
        engineLabel.SetBounds(12, 25, 88, 24);
        searchGroup.Controls.Add(engineLabel);

        engineBox.DropDownStyle = ComboBoxStyle.DropDownList;
        engineBox.Items.Add("Яндекс");
        engineBox.Items.Add("Google");
        // Index 0 means Yandex and index 1 means Google, matching the item order and the mapping
        // in the OK handler.
        engineBox.SelectedIndex = selected == ImageSearchEngine.Google ? 1 : 0;
        engineBox.SetBounds(105, 24, 154, 25);
        engineBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        searchGroup.Controls.Add(engineBox);
        Controls.Add(searchGroup);

        okButton.Text = "ОК";
        okButton.Size = new Size(75, 27);
        okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        okButton.Click += delegate {
            ImageSearchEngine engine = engineBox.SelectedIndex == 1
                ? ImageSearchEngine.Google : ImageSearchEngine.Yandex;
            accept(engine);
        };
        Controls.Add(okButton);

        cancelButton.Text = "Отменить";
        cancelButton.Size = new Size(82, 27);
        cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        cancelButton.Click += delegate { cancel(); };
        Controls.Add(cancelButton);
        // Enter and Esc trigger these buttons' Click handlers and through them the callbacks.
        AcceptButton = okButton;
        CancelButton = cancelButton;
        Resize += delegate { LayoutControls(); };
        // Called once here because Resize fires only on a later size change.
        LayoutControls();
    }

    private void LayoutControls()
    {
        // Both buttons sit 35 px above the bottom edge. For example, width 300 puts OK at x 123
        // and Cancel at x 206, 8 px apart; on narrow forms Math.Max keeps them at 8 and 88.
        okButton.Location = new Point(Math.Max(8, ClientSize.Width - 177), ClientSize.Height - 35);
        cancelButton.Location = new Point(Math.Max(88, ClientSize.Width - 94), ClientSize.Height - 35);
    }
}

internal enum ImageSearchEngine { Yandex = 0, Google = 1 }
