/*
 * Tests check when ReviewGuard allows proposed text into a field and where CaretInsertGuard
 * splices text at a caret, with refusals returning an empty result.
 */
namespace Consierge.Tests;

public class ReviewGuardTests
{
    /// <summary>
    /// Only the first row passes; a different target, a field edited since capture and a
    /// whitespace-only proposal are each refused.
    /// </summary>
    [Theory]
    [InlineData(true, "Hi ", "Hi ", "there", true)]
    [InlineData(false, "Hi ", "Hi ", "there", false)]
    [InlineData(true, "Hi ", "Hi you", "there", false)]
    [InlineData(true, "Hi ", "Hi ", " \n ", false)]
    public void InsertsOnlyIntoTheSameUnchangedField(bool sameTarget, string original, string current, string proposed, bool expected)
        => Assert.Equal(expected, ReviewGuard.MayInsert(original, current, sameTarget, proposed));

    /// <summary>
    /// Added text may be at most 32000 characters and field plus addition at most 64000, so
    /// 32000+32000 passes while 32001+32000 fails.
    /// </summary>
    [Theory]
    [InlineData(0, 32000, true)]
    [InlineData(0, 32001, false)]
    [InlineData(32000, 32000, true)]
    [InlineData(32001, 32000, false)]
    [InlineData(40000, 30000, false)]
    public void LimitsTextAndTotalLength(int existing, int added, bool expected)
    {
        var field = new string('a', existing);
        Assert.Equal(expected, ReviewGuard.MayInsert(field, field, true, new string('b', added)));
    }
}

public class CaretInsertGuardTests
{
    [Fact]
    public void InsertsAtTheCaret()
    {
        Assert.True(CaretInsertGuard.TryBuild("Hello world", "Hello world", true, 6, 6, true, "big ", out var result));
        Assert.Equal("Hello big world", result);
    }

    /// <summary>
    /// Refused rows, in order: caret moved, non-empty selection, no caret, negative caret, caret
    /// past the end, and caret 2 splitting the surrogate pair.
    /// </summary>
    [Theory]
    [InlineData("Hello world", 6, 7, true)]
    [InlineData("Hello world", 6, 6, false)]
    [InlineData("Hello world", null, null, true)]
    [InlineData("Hello world", -1, -1, true)]
    [InlineData("Hello world", 12, 12, true)]
    [InlineData("a\uD83D\uDE00b", 2, 2, true)]
    public void RefusesAnUnsafeCaret(string text, int? originalCaret, int? currentCaret, bool emptySelection)
    {
        Assert.False(CaretInsertGuard.TryBuild(text, text, true, originalCaret, currentCaret, emptySelection, "x", out var result));
        Assert.Equal("", result);
    }

    [Fact]
    public void AcceptsTheCaretBesideASurrogatePair()
    {
        Assert.True(CaretInsertGuard.TryBuild("a\uD83D\uDE00b", "a\uD83D\uDE00b", true, 3, 3, true, "x", out var result));
        Assert.Equal("a\uD83D\uDE00xb", result);
    }
}
