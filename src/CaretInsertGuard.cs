/*
 * Splices proposed text into original at a remembered caret. It refuses unless
 * ReviewGuard.MayInsert agrees, the selection is empty, the caret is unchanged and in range, and
 * the split does not fall inside a surrogate pair.
 */
namespace Consierge;

public static class CaretInsertGuard
{
    public static bool TryBuild(string original, string current,
        bool sameTarget, int? originalCaret, int? currentCaret,
        bool emptySelection, string proposed, out string result)
    {
        result = "";
        if (!ReviewGuard.MayInsert(original, current, sameTarget, proposed) ||
            !emptySelection || originalCaret is not { } caret ||
            currentCaret != caret || caret < 0 || caret > original.Length ||
            caret > 0 && caret < original.Length &&
                char.IsHighSurrogate(original[caret - 1]) &&
                char.IsLowSurrogate(original[caret])) return false;
        // Example: original "ab", caret 1 and proposed "X" give "aXb".
        result = original[..caret] + proposed + original[caret..];
        return true;
    }
}
