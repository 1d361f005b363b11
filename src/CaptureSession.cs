/*
 * Runs one offline dictation take at a time with System.Speech and exposes its state for binding.
 * CaptureState tracks Idle, Recording and Processing plus a revision number. Start captures that
 * revision, and each engine callback is marshalled to the dispatcher and dropped unless its
 * revision is still current. Stop moves to Processing and asks the engine to finish. Finish is the
 * single exit: it disposes the engine, returns to Idle and raises CaptureReady or
 * CaptureDiscarded. Timers cap recording at 60 seconds and completion at 5.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using System.Speech.Recognition;

namespace Consierge;

public sealed class CaptureSession : INotifyPropertyChanged, IDisposable
{
    private readonly Dispatcher dispatcher;
    private readonly CaptureState state = new();
    private SpeechRecognitionEngine? recognizer;
    /// <summary>
    /// Ticks into Stop, so a take that reaches 60 seconds moves to Processing as if the user had
    /// stopped it.
    /// </summary>
    private readonly DispatcherTimer recordingLimit = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// If the engine reports no completion within 5 seconds of Stop, Finish ends the take as
    /// discarded.
    /// </summary>
    private readonly DispatcherTimer completionLimit = new() { Interval = TimeSpan.FromSeconds(5) };
    private string transcript = "";
    private string status = Strings.T("Ready when you are. Audio and text stay on this device.", "Bereit für deine Worte. Audio und Text bleiben auf diesem Gerät.");
    private string autoInsertStatus = Strings.T("Review first. Automatic insertion is off.", "Zuerst prüfen. Automatisches Einfügen ist aus.");
    private bool autoInsertEnabled;
    private int level;
    private long levelTick;
    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? CaptureStarting;
    public event Action? CaptureReady;
    public event Action? CaptureDiscarded;
    /// <summary>
    /// Setting this also overwrites AutoInsertStatus, replacing any per-take message.
    /// </summary>
    public bool AutoInsertEnabled
    {
        get => autoInsertEnabled;
        set
        {
            autoInsertEnabled = value;
            Changed();
            AutoInsertStatus = value
                ? Strings.T("Recorder / shortcut: binds the focused caret at Start. No automatic send.", "Recorder / Tastenkürzel: bindet den fokussierten Cursor beim Start. Kein automatisches Senden.")
                : Strings.T("Review first. Automatic insertion is off.", "Zuerst prüfen. Automatisches Einfügen ist aus.");
        }
    }

    public string AutoInsertStatus { get => autoInsertStatus; set { autoInsertStatus = value; Changed(); } }
    public bool AutomaticTakeRequested { get; private set; }
    public long LevelTick => levelTick;

    public CaptureSession(Dispatcher dispatcher)
    {
        this.dispatcher = dispatcher;
        recordingLimit.Tick += (_, _) => Stop();
        completionLimit.Tick += (_, _) => Finish(Strings.T("Stopped. Review completed phrases; the last unfinished phrase may be absent.", "Gestoppt. Prüfe die fertigen Sätze; der letzte unvollständige Satz kann fehlen."));
    }

    public CapturePhase Phase => state.Phase;
    public bool IsIdle => Phase == CapturePhase.Idle;
    public bool IsRecording => Phase == CapturePhase.Recording;
    public bool IsProcessing => Phase == CapturePhase.Processing;
    public bool CanToggle => !IsProcessing;
    /// <summary>
    /// Stays true while idle if text remains, so a finished transcript can still be cleared; the
    /// Transcript setter notifies it for this reason.
    /// </summary>
    public bool CanCancel => !IsIdle || Transcript.Length > 0;
    public string ActionLabel => IsRecording ? Strings.T("Stop recording", "Aufnahme stoppen") : IsProcessing ? Strings.T("Finishing…", "Wird abgeschlossen…") : Strings.T("Start recording", "Aufnahme starten");
    public string ActionIcon => IsRecording ? "M0,0 L14,0 L14,14 L0,14 Z" : "M7,0 C4,0 3,2 3,5 L3,10 C3,13 11,13 11,10 L11,5 C11,2 10,0 7,0 M0,9 L2,9 C2,16 12,16 12,9 L14,9 C14,13 12,16 8,17 L8,20 L11,20 L11,22 L3,22 L3,20 L6,20 L6,17 C2,16 0,13 0,9";
    public string PhaseLabel => IsRecording ? Strings.T("Recording locally", "Lokale Aufnahme") : IsProcessing ? Strings.T("Finishing your text", "Text wird abgeschlossen") : Strings.T("Ready to record", "Bereit zur Aufnahme");
    public string Transcript { get => transcript; set { transcript = value; Changed(); Changed(nameof(CanCancel)); } }
    public string Status { get => status; set { status = value; Changed(); } }
    /// <summary>
    /// Every assignment, even of an unchanged value, bumps LevelTick, so bindings see a change for
    /// each reading even when the level repeats.
    /// </summary>
    public int Level { get => level; private set { level = value; Changed(); levelTick++; Changed(nameof(LevelTick)); } }

    /// <summary>
    /// Calls made during Processing match neither branch and do nothing.
    /// </summary>
    public void Toggle(bool allowAutomaticInsert = false)
    {
        if (IsRecording)
        {
            Stop();
        }
        else if (IsIdle)
        {
            Start(allowAutomaticInsert);
        }
    }
    public void Start(bool allowAutomaticInsert = false)
    {
        // Begin fails unless the session is idle. CaptureStarting fires before any engine work, so
        // the insert target reads focus at the moment of starting.
        if (!state.Begin()) return;
        AutomaticTakeRequested = allowAutomaticInsert;
        CaptureStarting?.Invoke();
        NotifyState();
        // The callbacks below close over this revision; once Finish bumps it, late events from
        // this engine do nothing.
        var revision = state.Revision;
        try
        {
            var recognizers = SpeechRecognitionEngine.InstalledRecognizers();
            if (recognizers.Count == 0) throw new InvalidOperationException(Strings.T("Install an offline Windows Speech Recognition language in Settings.", "Installiere eine Offline-Sprache für die Windows-Spracherkennung in den Einstellungen."));
            // Prefers a recognizer for the current culture and falls back to the first one
            // installed.
            var selected = recognizers.FirstOrDefault(x => x.Culture.Equals(CultureInfo.CurrentCulture)) ?? recognizers[0];
            var engine = new SpeechRecognitionEngine(selected);
            recognizer = engine;
            engine.LoadGrammar(new DictationGrammar());
            engine.SpeechRecognized += (_, args) => dispatcher.BeginInvoke(() =>
            {
                if (!state.IsCurrent(revision)) return;
                // The +1 counts the joining space. For example, with 31990 characters stored, a
                // 10-character phrase totals 32001, so the take ends as discarded instead of
                // appending; this matches the insert target's 32000 limit.
                if (Transcript.Length + args.Result.Text.Length + 1 > 32_000)
                {
                    Finish(Strings.T("Text limit reached. Review available text.", "Textlimit erreicht. Prüfe den vorhandenen Text."));
                    return;
                }
                Transcript += (Transcript.Length == 0 ? "" : " ") + args.Result.Text;
            });
            engine.AudioLevelUpdated += (_, args) => dispatcher.BeginInvoke(() => { if (state.IsCurrent(revision) && IsRecording) Level = args.AudioLevel; });
            // Only an error-free completion that arrives after Stop is ready for insertion; a
            // completion that arrives while still Recording finishes as discarded.
            engine.RecognizeCompleted += (_, args) => dispatcher.BeginInvoke(() => { if (!state.IsCurrent(revision)) return; Finish(args.Error is null ? Strings.T("Ready for review. Nothing has been sent.", "Bereit zur Prüfung. Es wurde nichts gesendet.") : Strings.T("Speech stopped: ", "Spracherkennung gestoppt: ") + args.Error.Message, args.Error is null && IsProcessing); });
            engine.SetInputToDefaultAudioDevice();
            // Cleared only after the engine is configured, so a failed start keeps the previous
            // take's text.
            Transcript = "";
            engine.RecognizeAsync(RecognizeMode.Multiple);
            recordingLimit.Start();
            Status = Strings.T("Listening offline · ", "Offline-Aufnahme · ") + selected.Culture.DisplayName + Strings.T(". Stops after 60 seconds.", ". Stoppt nach 60 Sekunden.");
        }
        catch (Exception ex)
        {
            Finish(Strings.T("Local recording unavailable: ", "Lokale Aufnahme nicht verfügbar: ") + ex.Message);
        }
    }

    public void Stop()
    {
        // Only a Recording take can be stopped; a second Stop, such as a timer tick after the
        // user's stop, returns here.
        if (!state.Accept()) return;
        recordingLimit.Stop();
        Level = 0;
        NotifyState();
        Status = Strings.T("Completing the current phrase…", "Der aktuelle Satz wird abgeschlossen…");
        try
        {
            // RecognizeAsyncStop lets the engine complete the current phrase; RecognizeCompleted
            // then calls Finish, and completionLimit is the fallback.
            recognizer?.RecognizeAsyncStop();
            completionLimit.Start();
        }
        catch (Exception ex)
        {
            Finish(Strings.T("Speech stopped: ", "Spracherkennung gestoppt: ") + ex.Message);
        }
    }

    public void Cancel()
    {
        Finish(Strings.T("Cancelled. No audio file was saved.", "Verworfen. Es wurde keine Audiodatei gespeichert."));
        // Cancelled partial speech must not leave a copyable residue behind.
        Transcript = "";
    }

    private void Finish(string message, bool readyForInsertion = false)
    {
        // Complete bumps the revision first, so callbacks already queued for the ending engine are
        // ignored when they run.
        state.Complete();
        recordingLimit.Stop();
        completionLimit.Stop();
        // The field is cleared before disposal; a cancel that fails because nothing is running is
        // ignored.
        var finishing = recognizer;
        recognizer = null;
        if (finishing is not null)
        {
            try
            {
                finishing.RecognizeAsyncCancel();
            }
            catch (InvalidOperationException) { }
            finally
            {
                finishing.Dispose();
            }
        }
        Level = 0;
        Status = message;
        NotifyState();
        // Each call fires exactly one of the two events, including calls from Cancel and Dispose.
        if (readyForInsertion) CaptureReady?.Invoke(); else CaptureDiscarded?.Invoke();
    }

    private void NotifyState()
    {
        foreach (var name in new[] { nameof(Phase), nameof(IsIdle), nameof(IsRecording), nameof(IsProcessing), nameof(CanToggle), nameof(CanCancel), nameof(ActionLabel), nameof(ActionIcon), nameof(PhaseLabel) })
            Changed(name);
    }
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
    /// <summary>
    /// Disposal goes through Finish, so CaptureDiscarded fires even when the session is idle.
    /// </summary>
    public void Dispose() => Finish(Strings.T("Consierge closed.", "Consierge beendet."));
}
