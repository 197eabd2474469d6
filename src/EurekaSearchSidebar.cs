/*
 * Hosts a small "?" button inside a toolbar of a separately running Эврика process and, through a
 * 600 ms timer, keeps a search tile and an extended settings panel attached to that program's
 * windows. Program.Main extracts an embedded executable and two .ini files into a folder under
 * local application data named after the executable's hash, then hands the executable path to
 * SearchForm. On each timer tick SearchForm finds or starts the matching process, reparents itself
 * into the process's toolbar, shifts a control panel down to make room for the tile, and grafts
 * extra controls into a dialog whose title looks like settings. A search click captures the camera
 * child window to a temporary PNG and sends it either to Yandex, opening the returned result page,
 * or to Google Lens through a self-submitting local HTML page. Restore methods undo the panel
 * shift and the hidden dialog buttons when the target layout changes or the form closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

/// <summary>
/// The form itself is only the about button; the search tile and settings controls live in separate
/// host windows, and all of them are placed by the target process's window handles rather than by
/// WinForms layout.
/// </summary>
internal sealed class SearchForm : Form
{
    private readonly Button aboutButton;
    private readonly ToolTip aboutTip;
    private readonly System.Windows.Forms.Timer timer;
    private readonly SidebarSearchHost sidebar;
    /// <summary>
    /// attachedPanel, sidebarParent and sidebarShift identify the layout the panel shift was
    /// computed for; a change in any of them makes PositionSidebar restore the panel and take a new
    /// snapshot.
    /// </summary>
    private IntPtr attachedPanel;
    private IntPtr sidebarParent;
    private int sidebarShift;
    /// <summary>
    /// The panelOriginal values are the panel's unshifted Y, relative to sidebarParent, and its
    /// unshifted height; the panelAdjusted values are the same moved down and shortened by
    /// sidebarShift.
    /// </summary>
    private int panelOriginalY;
    private int panelOriginalHeight;
    private int panelAdjustedY;
    private int panelAdjustedHeight;
    private readonly string exePath;
    /// <summary>
    /// The Эврика process being followed; it is looked up again whenever it is null, has exited or
    /// has no main window.
    /// </summary>
    private Process target;
    private ImageSearchEngine searchEngine;
    private SettingsSearchHost settingsHost;
    /// <summary>
    /// Handles and pre-resize sizes of the settings dialog currently extended; all zero when none
    /// is, which is what the settings methods test.
    /// </summary>
    private IntPtr settingsDialog;
    private IntPtr settingsOkButton;
    private IntPtr settingsCancelButton;
    private int settingsOriginalWidth;
    private int settingsOriginalHeight;
    private int settingsOriginalClientHeight;
    /// <summary>
    /// Set for the duration of OnSearch so a second click during a running search is ignored.
    /// </summary>
    private bool busy;
    /// <summary>
    /// aboutWindow is written on aboutThread and read on the UI thread, which is why activation
    /// goes through BeginInvoke.
    /// </summary>
    private AboutForm aboutWindow;
    private Thread aboutThread;

    private void LayoutButtons()
    {
        aboutButton.SetBounds(0, 0, ClientSize.Width, ClientSize.Height);
    }

    private void ShowAbout(object sender, EventArgs args)
    {
        // While the about thread is alive, the existing window is activated on its own thread
        // instead of opening a second one.
        if (aboutThread != null && aboutThread.IsAlive)
        {
            AboutForm existing = aboutWindow;
            // Before the about form has a handle there is nothing to invoke on, so that click is
            // dropped.
            if (existing != null && existing.IsHandleCreated)
                existing.BeginInvoke((MethodInvoker)delegate { existing.Activate(); });
            return;
        }

        // Each about window gets its own STA thread with its own Application.Run loop, so it stays
        // responsive on its own; as a background thread it does not keep the process alive after
        // the main form's loop ends.
        aboutThread = new Thread(delegate ()
        {
            using (AboutForm about = new AboutForm())
            {
                aboutWindow = about;
                Application.Run(about);
            }
            // Cleared after the loop ends so a later click does not try to activate a disposed
            // form.
            aboutWindow = null;
        });
        aboutThread.IsBackground = true;
        aboutThread.SetApartmentState(ApartmentState.STA);
        aboutThread.Start();
    }

    /// <summary>
    /// The saved engine is loaded before the tile is told about it, so the first display already
    /// matches the preference; the timer starts only once the form is shown.
    /// </summary>
    internal SearchForm(string exePath)
    {
        aboutButton = new Button();
        aboutTip = new ToolTip();
        timer = new System.Windows.Forms.Timer();
        this.exePath = exePath;
        sidebar = new SidebarSearchHost(new EventHandler(OnSearch));
        searchEngine = SearchPreferences.Load();
        sidebar.Tile.SetSearchEngine(searchEngine);
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        TopMost = false;
        // 32×32 is the upper bound; PositionOverlays shrinks the button to fit the toolbar height.
        Width = 32;
        Height = 32;
        Controls.Add(aboutButton);
        Resize += delegate { LayoutButtons(); };

        aboutButton.Text = "?";
        aboutButton.AccessibleName = "О программе";
        aboutButton.Font = new Font("Segoe UI", 16f, FontStyle.Bold);
        aboutButton.FlatStyle = FlatStyle.Flat;
        aboutButton.FlatAppearance.BorderSize = 0;
        aboutButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(231, 241, 252);
        aboutButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(205, 227, 250);
        aboutButton.BackColor = Color.White;
        aboutButton.ForeColor = Color.FromArgb(0, 117, 214);
        aboutButton.TextAlign = ContentAlignment.MiddleCenter;
        aboutButton.Cursor = Cursors.Hand;
        aboutButton.Click += new EventHandler(ShowAbout);
        aboutTip.SetToolTip(aboutButton, "О программе");
        LayoutButtons();

        // Every 600 ms the target is located again and all overlays are placed again; this polling
        // is how the code follows moves, resizes and restarts of the target's windows.
        timer.Interval = 600;
        timer.Tick += delegate { PositionOverlays(); };
        Shown += delegate
        {
            timer.Start();
            PositionOverlays();
        };
        FormClosed += delegate
        {
            // Undoes the changes made inside the target before disposing the hosts; both restore
            // methods only touch windows that still exist.
            RestoreSettingsDialog();
            RestoreSidebar();
            sidebar.Dispose();
            aboutTip.Dispose();
        };
    }

    /// <summary>
    /// Runs on every tick and after each search: locate or launch the target, hide the overlays
    /// whenever the main window, toolbar or room is missing, otherwise embed the button and hand
    /// over to PositionSidebar and PositionSettingsDialog.
    /// </summary>
    private void PositionOverlays()
    {
        if (target == null || target.HasExited || target.MainWindowHandle == IntPtr.Zero)
        {
            // Lookup is by process name, then narrowed to the process whose main module path
            // equals exePath, ignoring case.
            Process[] matches = Process.GetProcessesByName("Эврика");
            Process existing = null;
            Process microscope = null;
            foreach (Process candidate in matches)
            {
                // Processes with the same name but a different executable are skipped, so only the
                // bundled copy is controlled. One whose module cannot be read (elevated or another
                // account's) is not the copy this program started, so it is skipped too.
                string candidatePath;
                try { candidatePath = candidate.MainModule.FileName; }
                catch (System.ComponentModel.Win32Exception) { continue; }
                if (!string.Equals(candidatePath, exePath, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Refresh drops cached process data so MainWindowHandle reflects the window as it
                // is now.
                candidate.Refresh();
                if (existing == null)
                    existing = candidate;
                if (candidate.MainWindowHandle != IntPtr.Zero && Native.IsWindow(candidate.MainWindowHandle))
                {
                    microscope = candidate;
                    break;
                }
            }
            // Preference goes to a matching process with a live main window; otherwise the first
            // match is kept, for example one still starting up.
            target = microscope ?? existing;
            if (target == null)
            {
                Hide();
                sidebar.Hide();
                // With no match the bundled executable is started with its own folder as working
                // directory, where the extracted .ini files sit; overlays stay hidden until a
                // later tick sees its window. If the file is missing nothing is started and the
                // next tick tries again.
                if (File.Exists(exePath))
                {
                    ProcessStartInfo info = new ProcessStartInfo(exePath);
                    info.WorkingDirectory = Path.GetDirectoryName(exePath);
                    target = Process.Start(info);
                }
                return;
            }
        }

        IntPtr main = target.MainWindowHandle;
        if (main == IntPtr.Zero)
        {
            Hide();
            sidebar.Hide();
            return;
        }
        // A destroyed or minimized main window hides both overlays.
        if (!Native.IsWindow(main) || Native.IsIconic(main))
        {
            Hide();
            sidebar.Hide();
            return;
        }

        // FindChild returns the first ToolbarWindow32 descendant in enumeration order, so with
        // several toolbars it is whichever one Windows lists first.
        IntPtr toolbar = FindChild(main, "ToolbarWindow32");
        Native.Rect toolbarBounds;
        if (toolbar == IntPtr.Zero || !Native.GetClientRect(toolbar, out toolbarBounds))
        {
            Hide();
            sidebar.Hide();
            return;
        }

        // A negative reply means the toolbar has no button with command id 3038; otherwise, if
        // state bit 0x8 (hidden) is clear, the button is hidden. Since this runs on every tick, it
        // is hidden again if the target shows it.
        int dotsFlags = Native.SendMessage(toolbar, 0x0412, new IntPtr(3038), IntPtr.Zero).ToInt32(); // TB_GETSTATE
        if (dotsFlags >= 0 && (dotsFlags & 0x8) == 0)
            Native.SendMessage(toolbar, 0x0404, new IntPtr(3038), new IntPtr(1)); // TB_HIDEBUTTON

        if (!Visible)
            Show();

        // Reparenting needs WS_CHILD set and the top style bit (WS_POPUP) cleared; if SetParent
        // did not take effect, the button stays hidden and the next tick retries.
        if (Native.GetParent(Handle) != toolbar)
        {
            int style = Native.GetWindowLong(Handle, -16);
            Native.SetWindowLong(Handle, -16, (style | 0x40000000) & 0x7fffffff);
            Native.SetParent(Handle, toolbar);
            if (Native.GetParent(Handle) != toolbar)
            {
                Hide();
                return;
            }
        }

        // The diameter is the toolbar client height minus 4, capped at 32. For example, a 30 px
        // toolbar gives 26, while a toolbar under 24 px gives less than 20 and the overlays are
        // hidden.
        int diameter = Math.Min(32, toolbarBounds.Bottom - 4);
        if (diameter < 20)
        {
            Hide();
            sidebar.Hide();
            return;
        }

        // Placed 8 px from the toolbar's right edge and 2 px from its top, in toolbar client
        // coordinates, keeping Z order, not activating, and showing the window.
        Native.SetWindowPos(
            Handle,
            IntPtr.Zero,
            toolbarBounds.Right - diameter - 8,
            2,
            diameter,
            diameter,
            0x0004 | 0x0010 | 0x0040);

        // The sidebar and the settings dialog are only handled when the button was placed; every
        // early return above skips them.
        PositionSidebar(main);
        PositionSettingsDialog();
    }

    /// <summary>
    /// Converts the top-left corner of a screen rectangle into the parent's client coordinates, the
    /// space SetWindowPos uses for a child window.
    /// </summary>
    private static Native.Point RelativePosition(IntPtr parent, Native.Rect screenRect)
    {
        Native.Point point = new Native.Point(screenRect.Left, screenRect.Top);
        Native.ScreenToClient(parent, ref point);
        return point;
    }

    private void RestoreSidebar()
    {
        // The panel is put back only while it still sits within 2 px of panelAdjustedY; if the
        // target has moved it elsewhere itself, its layout is left alone. The state reset and tile
        // hiding below happen in every case.
        if (attachedPanel != IntPtr.Zero && Native.IsWindow(attachedPanel) &&
            sidebarParent != IntPtr.Zero && Native.IsWindow(sidebarParent))
        {
            Native.Rect panelBounds;
            if (Native.GetWindowRect(attachedPanel, out panelBounds))
            {
                Native.Point panelPosition = RelativePosition(sidebarParent, panelBounds);
                if (Math.Abs(panelPosition.Y - panelAdjustedY) <= 2)
                {
                    // X and width are taken as they are now; only Y and height come from the
                    // snapshot.
                    Native.SetWindowPos(
                        attachedPanel,
                        IntPtr.Zero,
                        panelPosition.X,
                        panelOriginalY,
                        panelBounds.Right - panelBounds.Left,
                        panelOriginalHeight,
                        0x0004 | 0x0010);
                }
            }
        }
        attachedPanel = IntPtr.Zero;
        sidebarParent = IntPtr.Zero;
        sidebarShift = 0;
        panelOriginalY = 0;
        panelOriginalHeight = 0;
        panelAdjustedY = 0;
        panelAdjustedHeight = 0;
        sidebar.Hide();
    }

    /// <summary>
    /// Places the search tile where the panel's header starts by pushing the whole panel down by
    /// tileSize + 8 and shortening it by the same amount. Any missing window or failed query
    /// restores the panel and hides the tile.
    /// </summary>
    private void PositionSidebar(IntPtr mainWindow)
    {
        IntPtr panel = FindChild(mainWindow, "CtrlPanelWndClass");
        if (panel == IntPtr.Zero)
        {
            RestoreSidebar();
            return;
        }

        IntPtr parent = Native.GetParent(panel);
        IntPtr source = FindChild(panel, "CtrlPanelSourceWndClass");
        IntPtr header = source == IntPtr.Zero ? IntPtr.Zero : FindChild(source, "CtrlPanelHeaderWndClass");
        Native.Rect headerBounds;
        Native.Rect panelBounds;
        Native.Rect panelClient;
        if (header == IntPtr.Zero || !Native.GetWindowRect(header, out headerBounds) ||
            parent == IntPtr.Zero || !Native.GetWindowRect(panel, out panelBounds) ||
            !Native.GetClientRect(panel, out panelClient))
        {
            RestoreSidebar();
            return;
        }

        int headerHeight = headerBounds.Bottom - headerBounds.Top;
        // The tile is four header heights clamped to 96..160. For example, a 22 px header gives
        // 88, raised to 96, so the shift is 104; a 30 px header gives 120 and a shift of 128.
        int tileSize = Math.Max(96, Math.Min(160, headerHeight * 4));
        int shift = tileSize + 8;
        Native.Point headerRelativePosition = RelativePosition(panel, headerBounds);
        Native.Point panelRelativePosition = RelativePosition(parent, panelBounds);
        int width = headerBounds.Right - headerBounds.Left;
        int panelHeight = panelBounds.Bottom - panelBounds.Top;
        // While this panel is still shifted, its unshifted height is the snapshot; measuring the
        // shifted one would undo the tile on one tick and attach it again on the next.
        int unshiftedHeight = attachedPanel == panel && panelHeight == panelAdjustedHeight ? panelOriginalHeight : panelHeight;

        // Layout is refused when the header is narrower than 160, wider than the panel client,
        // left of or above its origin, or when the unshifted panel is not taller than shift plus
        // header bottom. For example, with the header at Y 0 and 30 px tall and a shift of 128,
        // the panel must be taller than 158.
        if (width < 160 || width > panelClient.Right || headerRelativePosition.X < 0 ||
            headerRelativePosition.Y < 0 || unshiftedHeight <= shift + headerRelativePosition.Y + headerHeight)
        {
            RestoreSidebar();
            return;
        }

        // A different panel, parent or shift, for example after the header height changes,
        // invalidates the snapshot.
        if (attachedPanel != panel || sidebarParent != parent || sidebarShift != shift)
        {
            RestoreSidebar();
            // Capture Эврика's layout only after its old tile has been
            // restored. Otherwise the sidebar would inherit a stale top edge.
            if (!Native.GetWindowRect(panel, out panelBounds))
                return;
            panelRelativePosition = RelativePosition(parent, panelBounds);
            panelHeight = panelBounds.Bottom - panelBounds.Top;
            attachedPanel = panel;
            sidebarParent = parent;
            sidebarShift = shift;
            panelOriginalY = panelRelativePosition.Y;
            panelOriginalHeight = panelHeight;
            panelAdjustedY = panelOriginalY + shift;
            panelAdjustedHeight = panelOriginalHeight - shift;
        }
        else
        {
            // On the same layout, a Y more than 2 px from the adjusted spot, or a height other
            // than the adjusted one, means the target re-laid out the panel; those values become
            // the new unshifted snapshot and the adjustment is recomputed from them.
            if (Math.Abs(panelRelativePosition.Y - panelAdjustedY) > 2)
                panelOriginalY = panelRelativePosition.Y;
            if (panelHeight != panelAdjustedHeight)
                panelOriginalHeight = panelHeight;
            panelAdjustedY = panelOriginalY + shift;
            panelAdjustedHeight = panelOriginalHeight - shift;
        }

        // SetWindowPos runs only when the panel is not already at the adjusted place, so steady
        // ticks move nothing.
        if (panelRelativePosition.Y != panelAdjustedY || panelHeight != panelAdjustedHeight)
        {
            if (!Native.SetWindowPos(
                panel,
                IntPtr.Zero,
                panelRelativePosition.X,
                panelAdjustedY,
                panelBounds.Right - panelBounds.Left,
                panelAdjustedHeight,
                0x0004 | 0x0010))
            {
                RestoreSidebar();
                return;
            }
        }

        if (!sidebar.Visible)
            sidebar.Show();
        // Same WS_CHILD reparenting as for the button, but into the panel's parent so the tile
        // shares the panel's coordinate space.
        if (Native.GetParent(sidebar.Handle) != parent)
        {
            int sidebarStyle = Native.GetWindowLong(sidebar.Handle, -16);
            Native.SetWindowLong(sidebar.Handle, -16, (sidebarStyle | 0x40000000) & 0x7fffffff);
            Native.SetParent(sidebar.Handle, parent);
            if (Native.GetParent(sidebar.Handle) != parent)
            {
                RestoreSidebar();
                return;
            }
        }

        // The tile fills the space freed above the panel: header X, unshifted panel top plus
        // header offset, header width, tileSize tall. Without SWP_NOZORDER and with a zero
        // insert-after handle, it is raised to the top of its siblings.
        Native.SetWindowPos(
            sidebar.Handle,
            IntPtr.Zero,
            panelRelativePosition.X + headerRelativePosition.X,
            panelOriginalY + headerRelativePosition.Y,
            width,
            tileSize,
            0x0010 | 0x0040);
    }

    /// <summary>
    /// Returns the first visible top-level window of the target process whose title contains
    /// "Настройк" or "Settings", ignoring case; titles are read up to 255 characters. Returns zero
    /// when the target is gone or no window matches.
    /// </summary>
    private IntPtr FindSettingsDialog()
    {
        if (target == null || target.HasExited)
            return IntPtr.Zero;
        IntPtr found = IntPtr.Zero;
        uint targetProcessId = (uint)target.Id;
        Native.EnumWindows(delegate(IntPtr hwnd, IntPtr data)
        {
            uint windowProcessId;
            Native.GetWindowThreadProcessId(hwnd, out windowProcessId);
            if (windowProcessId != targetProcessId || !Native.IsWindowVisible(hwnd))
                return true;
            StringBuilder title = new StringBuilder(256);
            Native.GetWindowText(hwnd, title, title.Capacity);
            string text = title.ToString();
            if (text.IndexOf("Настройк", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Settings", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                found = hwnd;
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Extends each settings dialog once: if the same dialog already has a live host, nothing
    /// happens. A new dialog first restores any previous one, then its IDOK (1) and IDCANCEL (2)
    /// buttons are hidden, it grows by 92 px, and a 134 px host is embedded starting 42 px above
    /// the old client bottom.
    /// </summary>
    private void PositionSettingsDialog()
    {
        IntPtr dialog = FindSettingsDialog();
        if (dialog == IntPtr.Zero)
        {
            // Once the dialog has closed there is no window left to resize, so only the host and
            // the stored handles are dropped.
            if (settingsDialog != IntPtr.Zero)
                ClearSettingsHost();
            return;
        }
        if (settingsDialog == dialog && settingsHost != null && !settingsHost.IsDisposed)
            return;

        RestoreSettingsDialog();
        Native.Rect bounds;
        Native.Rect client;
        if (!Native.GetWindowRect(dialog, out bounds) || !Native.GetClientRect(dialog, out client))
            return;
        IntPtr okButton = Native.GetDlgItem(dialog, 1);
        IntPtr cancelButton = Native.GetDlgItem(dialog, 2);
        // A dialog without both standard buttons is left untouched and nothing is recorded, so the
        // check repeats on every tick.
        if (okButton == IntPtr.Zero || cancelButton == IntPtr.Zero)
            return;

        settingsDialog = dialog;
        settingsOkButton = okButton;
        settingsCancelButton = cancelButton;
        settingsOriginalWidth = bounds.Right - bounds.Left;
        settingsOriginalHeight = bounds.Bottom - bounds.Top;
        // client.Bottom is the client height, because client rectangles start at 0,0.
        settingsOriginalClientHeight = client.Bottom;

        Native.ShowWindow(settingsOkButton, 0);
        Native.ShowWindow(settingsCancelButton, 0);
        // SWP_NOMOVE with SWP_NOZORDER changes only the size; for example, a 400×300 dialog
        // becomes 400×392.
        Native.SetWindowPos(
            settingsDialog,
            IntPtr.Zero,
            0,
            0,
            settingsOriginalWidth,
            settingsOriginalHeight + 92,
            0x0002 | 0x0004);

        settingsHost = new SettingsSearchHost(
            searchEngine,
            new Action<ImageSearchEngine>(AcceptSearchSettings),
            new Action(CancelSearchSettings));
        settingsHost.Width = client.Right;
        settingsHost.Height = 134;
        settingsHost.Show();
        int settingsStyle = Native.GetWindowLong(settingsHost.Handle, -16);
        Native.SetWindowLong(settingsHost.Handle, -16, (settingsStyle | 0x40000000) & 0x7fffffff);
        Native.SetParent(settingsHost.Handle, settingsDialog);
        Native.SetWindowPos(
            settingsHost.Handle,
            IntPtr.Zero,
            0,
            settingsOriginalClientHeight - 42,
            client.Right,
            134,
            0x0004 | 0x0010 | 0x0040);
    }

    /// <summary>
    /// Saves first and commits the in-memory engine and the tile only after saving succeeds; on
    /// failure the error is shown and the dialog stays open, so the user can retry or cancel.
    /// </summary>
    private void AcceptSearchSettings(ImageSearchEngine engine)
    {
        try
        {
            SearchPreferences.Save(engine);
            searchEngine = engine;
            sidebar.Tile.SetSearchEngine(engine);
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "Настройки поиска", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        CloseNativeSettings(settingsOkButton);
    }

    private void CancelSearchSettings()
    {
        CloseNativeSettings(settingsCancelButton);
    }

    /// <summary>
    /// The host is hidden and the stored buttons are shown again before the click, so the dialog
    /// closes in its own layout. Its size is not restored here; the next tick finds no dialog and
    /// clears the stored state.
    /// </summary>
    private void CloseNativeSettings(IntPtr button)
    {
        if (settingsHost != null && !settingsHost.IsDisposed)
            settingsHost.Hide();
        if (settingsOkButton != IntPtr.Zero && Native.IsWindow(settingsOkButton))
            Native.ShowWindow(settingsOkButton, 5);
        if (settingsCancelButton != IntPtr.Zero && Native.IsWindow(settingsCancelButton))
            Native.ShowWindow(settingsCancelButton, 5);
        if (button != IntPtr.Zero && Native.IsWindow(button))
        {
            // Send a real clicked transition to the original button; then
            // Eureka destroys its settings window through normal code.
            Native.SendMessage(button, 0x00F5, IntPtr.Zero, IntPtr.Zero);
        }
    }

    /// <summary>
    /// Any exception from Dispose is ignored so that the fields below are always reset.
    /// </summary>
    private void ClearSettingsHost()
    {
        if (settingsHost != null)
        {
            try
            {
                settingsHost.Dispose();
            }
            catch
            {
            }
        }
        settingsHost = null;
        settingsDialog = IntPtr.Zero;
        settingsOkButton = IntPtr.Zero;
        settingsCancelButton = IntPtr.Zero;
        settingsOriginalWidth = 0;
        settingsOriginalHeight = 0;
        settingsOriginalClientHeight = 0;
    }

    /// <summary>
    /// Re-shows the buttons and returns the dialog to its recorded size while it still exists, then
    /// always clears the host; the size is only applied when one was recorded.
    /// </summary>
    private void RestoreSettingsDialog()
    {
        if (settingsDialog != IntPtr.Zero && Native.IsWindow(settingsDialog))
        {
            if (settingsOkButton != IntPtr.Zero && Native.IsWindow(settingsOkButton))
                Native.ShowWindow(settingsOkButton, 5);
            if (settingsCancelButton != IntPtr.Zero && Native.IsWindow(settingsCancelButton))
                Native.ShowWindow(settingsCancelButton, 5);
            if (settingsOriginalWidth > 0 && settingsOriginalHeight > 0)
            {
                Native.SetWindowPos(
                    settingsDialog,
                    IntPtr.Zero,
                    0,
                    0,
                    settingsOriginalWidth,
                    settingsOriginalHeight,
                    0x0002 | 0x0004);
            }
        }
        ClearSettingsHost();
    }

    /// <summary>
    /// EnumChildWindows also visits nested descendants, so this finds a matching window at any
    /// depth, stopping at the first exact, case-sensitive class match; class names are read up to
    /// 127 characters.
    /// </summary>
    private IntPtr FindChild(IntPtr parent, string className)
    {
        IntPtr found = IntPtr.Zero;
        Native.EnumChildWindows(parent, delegate(IntPtr hwnd, IntPtr data)
        {
            StringBuilder value = new StringBuilder(128);
            Native.GetClassName(hwnd, value, value.Capacity);
            if (value.ToString() == className)
            {
                found = hwnd;
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Copies whatever is on screen inside the camera window's rectangle, so the target is brought
    /// to the foreground and a 180 ms pause follows before copying. Returns a unique temporary PNG
    /// path that the caller must delete.
    /// </summary>
    private string CaptureCamera()
    {
        IntPtr camera = FindChild(target.MainWindowHandle, "CameraWndClass");
        Native.Rect bounds;
        if (camera == IntPtr.Zero || !Native.GetWindowRect(camera, out bounds) || bounds.Right <= bounds.Left || bounds.Bottom <= bounds.Top)
            throw new InvalidOperationException("Окно камеры не найдено. Откройте изображение микроскопа.");

        Native.SetForegroundWindow(target.MainWindowHandle);
        Thread.Sleep(180);
        string path = Path.Combine(Path.GetTempPath(), "EurekaSearch-" + Guid.NewGuid().ToString("N") + ".png");
        // The bitmap takes the window's screen size, and CopyFromScreen fills it from the window's
        // top-left corner.
        using (Bitmap bitmap = new Bitmap(bounds.Right - bounds.Left, bounds.Bottom - bounds.Top))
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bitmap.Size);
            bitmap.Save(path, ImageFormat.Png);
        }
        return path;
    }

    /// <summary>
    /// busy and the disabled tile block re-entry while capture and upload run synchronously on the
    /// UI thread, which also holds back timer ticks during that work.
    /// </summary>
    private void OnSearch(object sender, EventArgs args)
    {
        if (busy)
            return;
        busy = true;
        sidebar.Tile.Enabled = false;
        string image = null;
        try
        {
            if (target == null || target.HasExited)
                throw new InvalidOperationException("Эврика не запущена.");
            // The button is hidden before capture; the PositionOverlays call in finally shows it
            // again.
            Hide();
            image = CaptureCamera();
            // Any engine other than Google goes to Yandex.
            if (searchEngine == ImageSearchEngine.Google)
                OpenGoogleSearch(image);
            else
                OpenDefaultBrowser(UploadToYandex(image));
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "Поиск по фото", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // The temporary PNG is deleted whether the search succeeded or not; for Google its
            // bytes are already embedded in the page.
            if (image != null)
            {
                try { File.Delete(image); } catch { }
            }
            busy = false;
            sidebar.Tile.Enabled = true;
            PositionOverlays();
        }
    }

    private static void OpenDefaultBrowser(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Posts the PNG as multipart/form-data in field "upfile", parses the JSON reply, and builds a
    /// result URL from the first non-empty params.cbirId found among the "blocks" entries. A
    /// missing "blocks" array or a missing id raises InvalidOperationException, which OnSearch
    /// shows.
    /// </summary>
    private string UploadToYandex(string image)
    {
        string endpoint = "https://yandex.ru/images/search?rpt=imageview&format=json&request=%7B%22blocks%22%3A%5B%7B%22block%22%3A%22b-page_type_search-by-image__link%22%7D%5D%7D";
        string boundary = "----EurekaSearch" + Guid.NewGuid().ToString("N");
        byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"upfile\"; filename=\"microscope.png\"\r\nContent-Type: image/png\r\n\r\n");
        // ContentLength must equal the header, file and trailer byte counts exactly, because the
        // body is streamed in pieces rather than buffered.
        byte[] tail = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
        FileInfo file = new FileInfo(image);

        // TLS 1.2 is added to the protocols already enabled, process-wide, rather than replacing
        // them.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
        request.Method = "POST";
        request.ContentType = "multipart/form-data; boundary=" + boundary;
        request.ContentLength = head.Length + file.Length + tail.Length;
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
        request.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) EurekaSearch/7.0";

        using (Stream stream = request.GetRequestStream())
        {
            stream.Write(head, 0, head.Length);
            using (FileStream source = File.OpenRead(image))
            {
                byte[] buffer = new byte[81920];
                int read;
                // The file is copied in 80 KB chunks, so the image is never held in memory whole.
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    stream.Write(buffer, 0, read);
            }
            stream.Write(tail, 0, tail.Length);
        }

        string body;
        using (WebResponse response = request.GetResponse())
        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
        {
            body = reader.ReadToEnd();
        }

        // JavaScriptSerializer turns JSON objects into Dictionary<string, object> and arrays into
        // object[], which is what the casts below expect.
        Dictionary<string, object> root = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
        object blocksValue;
        object[] blocks;
        if (root == null || !root.TryGetValue("blocks", out blocksValue) || (blocks = blocksValue as object[]) == null)
            throw new InvalidOperationException("Яндекс не вернул результат поиска.");
        foreach (object blockValue in blocks)
        {
            Dictionary<string, object> block = blockValue as Dictionary<string, object>;
            object paramsValue;
            Dictionary<string, object> parameters;
            object identifier;
            if (block == null || !block.TryGetValue("params", out paramsValue) ||
                (parameters = paramsValue as Dictionary<string, object>) == null ||
                !parameters.TryGetValue("cbirId", out identifier))
            {
                continue;
            }
            string text = Convert.ToString(identifier);
            if (!string.IsNullOrEmpty(text))
                return "https://yandex.ru/images/search?rpt=imageview&cbir_id=" + Uri.EscapeDataString(text);
        }
        throw new InvalidOperationException("Яндекс не вернул идентификатор поиска.");
    }

    /// <summary>
    /// Nothing is uploaded from this process: the PNG is base64-embedded in a temporary HTML page
    /// whose script rebuilds it as a File, attaches it to the hidden input through DataTransfer and
    /// submits the form to Google Lens from the browser. If the script fails, the error is written
    /// into the page.
    /// </summary>
    private void OpenGoogleSearch(string image)
    {
        string encoded = Convert.ToBase64String(File.ReadAllBytes(image));
        string page = Path.Combine(Path.GetTempPath(), "EurekaGoogleSearch-" + Guid.NewGuid().ToString("N") + ".html");
        string html =
            "<!doctype html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>Поиск изображения в Google</title></head>" +
            "<body style=\"font:16px Segoe UI,sans-serif;padding:32px\"><p id=\"status\">Загрузка изображения в Google…</p>" +
            "<form id=\"search\" method=\"post\" enctype=\"multipart/form-data\" action=\"https://lens.google.com/v3/upload?hl=ru\">" +
            "<input id=\"image\" type=\"file\" name=\"encoded_image\" hidden></form>" +
            "<script>(function(){try{var raw=atob('" + encoded + "'),bytes=new Uint8Array(raw.length);for(var n=0;n<raw.length;n++)bytes[n]=raw.charCodeAt(n);" +
            "var file=new File([bytes],'microscope.png',{type:'image/png'});var transfer=new DataTransfer();transfer.items.add(file);" +
            "document.getElementById('image').files=transfer.files;document.getElementById('search').submit();}" +
            "catch(error){document.getElementById('status').textContent='Не удалось передать изображение в Google: '+error.message;}})();</script></body></html>";
        // UTF-8 without a byte order mark, matching the page's charset declaration.
        File.WriteAllText(page, html, new UTF8Encoding(false));
        OpenDefaultBrowser(page);
        // The page is deleted after two minutes on a background thread; if the process exits
        // before then, the file remains.
        new Thread(delegate()
        {
            Thread.Sleep(120000);
            try { File.Delete(page); } catch { }
        }) { IsBackground = true }.Start();
    }
}

internal static class Program
{
    /// <summary>
    /// Reads a whole manifest resource into memory and throws when the resource name is absent.
    /// </summary>
    private static byte[] ReadResource(string name)
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (stream == null)
                throw new InvalidOperationException("В сборке отсутствует компонент " + name);
            using (MemoryStream buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }

    /// <summary>
    /// Rewrites the file only when it is missing or differs in length or in any byte, so an
    /// unchanged bundle is not written again on each start.
    /// </summary>
    private static void Extract(string folder, string name, byte[] data)
    {
        string path = Path.Combine(folder, name);
        if (File.Exists(path))
        {
            byte[] existing = File.ReadAllBytes(path);
            if (existing.Length == data.Length)
            {
                bool same = true;
                for (int index = 0; index < data.Length; index++)
                {
                    if (existing[index] != data[index])
                    {
                        same = false;
                        break;
                    }
                }
                if (same)
                    return;
            }
        }
        File.WriteAllBytes(path, data);
    }

    private static string PrepareBundle()
    {
        byte[] original = ReadResource("Eureka.Original.exe");
        byte[] hash;
        using (SHA256 sha = SHA256.Create())
        {
            hash = sha.ComputeHash(original);
        }
        // The folder is "bundle-" plus the first 8 hash bytes as 16 hex digits, so a different
        // embedded executable gets a new folder while the same one reuses it; the .ini files are
        // not part of the hash and are compared byte by byte instead.
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EurekaSearch",
            "bundle-" + BitConverter.ToString(hash, 0, 8).Replace("-", ""));
        Directory.CreateDirectory(folder);
        Extract(folder, "Эврика.exe", original);
        Extract(folder, "Russian.ini", ReadResource("Eureka.Russian.ini"));
        Extract(folder, "English.ini", ReadResource("Eureka.English.ini"));
        // This path becomes exePath, which PositionOverlays matches against running processes'
        // main modules.
        return Path.Combine(folder, "Эврика.exe");
    }

    /// <summary>
    /// Any failure while extracting the bundle or running the form is shown in a message box, after
    /// which the program ends.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            Application.Run(new SearchForm(PrepareBundle()));
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "Поиск по фото", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
