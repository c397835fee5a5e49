/*
 * Checks release labels of the form 0.2.N and orders them by patch number; the constants hold the
 * strings shown for this release.
 */
using System;

internal static class WorkLinkVersion
{
    internal const string DisplayVersion = "0.2.20";
    internal const string AssemblyVersion = "0.2.20.0";
    internal const string WindowTitle = "소개노트 v0.2.20";
    internal const string SetupTitle = "소개노트 v0.2.20 설치";

    internal static int ParsePatch(string label)
    {
        if (label == null || !System.Text.RegularExpressions.Regex.IsMatch(label, "\\A0\\.2\\.(0|[0-9]{2})\\z"))
            throw new InvalidOperationException("V02_RELEASE_LABEL_INVALID");
        // Skips "0.2.", so "0.2.20" gives 20; a one-digit patch passes only as 0, so "0.2.5"
        // throws while "0.2.05" gives 5.
        return int.Parse(label.Substring(4), System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static int CompareLabels(string left, string right)
    {
        return ParsePatch(left).CompareTo(ParsePatch(right));
    }
}
