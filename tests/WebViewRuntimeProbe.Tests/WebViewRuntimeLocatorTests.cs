/*
 * Tests for the WebView2 runtime locator: the probe's exit code and Find's error when a
 * browser-folder override is set, how Select chooses between the default runtime and listed
 * candidate folders, how refused selections release their held files, and NumericVersion's format
 * check. Select takes three delegates: a version query, where a null folder means the default
 * runtime; a candidate lister; and a per-folder verifier that returns a selection or null. Each
 * test scripts these delegates, so the test can see which ones Select reached and in what order.
 * Holding builds a selection that holds one delete-on-close temp stream, so CanRead shows whether
 * that selection has been released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Xunit;

public class WebViewRuntimeLocatorTests
{
    /// <summary>
    /// The held stream's CanRead turns false once the selection closes it, as the tests below
    /// assert after Dispose. With DeleteOnClose, the temp file also goes away at that point.
    /// </summary>
    static WebViewRuntimeSelection Holding(string folder, out FileStream held)
    {
        held = new FileStream(Path.GetTempFileName(), FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
        return new WebViewRuntimeSelection(folder, new List<FileStream> { held });
    }

    [Fact]
    public void ProbeExitsOneWhenAnOverrideIsRejected()
    {
        // With this variable set, the probe's Main returns 1 and Find throws the rejection code.
        // The finally block clears the variable so the other tests see no override.
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "elsewhere");
        try
        {
            // Main is non-public, so the test reaches it by reflection on the locator's assembly
            // and invokes it with no arguments.
            MethodInfo main = typeof(WebViewRuntimeLocator).Assembly.GetType("WebViewRuntimeProbe")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(1, main.Invoke(null, null));
            Assert.Equal("V02_WINDOWS_BROWSER_OVERRIDE_REJECTED",
                Assert.Throws<InvalidOperationException>(() => WebViewRuntimeLocator.Find()).Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
        }
    }

    [Fact]
    public void DefaultRuntimeWinsAndHoldsNoFiles()
    {
        // The query answers only for the null folder, and both the lister and the verifier throw
        // if they are reached. Passing therefore shows that Select stopped at the default runtime
        // and returned a selection with a null folder.
        using (WebViewRuntimeSelection selection = WebViewRuntimeLocator.Select(
            folder => folder == null ? "120.0.2210.91" : null,
            () => { throw new InvalidOperationException("candidates listed"); },
            folder => { throw new InvalidOperationException("candidate verified"); }))
        {
            Assert.Null(selection.BrowserExecutableFolder);
        }
    }

    [Fact]
    public void FirstVerifiedCandidateReportingItsOwnVersionWins()
    {
        FileStream mismatched, accepted;
        var queried = new List<string>();
        var selections = new Dictionary<string, WebViewRuntimeSelection>
        {
            { "/r/121.0.0.1", null },
            { "/r/120.0.0.1", Holding("/r/120.0.0.1", out mismatched) },
            { "/r/119.0.0.1", Holding("/r/119.0.0.1", out accepted) }
        };
        WebViewRuntimeSelection result = WebViewRuntimeLocator.Select(
            folder =>
            {
                queried.Add(folder);
                // Throwing not-found for the default runtime is what sends Select on to the
                // candidate list.
                if (folder == null) throw new WebView2RuntimeNotFoundException();
                return folder == "/r/120.0.0.1" ? "120.0.0.2" : Path.GetFileName(folder);
            },
            () => new List<string> { "/r/121.0.0.1", "/r/120.0.0.1", "/r/119.0.0.1" },
            folder => selections[folder]);
        Assert.Equal("/r/119.0.0.1", result.BrowserExecutableFolder);
        // The unverified folder is never queried, and the refused selection let its files go.
        Assert.Equal(new[] { null, "/r/120.0.0.1", "/r/119.0.0.1" }, queried);
        Assert.False(mismatched.CanRead);
        Assert.True(accepted.CanRead);
        // Select leaves the winning selection open, so disposing it is the caller's job, and only
        // then is its stream closed.
        result.Dispose();
        Assert.False(accepted.CanRead);
    }

    [Fact]
    public void RefusedCandidatesAreRejectedAndNoCandidatesIsNotInstalled()
    {
        Func<string, string> missing = folder => { throw new WebView2RuntimeNotFoundException(); };
        // If every listed candidate is refused by the verifier, Select throws the
        // fallback-rejected code. In the second call, the default query returns an empty version
        // and there are no candidates, so Select surfaces the runtime-not-found exception.
        Assert.Equal("V02_WEBVIEW_FALLBACK_REJECTED", Assert.Throws<InvalidOperationException>(() =>
            WebViewRuntimeLocator.Select(missing, () => new List<string> { "/r/120.0.0.1" }, folder => null)).Message);
        Assert.Throws<WebView2RuntimeNotFoundException>(() =>
            WebViewRuntimeLocator.Select(folder => "", () => new List<string>(), folder => null));
    }

    [Fact]
    public void AFailingQueryReleasesTheCandidateAndPropagates()
    {
        FileStream held;
        WebViewRuntimeSelection selection = Holding("/r/120.0.0.1", out held);
        // The default query returns null and the candidate's query throws. Select must dispose
        // that candidate's selection before the IOException escapes, which the CanRead check
        // confirms.
        Assert.Throws<IOException>(() => WebViewRuntimeLocator.Select(
            folder => { if (folder == null) return null; throw new IOException(); },
            () => new List<string> { "/r/120.0.0.1" },
            folder => selection));
        Assert.False(held.CanRead);
    }

    /// <summary>
    /// Four dot-separated numeric fields pass. A value is refused if all fields are zero, a field
    /// is above the 16-bit range (100000), there are only three fields, there is a trailing
    /// newline, or the value is null.
    /// </summary>
    [Theory]
    [InlineData("120.0.2210.91", true)]
    [InlineData("0.0.0.0", false)]
    [InlineData("100000.0.0.0", false)]
    [InlineData("120.0.2210", false)]
    [InlineData("120.0.2210.91\n", false)]
    [InlineData(null, false)]
    public void NumericVersionTakesFourShortFieldsNotAllZero(string value, bool expected)
    {
        Assert.Equal(expected, WebViewRuntimeLocator.NumericVersion(value));
    }
}
