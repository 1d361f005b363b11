/*
 * Boots the application and wires its parts together. One CaptureSession is created first and
 * shared by the main window, the automatic insert target and the floating recorder, so all of them
 * observe and drive the same capture. The global Ctrl+Alt+Space hotkey is registered once the main
 * window has a native handle, and a message hook on that window turns each hotkey press into a
 * session toggle. A tray icon offers reopen, the floating recorder and quit; if the tray cannot be
 * built, the session status reports why. Quit and OnExit both lead into Cleanup, which runs once
 * and releases the hotkey, hook, tray and session.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Consierge;

public partial class App : Application
{
    /// <summary>
    /// Identifier passed to RegisterHotKey and compared against wParam of WM_HOTKEY; it only has to
    /// match in both places.
    /// </summary>
    private const int HotkeyId = 0x434F;
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    /// <summary>
    /// MOD_NOREPEAT keeps a held chord from sending repeated hotkey messages, which would otherwise
    /// start and stop a take in quick succession.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;
    private const uint VkSpace = 0x20;
    private const int WmHotkey = 0x0312;
    private System.Windows.Forms.NotifyIcon? tray;
    private Icon? trayIcon;
    private HwndSource? source;
    private bool hotkeyRegistered;
    private CaptureSession? session;
    private AutomaticInsertTarget? automaticInsert;
    private FloatingWindow? floating;
    public MainWindow? Editor { get; private set; }
    public bool IsQuitting { get; private set; }
    /// <summary>
    /// False when CreateTray failed and left tray null.
    /// </summary>
    public bool TrayActive => tray?.Visible == true;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hwnd, int id);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The session needs the UI dispatcher because speech engine events arrive on other threads
        // and are marshalled back through it.
        session = new CaptureSession(Dispatcher);
        Editor = new MainWindow(session);
        MainWindow = Editor;
        automaticInsert = new AutomaticInsertTarget(session);
        floating = new FloatingWindow(session);
        // RegisterHotKey needs a window handle, which exists only after SourceInitialized, so the
        // handler is attached before Show.
        Editor.SourceInitialized += (_, _) => RegisterShortcut();
        Editor.Show();
        CreateTray();
    }

    private void CreateTray()
    {
        try
        {
            using var logoStream = GetResourceStream(new Uri("pack://application:,,,/Assets/consierge.png"))!.Stream;
            using var logo = new Bitmap(logoStream);
            using var iconBitmap = new Bitmap(logo, new System.Drawing.Size(32, 32));
            // Icon.FromHandle does not take ownership of the GetHicon handle, so a clone is kept
            // and the handle is destroyed in finally, even if cloning throws.
            var iconHandle = iconBitmap.GetHicon();
            try
            {
                using var handleIcon = Icon.FromHandle(iconHandle);
                trayIcon = (Icon)handleIcon.Clone();
            }
            finally
            {
                DestroyIcon(iconHandle);
            }

            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add(Strings.T("Open Consierge", "Consierge öffnen"), null, (_, _) => ShowMain());
            menu.Items.Add(Strings.T("Floating recorder", "Schwebender Recorder"), null, (_, _) => ShowFloating());
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            // Disabled items act only as informational text in the menu.
            menu.Items.Add(Strings.T("Ctrl + Alt + Space · start / stop", "Strg + Alt + Leertaste · starten / stoppen")).Enabled = false;
            menu.Items.Add(Strings.T("Insert: opt-in + unchanged field/caret only", "Einfügen: nur nach Opt-in + unverändertem Feld/Cursor")).Enabled = false;
            menu.Items.Add(Strings.T("Nothing sends automatically", "Es wird nichts automatisch gesendet")).Enabled = false;
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add(Strings.T("Quit Consierge", "Consierge beenden"), null, (_, _) => Quit());

            tray = new System.Windows.Forms.NotifyIcon
            {
                Icon = trayIcon,
                Text = Strings.T("Consierge · Offline recorder", "Consierge · Offline-Recorder"),
                ContextMenuStrip = menu,
                Visible = true
            };
            tray.DoubleClick += (_, _) => ShowMain();
        }
        catch (Exception ex)
        {
            // Any partly built tray state is disposed so that TrayActive reports false.
            tray?.Dispose();
            tray = null;
            trayIcon?.Dispose();
            trayIcon = null;
            session!.Status = Strings.T("Tray unavailable; closing the main window will quit. ", "Infobereich nicht verfügbar; Schließen des Hauptfensters beendet die App. ") + ex.Message;
        }
    }

    private void RegisterShortcut()
    {
        source = HwndSource.FromHwnd(new WindowInteropHelper(Editor!).Handle);
        source.AddHook(WindowMessage);
        // Registration fails when another program already holds the chord; the result is kept so
        // Cleanup unregisters only what was registered.
        hotkeyRegistered = RegisterHotKey(source.Handle, HotkeyId, ModAlt | ModControl | ModNoRepeat, VkSpace);
        Editor!.SetHotkeyStatus(hotkeyRegistered ? Strings.T("Ctrl + Alt + Space · start / stop. Insertion requires explicit opt-in and unchanged field/caret. Nothing sends automatically.", "Strg + Alt + Leertaste · starten / stoppen. Einfügen nur mit Opt-in und unverändertem Feld/Cursor. Kein automatisches Senden.") : Strings.T("Ctrl + Alt + Space is unavailable (possibly in use). Use the recorder buttons.", "Strg + Alt + Leertaste ist nicht verfügbar (möglicherweise belegt). Nutze die Recorder-Tasten."));
    }

    private IntPtr WindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Other messages are left unhandled with a zero result, so WPF processes them normally.
        if (message == WmHotkey && wParam.ToInt32() == HotkeyId)
        {
            // From idle, the floating recorder is shown without activation, so focus stays in the
            // other application whose caret AutomaticInsertTarget binds during CaptureStarting.
            if (session!.IsIdle) ShowFloating(false);
            // Marks this take as eligible for automatic insertion; while the session is
            // processing, Toggle ignores the press.
            session.Toggle(allowAutomaticInsert: true);
            handled = true;
        }
        return IntPtr.Zero;
    }

    public void ShowMain()
    {
        Editor!.Show();
        Editor.WindowState = WindowState.Normal;
        Editor.Activate();
    }

    public void ShowFloating(bool activate = true)
    {
        floating!.ShowActivated = activate;
        floating.Show();
        if (activate) floating.Activate();
        floating.ClampAndSave();
    }

    public void Quit()
    {
        // Cleanup sets IsQuitting before the windows close, so a second Quit returns here.
        if (IsQuitting) return;
        Cleanup();
        floating!.Close();
        Editor!.Close();
        Shutdown();
    }

    private void Cleanup()
    {
        // Also stops the OnExit call that follows Shutdown from repeating the teardown after Quit.
        if (IsQuitting) return;
        IsQuitting = true;
        Editor!.Revoke();
        if (hotkeyRegistered && source is not null) UnregisterHotKey(source.Handle, HotkeyId);
        hotkeyRegistered = false;
        source?.RemoveHook(WindowMessage);
        if (tray is not null)
        {
            tray.Visible = false;
            tray.ContextMenuStrip?.Dispose();
            tray.Dispose();
            tray = null;
        }
        trayIcon?.Dispose();
        trayIcon = null;
        // Disposing the session finishes any take in progress and releases the speech engine.
        session?.Dispose();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Cleanup();
        base.OnExit(e);
    }
}
