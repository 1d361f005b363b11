/*
 * Writes a finished transcript into another application's text field through UI Automation, only
 * when field and caret are shown to be unchanged. When a capture starts, it records the focused
 * element, its text and the caret offset. When the capture is ready, it re-reads the focused
 * element and writes merged text only if it is the same element and CaretInsertGuard accepts both
 * snapshots. A discarded capture clears the binding. Each failure path leaves the field untouched
 * and reports through AutoInsertStatus.
 */
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace Consierge;

public sealed class AutomaticInsertTarget
{
    private readonly CaptureSession session;
    private AutomationElement? target;
    private int? caret;
    private string original = "";

    public AutomaticInsertTarget(CaptureSession session)
    {
        this.session = session;
        session.CaptureStarting += CaptureTarget;
        session.CaptureReady += Insert;
        session.CaptureDiscarded += () => { target = null; caret = null; original = ""; if (session.AutoInsertEnabled) session.AutoInsertStatus = Strings.T("No automatic insertion. Review / copy available text.", "Kein automatisches Einfügen. Vorhandenen Text prüfen / kopieren."); };
    }

    /// <summary>
    /// Accepts only a focused, enabled, writable, non-password value field in another process,
    /// holding at most 32000 characters, with one empty selection. Reading 32001 characters and
    /// requiring them to equal the value confirms that both patterns agree and the text fits the
    /// limit. The caret offset is the length of the text from the document start to the caret. The
    /// probe TryBuild with "x" checks that the guard accepts an insertion there.
    /// </summary>
    private static bool TryRead(AutomationElement element, out ValuePattern? value, out string text, out int? offset)
    {
        value = null; text = ""; offset = null;
        if (element.Current.ProcessId == Environment.ProcessId || element.Current.IsPassword || !element.Current.IsEnabled || !element.Current.HasKeyboardFocus ||
            !element.TryGetCurrentPattern(ValuePattern.Pattern, out var valueObject) || valueObject is not ValuePattern current || current.Current.IsReadOnly) return false;
        text = current.Current.Value;
        if (text.Length > 32000 || !element.TryGetCurrentPattern(TextPattern.Pattern, out var textObject) ||
            textObject is not TextPattern inspectedText) return false;
        var document = inspectedText.DocumentRange;
        if (document.GetText(32001) != text) return false;
        var selection = inspectedText.GetSelection();
        if (selection.Length != 1 || selection[0].CompareEndpoints(TextPatternRangeEndpoint.Start, selection[0], TextPatternRangeEndpoint.End) != 0 ||
            selection[0].GetText(1).Length != 0) return false;
        var prefixRange = document.Clone();
        prefixRange.MoveEndpointByRange(TextPatternRangeEndpoint.End, selection[0], TextPatternRangeEndpoint.Start);
        var prefix = prefixRange.GetText(32_001);
        if (!text.StartsWith(prefix, StringComparison.Ordinal) ||
            !CaretInsertGuard.TryBuild(text, text, true, prefix.Length, prefix.Length, true, "x", out _)) return false;
        value = current; offset = prefix.Length; return true;
    }

    private void CaptureTarget()
    {
        target = null; caret = null;
        if (!session.AutoInsertEnabled || !session.AutomaticTakeRequested) { session.AutoInsertStatus = session.AutoInsertEnabled ? Strings.T("Main-window take: review and copy manually.", "Aufnahme im Hauptfenster: manuell prüfen und kopieren.") : Strings.T("Review first. Automatic insertion is off.", "Zuerst prüfen. Automatisches Einfügen ist aus."); return; }
        try
        {
            var focused = AutomationElement.FocusedElement;
            // The assignment inside the condition binds target only when TryRead has succeeded.
            if (TryRead(focused, out _, out original, out caret) && (target = focused) is not null)
            {
                session.AutoInsertStatus = Strings.T("Original caret bound for this take. Stop inserts only if unchanged.", "Ursprünglicher Cursor gebunden. Stoppen fügt nur bei unverändertem Feld ein.");
                return;
            }
        }
        catch (Exception) { }
        session.AutoInsertStatus = Strings.T("Caret not verifiable. Review / Copy after stopping; nothing inserts automatically.", "Cursor nicht prüfbar. Nach dem Stoppen prüfen / kopieren; kein automatisches Einfügen.");
    }

    private void Insert()
    {
        // The binding is cleared before any check, so it serves at most one take.
        var expected = target; var start = caret;
        target = null; caret = null;
        if (!session.AutoInsertEnabled || !session.AutomaticTakeRequested || expected is null) return;
        try
        {
            var focused = AutomationElement.FocusedElement;
            // Automation.Compare confirms the element is the same one; the guard then receives the
            // text and caret from the start of the take together with those read now.
            if (Automation.Compare(expected, focused) && TryRead(focused, out var value, out var current, out var end) &&
                CaretInsertGuard.TryBuild(original, current, true, start, end, true, session.Transcript, out var replacement) && value is not null)
            {
                value.SetValue(replacement);
                session.AutoInsertStatus = Strings.T("Inserted at the original caret. Nothing sent.", "Am ursprünglichen Cursor eingefügt. Nichts gesendet.");
                session.Status = session.AutoInsertStatus;
                return;
            }
        }
        catch (Exception) { }
        session.AutoInsertStatus = Strings.T("Focus, value or caret changed. Nothing inserted; review / copy your text.", "Fokus, Inhalt oder Cursor geändert. Nichts eingefügt; Text prüfen / kopieren.");
        session.Status = session.AutoInsertStatus;
    }
}
