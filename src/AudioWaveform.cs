/*
 * Draws a bar meter of the last 40 audio levels. Each change to Tick shifts the oldest sample out
 * and pushes the current Level, clamped to 0–100, or 0 when inactive. Changing Active resets all
 * 40 samples to zero. Level has no change callback, so Tick must advance for each new reading to
 * show up.
 */
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace Consierge;

public sealed class AudioWaveform : FrameworkElement
{
    private static readonly Brush ActiveBrush = new SolidColorBrush(Color.FromRgb(22, 123, 162));
    private static readonly Brush IdleBrush = new SolidColorBrush(Color.FromRgb(212, 227, 240));
    public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(nameof(Level), typeof(int), typeof(AudioWaveform), new FrameworkPropertyMetadata(0));
    public static readonly DependencyProperty ActiveProperty = DependencyProperty.Register(nameof(Active), typeof(bool), typeof(AudioWaveform), new FrameworkPropertyMetadata(false, Updated));
    public static readonly DependencyProperty TickProperty = DependencyProperty.Register(nameof(Tick), typeof(long), typeof(AudioWaveform), new FrameworkPropertyMetadata(0L, Updated));
    /// <summary>
    /// The window stays at 40 entries: each update removes one sample and adds one, which matches
    /// the 40 slots in OnRender.
    /// </summary>
    private readonly Queue<int> samples = new(Enumerable.Repeat(0, 40));
    public long Tick { get => (long)GetValue(TickProperty); set => SetValue(TickProperty, value); }
    public int Level { get => (int)GetValue(LevelProperty); set => SetValue(LevelProperty, value); }
    public bool Active { get => (bool)GetValue(ActiveProperty); set => SetValue(ActiveProperty, value); }

    private static void Updated(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (AudioWaveform)d;
        if (ReferenceEquals(e.Property, ActiveProperty))
        {
            view.samples.Clear();
            for (var index = 0; index < 40; index++) view.samples.Enqueue(0);
        }
        else
        {
            view.samples.Dequeue();
            // For example, a Level of 130 while active is stored as 100, and any level while
            // inactive is stored as 0.
            view.samples.Enqueue(view.Active ? Math.Clamp(view.Level, 0, 100) : 0);
        }
        view.InvalidateVisual();
    }
    protected override void OnRender(DrawingContext context)
    {
        base.OnRender(context);
        var slot = ActualWidth / 40;
        var index = 0;
        foreach (var level in samples)
        {
            // Bars grow from the vertical center with a 2-pixel minimum, and each bar is 3 pixels
            // narrower than its slot; at ActualHeight 60, level 50 draws a 30-pixel bar and level
            // 0 a 2-pixel stub.
            var height = Math.Max(2, ActualHeight * level / 100);
            context.DrawRoundedRectangle(
                Active ? ActiveBrush : IdleBrush,
                null,
                new Rect(index++ * slot, (ActualHeight - height) / 2, Math.Max(1, slot - 3), height),
                2,
                2);
        }
    }
}
