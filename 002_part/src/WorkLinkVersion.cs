/*
 * Holds the release label strings and orders labels of the form 0.2.x by their patch number.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

internal static class WorkLinkVersion {
    internal const string DisplayVersion = "0.2.20";
    internal const string AssemblyVersion = "0.2.20.0";
    internal const string WindowTitle = "\uC18C\uAC1C\uB178\uD2B8 v0.2.20";
    internal const string SetupTitle = "\uC18C\uAC1C\uB178\uD2B8 v0.2.20 \uC124\uCE58";
    internal static int ParsePatch(string label) {
        if (label == null || !Regex.IsMatch(label, "\\A0\\.2\\.(0|[0-9]{2})\\z")) {
            throw new InvalidOperationException("V02_RELEASE_LABEL_INVALID");
        }
        // Skipping the four-character "0.2." prefix leaves only the patch. For example, "0.2.20"
        // yields 20 and "0.2.0" yields 0. The pattern refuses "0.2.5" but accepts "0.2.05", which
        // gives 5.
        return int.Parse(label.Substring(4), CultureInfo.InvariantCulture);
    }
    internal static int CompareLabels(string left, string right) {
        // Because labels are compared numerically, "0.2.09" ranks below "0.2.10". Either label
        // throws if it is invalid.
        return ParsePatch(left).CompareTo(ParsePatch(right));
    }
}
