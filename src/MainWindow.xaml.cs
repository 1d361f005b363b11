/*
 * Code-behind for the main window: it labels controls in English or German, mirrors CaptureSession
 * state into button enablement, and lets the user copy the reviewed transcript or append it to a
 * field in another application. Binding and appending each run a three-second cancellable
 * countdown and then read the focused UI Automation element. Binding stores that element and its
 * value; appending writes that value plus the transcript only if ReviewGuard confirms the same
 * field is unchanged. The pending countdown and bound target are shared state, cleared together by
 * Revoke on cancel, new capture or close.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Consierge;

public partial class MainWindow : Window
{
    private readonly CaptureSession session;
    /// <summary>
    /// Field chosen by Bind; cleared by Revoke, by every Insert attempt and when a countdown action
    /// throws.
    /// </summary>
    private AutomationElement? target;
    /// <summary>
    /// Value of the target at bind time; Insert requires the field to still hold exactly this and
    /// writes it back with the transcript appended.
    /// </summary>
    private string original = "";
    /// <summary>
    /// Token source of the running countdown; non-null means a countdown is in flight, which
    /// disables editing, copying, binding and appending.
    /// </summary>
    private CancellationTokenSource? pending;
    private App Host => (App)Application.Current;
    public MainWindow(CaptureSession session)
    {
        InitializeComponent(); this.session = session; DataContext = session;
        AutoInsertOption.Content = Strings.T("Floating recorder: insert at original caret after stop (optional)", "Schwebender Recorder: nach Stopp am ursprünglichen Cursor einfügen (optional)");
        Subtitle.Text = Strings.T("Your words. A little more flow.", "Deine Worte. Ein bisschen mehr Flow.");
        FloatingButton.Content = Strings.T("Floating recorder", "Schwebender Recorder");
        PrivateTitle.Text = Strings.T("Private on this device", "Privat auf diesem Gerät");
        PrivateDetail.Text = Strings.T("Offline Windows speech recognition. No audio files, no cloud service.", "Offline-Spracherkennung von Windows. Keine Audiodateien, kein Cloud-Dienst.");
        CancelButton.Content = Strings.T("Cancel take", "Aufnahme verwerfen");
        ReviewTitle.Text = Strings.T("Make it yours", "Mach den Text zu deinem");
        ReviewDetail.Text = Strings.T("Review and edit your words before you copy or append them.", "Prüfe und bearbeite deine Worte, bevor du sie kopierst oder anhängst.");
        CopyButton.Content = Strings.T("Copy text", "Text kopieren");
        BindButton.Content = Strings.T("Bind target (3s)", "Zielfeld binden (3 s)");
        InsertButton.Content = Strings.T("Append (3s)", "Anhängen (3 s)");
        TargetStatus.Text = Strings.T("Choose a writable external field explicitly. Unsupported editors: use Copy.", "Wähle ein beschreibbares externes Feld ausdrücklich aus. Bei anderen Editoren: Kopieren nutzen.");
        Footer.Text = Strings.T("Windows Preview · Nothing is sent. Append requires the same unchanged field. Closing the main window keeps Consierge in the tray when available. Quit from the tray to exit.", "Windows Preview · Es wird nichts gesendet. Anhängen erfordert dasselbe unveränderte Feld. Beim Schließen bleibt Consierge im Infobereich, sofern verfügbar. Dort mit Beenden schließen.");
        AutomationProperties.SetName(InputLevel, Strings.T("Microphone input level history", "Verlauf des Mikrofonpegels"));
        AutomationProperties.SetName(Transcript, Strings.T("Transcript for review", "Transkript zum Prüfen"));
        // A new capture revokes any binding and countdown, so a field chosen before the take does
        // not carry over to it.
        session.PropertyChanged += (_,_) => UpdateControls();
        session.CaptureStarting += Revoke;
        UpdateControls();
    }

    public void SetHotkeyStatus(string text) => HotkeyStatus.Text = text;
    private void UpdateControls()
    {
        // Idle here also requires no running countdown; otherwise the transcript is read-only, so
        // it cannot be edited while a countdown runs.
        bool idle = session.IsIdle && pending is null;
        CancelButton.IsEnabled = session.CanCancel || pending is not null;
        Transcript.IsReadOnly = !idle; CopyButton.IsEnabled = idle && !string.IsNullOrWhiteSpace(session.Transcript);
        BindButton.IsEnabled = idle; InsertButton.IsEnabled = idle && target is not null && !string.IsNullOrWhiteSpace(session.Transcript);
    }
    internal void Revoke()
    {
        // Cancelling ends the awaited delay, and because pending is replaced, Countdown's finally
        // sees it no longer owns the token and skips its own cleanup.
        pending?.Cancel(); pending?.Dispose(); pending = null; target = null;
        TargetStatus.Text = Strings.T("Binding cleared. Choose a target before appending.", "Bindung aufgehoben. Wähle vor dem Anhängen ein Zielfeld.");
        UpdateControls();
    }
    private void Toggle(object sender, RoutedEventArgs e) => session.Toggle(false);
    private void ShowFloating(object sender, RoutedEventArgs e) => Host.ShowFloating(true);
    /// <summary>
    /// Revoke runs before session.Cancel so any running countdown stops and the binding is dropped
    /// first.
    /// </summary>
    private void Cancel(object sender, RoutedEventArgs e) { Revoke(); session.Cancel(); }
    private void Copy(object sender, RoutedEventArgs e)
    {
        // Repeats the enablement conditions so a call while capturing, counting down or with a
        // blank transcript does nothing.
        if (!session.IsIdle || pending is not null || string.IsNullOrWhiteSpace(session.Transcript)) return;
        try { Clipboard.SetText(session.Transcript); session.Status = Strings.T("Reviewed text copied.", "Geprüfter Text kopiert."); }
        catch (Exception ex) { session.Status = Strings.T("Clipboard unavailable: ", "Zwischenablage nicht verfügbar: ") + ex.Message; }
    }
    private async Task Countdown(Action action)
    {
        // Replaces any earlier countdown; the local cts lets the finally block dispose and clear
        // pending only if this countdown still owns it.
        pending?.Cancel(); pending?.Dispose(); var cts = new CancellationTokenSource(); pending = cts;
        TargetStatus.Text = Strings.T("Focus the intended editable field within 3 seconds…", "Fokussiere das gewünschte Eingabefeld innerhalb von 3 Sekunden…"); UpdateControls();
        // Cancellation skips the action silently; any other failure drops the target and reports
        // the exception message.
        try { await Task.Delay(3000, cts.Token); action(); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { target = null; TargetStatus.Text = Strings.T("Target unavailable. Use Copy. ", "Zielfeld nicht verfügbar. Nutze Kopieren. ") + ex.Message; }
        finally { if (ReferenceEquals(pending, cts)) { pending = null; cts.Dispose(); UpdateControls(); } }
    }
    /// <summary>
    /// Rejects password fields, elements of this process, disabled elements and those without a
    /// writable ValuePattern; for values over 32000 characters it returns false although value is
    /// already set.
    /// </summary>
    private static bool Readable(AutomationElement element, out ValuePattern? value)
    {
        value = null;
        if (element.Current.IsPassword || element.Current.ProcessId == Environment.ProcessId || !element.Current.IsEnabled) return false;
        if (!element.TryGetCurrentPattern(ValuePattern.Pattern, out object pattern) || pattern is not ValuePattern valuePattern || valuePattern.Current.IsReadOnly) return false;
        value = valuePattern; return valuePattern.Current.Value.Length <= 32000;
    }
    private async void Bind(object sender, RoutedEventArgs e)
    {
        if (!session.IsIdle || pending is not null) return;
        // Dropped first, so a cancelled or unsupported bind leaves nothing bound.
        target = null;
        await Countdown(() => {
            var focused = AutomationElement.FocusedElement;
            if (!Readable(focused, out var value)) { TargetStatus.Text = Strings.T("Unsupported or protected field. Use Copy.", "Nicht unterstütztes oder geschütztes Feld. Nutze Kopieren."); return; }
            // Readable returned true, so value is non-null here.
            target = focused; original = value!.Current.Value;
            TargetStatus.Text = Strings.T("Target bound. Review text, then Append and focus the same field.", "Zielfeld gebunden. Text prüfen, Anhängen wählen und dasselbe Feld fokussieren.");
        });
    }
    private async void Insert(object sender, RoutedEventArgs e)
    {
        if (!session.IsIdle || pending is not null) return;
        // Read before the countdown, so the appended text is the transcript as it stood at click
        // time.
        string proposed = session.Transcript;
        await Countdown(() => {
            // Taken and cleared before any check, so each append attempt, successful or not, uses
            // up the binding.
            var remembered = target; target = null; var focused = AutomationElement.FocusedElement;
            // Example: bound while the field read "Hi ", with proposed "there", this passes only
            // if the focused element is the same and still reads "Hi "; any typing there since
            // binding blocks the write.
            if (remembered is null || !Readable(focused, out var value) || !ReviewGuard.MayInsert(original, value!.Current.Value, Automation.Compare(remembered, focused), proposed))
            { TargetStatus.Text = Strings.T("Target or text changed. Nothing inserted; bind again.", "Zielfeld oder Text geändert. Nichts eingefügt; erneut binden."); return; }
            // SetValue replaces the whole value, so appending is done by writing the stored
            // original followed by the transcript.
            value!.SetValue(original + proposed); TargetStatus.Text = Strings.T("Text appended. Nothing sent. Binding cleared.", "Text angehängt. Nichts gesendet. Bindung aufgehoben.");
        });
    }
    private void OnClosing(object sender, CancelEventArgs e)
    {
        // Runs on every close attempt, so a hidden window keeps no binding or countdown.
        Revoke();
        // With the tray active the window only hides; without it the close is cancelled and
        // Host.Quit is posted to the dispatcher; while quitting the close proceeds.
        if (!Host.IsQuitting && Host.TrayActive) { e.Cancel = true; Hide(); }
        else if (!Host.IsQuitting) { e.Cancel = true; Dispatcher.BeginInvoke(Host.Quit); }
    }
}
