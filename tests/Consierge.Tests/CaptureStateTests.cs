/*
 * Tests drive a CaptureState through Idle, Recording and Processing, checking which calls are
 * refused and how Revision marks a take as current or stale.
 */
namespace Consierge.Tests;

public class CaptureStateTests
{
    [Fact]
    public void TakeRunsIdleRecordingProcessingIdle()
    {
        var state = new CaptureState();
        Assert.True(state.Begin());
        Assert.Equal(CapturePhase.Recording, state.Phase);
        Assert.True(state.Accept());
        Assert.Equal(CapturePhase.Processing, state.Phase);
        state.Complete();
        Assert.Equal(CapturePhase.Idle, state.Phase);
    }

    [Fact]
    public void SecondBeginAndAcceptOutsideRecordingAreIgnored()
    {
        var state = new CaptureState();
        Assert.False(state.Accept());
        Assert.Equal(CapturePhase.Idle, state.Phase);
        state.Begin();
        // A refused Begin must leave Revision unchanged, so callbacks holding it stay current.
        var revision = state.Revision;
        Assert.False(state.Begin());
        Assert.Equal(revision, state.Revision);
        state.Accept();
        Assert.False(state.Accept());
        // In Processing, both Begin and a repeated Accept are refused and the phase stays put.
        Assert.False(state.Begin());
        Assert.Equal(CapturePhase.Processing, state.Phase);
    }

    [Fact]
    public void CallbacksOfAnEarlierTakeAreStale()
    {
        var state = new CaptureState();
        state.Begin();
        var first = state.Revision;
        Assert.True(state.IsCurrent(first));
        state.Complete();
        Assert.False(state.IsCurrent(first));
        state.Begin();
        var second = state.Revision;
        Assert.False(state.IsCurrent(first));
        state.Cancel();
        Assert.False(state.IsCurrent(second));
        // Complete still changes Revision in the state Cancel leaves, so a value read there cannot
        // match a later take.
        var idle = state.Revision;
        state.Complete();
        Assert.NotEqual(idle, state.Revision);
        state.Begin();
        Assert.False(state.IsCurrent(idle));
    }
}
