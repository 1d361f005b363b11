/*
 * Shows the recorder panel for a CaptureSession, keeps it inside the working areas of the attached
 * screens and remembers its pixel rectangle in a JSON file under local application data. Once the
 * handle exists the window is made non-activating, then the stored or default position is clamped
 * and applied after the first layout pass. Later drags, DPI changes and display changes rerun
 * ClampAndSave, which corrects and saves at once, while plain moves save through a debounce timer.
 * Closing without quitting cancels any active take and only hides the window.
 */
using System.ComponentModel; using System.IO; using System.Runtime.InteropServices; using System.Text; using System.Text.Json; using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Interop; using System.Windows.Threading;
namespace Consierge;

public partial class FloatingWindow
{
    [StructLayout(LayoutKind.Sequential)]
    struct Rect { public int Left, Top, Right, Bottom; }
    /// <summary>
    /// Both entry point pairs are needed because user32 exports GetWindowLongPtrW and
    /// SetWindowLongPtrW only in 64-bit builds; OnSourceInitialized picks a pair by process
    /// bitness.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong32(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowLong32(nint hwnd, int index, int value);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32.dll", EntryPoint = "GetWindowRect")] private static extern bool GetWindowRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
    readonly CaptureSession session;
    private nint handle;
    /// <summary>
    /// Debounces saves from OnLocationChanged: each move restarts it, so the file is written once,
    /// 400 ms after the last move.
    /// </summary>
    private readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private readonly string positionFile = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Consierge", "floating-position.json");
    /// <summary>
    /// positioned holds off clamping and saving until the initial placement has run; clamping stops
    /// reentry, since the SetWindowPos in ClampAndSave can move the window again and raise
    /// LocationChanged.
    /// </summary>
    private bool positioned; private bool clamping;
    public FloatingWindow(CaptureSession session)
    {
        InitializeComponent(); this.session = session; DataContext = session;
        AutoInsertOption.Content = Strings.T("Insert at original caret after stop",
            "Nach Stopp am ursprünglichen Cursor einfügen");
        CancelButton.Content = Strings.T("Cancel", "Verwerfen");
        AutomationProperties.SetName(CloseButton, Strings.T("Close recorder and cancel active take", "Recorder schließen und aktive Aufnahme verwerfen"));
        CloseButton.ToolTip = Strings.T("Close recorder · cancels active take", "Recorder schließen · verwirft aktive Aufnahme");
        AutomationProperties.SetName(InputLevel, Strings.T("Microphone input level", "Mikrofonpegel"));
        saveTimer.Tick += (_, _) => { saveTimer.Stop(); SavePosition(); };
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += DisplayChanged;
        // SystemEvents is static, so the handler is detached on close to stop it firing for, and
        // holding, a closed window.
        Closed += (_, _) => { Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= DisplayChanged; saveTimer.Stop(); };
    }
    private void Toggle(object sender, RoutedEventArgs e) => session.Toggle(true);
    private void Cancel(object sender, RoutedEventArgs e) { ((App)Application.Current).Editor.Revoke(); session.Cancel(); }
    private void ClosePanel(object sender, RoutedEventArgs e) => Close();
    private void DragHeader(object sender, MouseButtonEventArgs e)
    {
        // Presses that start on the close button are left to the button so it can be clicked
        // instead of starting a drag.
        if (e.OriginalSource is DependencyObject source && CloseButton.IsAncestorOf(source)) return;
        if (e.LeftButton == MouseButtonState.Pressed) { DragMove(); ClampAndSave(); }
    }
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        var app = (App)Application.Current;
        if (!app.IsQuitting) {
            if (!session.IsIdle) { app.Editor.Revoke(); session.Cancel(); }
            // Unless the app is quitting, closing only hides the panel and saves its position, so
            // it can be shown again.
            e.Cancel = true; SavePosition(); Hide();
        }
    }
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        handle = new WindowInteropHelper(this).Handle;
        // ORs WS_EX_NOACTIVATE into the extended style (GWL_EXSTYLE), keeping the existing bits,
        // so the panel does not take focus from other windows.
        if (Environment.Is64BitProcess) SetWindowLongPtr(handle, -20,
            GetWindowLongPtr(handle, -20) | 0x08000000);
        else SetWindowLong32(handle, -20, GetWindowLong32(handle, -20) | 0x08000000);
        HwndSource.FromHwnd(handle)?.AddHook(WindowMessage);
        // SourceInitialized is emitted before WPF's initial Win32 size is
        // applied. Position the final layout after the first dispatch.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (GetWindowRect(handle, out var initial))
            {
                PixelRect? stored = null;
                try { if (File.Exists(positionFile))
                    stored = JsonSerializer.Deserialize<PixelRect>(File.ReadAllText(positionFile)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
                var primary = System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea;
                // Default puts the top-left 404 by 322 pixels in from the primary working area's
                // bottom-right, for example (1516, 718) for a 1920 by 1040 area, or from 1200 by
                // 800 without a primary screen.
                var target = stored ?? new PixelRect(
                    (primary?.Right ?? 1200) - 404, (primary?.Bottom ?? 800) - 322,
                    initial.Right - initial.Left, initial.Bottom - initial.Top);
                // Only the stored position is reused; width and height always come from the live
                // window.
                target = target with { Width = initial.Right - initial.Left, Height = initial.Bottom - initial.Top };
                var clamped = PanelPosition.Clamp(target, Screens());
                // 0x0015 is SWP_NOSIZE, SWP_NOZORDER and SWP_NOACTIVATE, so the zero size is
                // ignored.
                SetWindowPos(handle, IntPtr.Zero, (int)clamped.X, (int)clamped.Y, 0, 0, 0x0015);
            }
            positioned = true;
            // This also repairs a remembered display topology and saves the final size.
            ClampAndSave();
        });
    }
    private static PixelRect[] Screens() => System.Windows.Forms.Screen.AllScreens.Select(s =>
        new PixelRect(s.WorkingArea.X, s.WorkingArea.Y, s.WorkingArea.Width, s.WorkingArea.Height)).ToArray();
    private nint WindowMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Returning MA_NOACTIVATE keeps clicks on the panel from activating it.
        if (msg == 0x0021) { handled = true; return 3; } // mouse activation
        // WM_DPICHANGED and WM_DISPLAYCHANGE reclamp at ContextIdle, after pending layout and
        // rendering, so the corrected rectangle reflects the new size.
        if (msg is 0x02E0 or 0x007E) Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, ClampAndSave);
        return IntPtr.Zero;
    }
    private void DisplayChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(ClampAndSave);
    private void OnLocationChanged(object? sender, EventArgs e)
    {
        if (!positioned || clamping) return;
        saveTimer.Stop(); saveTimer.Start();
    }
    internal void ClampAndSave()
    {
        if (!positioned || clamping || !GetWindowRect(handle, out var rect)) return;
        clamping = true;
        try {
            var panel = new PixelRect(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
            var clamped = PanelPosition.Clamp(panel, Screens());
            // SetWindowPos runs only when the clamp changed something, applying both position and
            // size without activating or reordering.
            if (clamped != panel) SetWindowPos(handle, IntPtr.Zero, (int)clamped.X,
                (int)clamped.Y, (int)clamped.Width, (int)clamped.Height, 0x0010 | 0x0004);
            SavePosition();
        } finally { clamping = false; }
    }
    private void SavePosition()
    {
        // Saves physical pixels from GetWindowRect, the same units PanelPosition.Clamp and the
        // restore path use.
        if (!positioned || !GetWindowRect(handle, out var rect)) return;
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(positionFile)!);
            File.WriteAllText(positionFile, JsonSerializer.Serialize(new PixelRect(rect.Left, rect.Top,
                rect.Right - rect.Left, rect.Bottom - rect.Top)));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { session.Status = Strings.T("Recorder position could not be saved.", "Die Recorder-Position konnte nicht gespeichert werden."); }
    }
}
