/*
 * Permits appending only to the same unchanged target with non-blank text within the length
 * limits.
 */
namespace Consierge;

public static class ReviewGuard
{
    public static bool MayInsert(string original, string current, bool sameTarget, string proposed)
        => sameTarget && original == current && !string.IsNullOrWhiteSpace(proposed) &&
           proposed.Length <= 32000 && current.Length + proposed.Length <= 64000;
}
