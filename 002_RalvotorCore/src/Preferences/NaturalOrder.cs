using System.Globalization;

namespace Ralvotor.Core.Preferences;

/// <summary>The order every list Settings shows puts its items in: runs of digits compare by value, so
/// <c>file-2-roles.md</c> comes before <c>file-10-roles.md</c>, and what is left compares one character at a time,
/// ignoring case, in the app's culture.</summary>
public static class NaturalOrder
{
    public static int Compare(string a, string b)
    {
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            // Digit runs compare only when both strings are on a digit at the same point.
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                int start = i, other = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                // Leading zeros are dropped so "007" equals "7"; the shorter remaining run is the
                // smaller number, and equal lengths compare digit by digit, so runs of any length
                // never overflow.
                string first = a[start..i].TrimStart('0');
                string second = b[other..j].TrimStart('0');
                int done = first.Length == second.Length
                    ? string.CompareOrdinal(first, second)
                    : first.Length.CompareTo(second.Length);
                if (done != 0) return done;
            }
            else
            {
                // Each character is compared on its own, ignoring case, in the app's culture.
                int done = string.Compare(a[i].ToString(), b[j].ToString(), Localizer.Culture, CompareOptions.IgnoreCase);
                if (done != 0) return done;
                i++;
                j++;
            }
        }
        // When one string is a prefix of the other, the one with fewer characters left sorts
        // first; equal tails give 0.
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
