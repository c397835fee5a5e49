/*
 * Tests for the uninstaller: Main's exit code on a host whose user folders are not Windows paths,
 * and how UninstallFileTree.Failure sorts exceptions into Busy, Refused or a wrapped rethrow. The
 * tests also cover the child-first deletion order built from a parent-first preflight list, and
 * the exact lowercase-hex checks on nonces and stage names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32.SafeHandles;
using Xunit;

public class UninstallTests
{
    [Fact]
    public void TheStartExitsOneWhereTheUsersFoldersAreNotWindowsPaths()
    {
        // Main is non-public and takes a string array, so it is invoked by reflection with an
        // empty argument list.
        MethodInfo main = typeof(UninstallFileTree).Assembly.GetType("WindowsUninstall").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal(1, main.Invoke(null, new object[] { new string[0] }));
    }

    [Theory]
    [InlineData(5)]
    [InlineData(32)]
    [InlineData(33)]
    [InlineData(1224)]
    [InlineData(145)]
    public void LockedOrNonEmptyIsBusy(int code)
    {
        // Each code in the data above, wrapped in a Win32Exception, is classed as Busy.
        Assert.Equal(UninstallFileTree.Outcome.Busy, UninstallFileTree.Failure(new Win32Exception(code)));
    }

    [Fact]
    public void OtherKnownFailuresAreRefusedAndTheRestRethrown()
    {
        // Win32 code 2, plain IO and access errors, and the link-rejected message are Refused. Any
        // other exception, including an InvalidOperationException with another message, is
        // rethrown as V02_UNINSTALL_UNEXPECTED with the original kept as InnerException.
        Assert.Equal(UninstallFileTree.Outcome.Refused, UninstallFileTree.Failure(new Win32Exception(2)));
        Assert.Equal(UninstallFileTree.Outcome.Refused, UninstallFileTree.Failure(new IOException()));
        Assert.Equal(UninstallFileTree.Outcome.Refused, UninstallFileTree.Failure(new UnauthorizedAccessException()));
        Assert.Equal(UninstallFileTree.Outcome.Refused, UninstallFileTree.Failure(new InvalidOperationException("V02_UNINSTALL_LINK_REJECTED")));
        ArgumentException odd = new ArgumentException();
        InvalidOperationException wrapped = Assert.Throws<InvalidOperationException>(() => UninstallFileTree.Failure(odd));
        Assert.Equal("V02_UNINSTALL_UNEXPECTED", wrapped.Message);
        Assert.Same(odd, wrapped.InnerException);
        Assert.Equal("V02_UNINSTALL_UNEXPECTED", Assert.Throws<InvalidOperationException>(
            () => UninstallFileTree.Failure(new InvalidOperationException("V02_SETUP_UNINSTALLER_CHANGED"))).Message);
    }

    [Fact]
    public void DeletionOrderYieldsChildrenBeforeTheirParents()
    {
        // Preflight lists each folder before what it holds.
        var entries = new[] { "/i", "/i/a", "/i/a/f", "/i/b" }
            .Select(path => new UninstallFileTree.Entry(new SafeFileHandle(IntPtr.Zero, false), path, new UninstallFileTree.Information()))
            .ToList();
        // The zero handles are created with ownsHandle false, so nothing is closed. The expected
        // order reverses the parent-first list: /i/b first, /i/a/f before /i/a, and /i last.
        Assert.Equal(new[] { "/i/b", "/i/a/f", "/i/a", "/i" }, UninstallFileTree.DeletionOrder(entries, null).Select(entry => entry.PathName));
    }

    [Fact]
    public void NoncesAndStageNamesAreExactLowercaseHex()
    {
        // Exactly 32 lowercase hex characters pass. Uppercase, null, or a trailing newline after
        // the stage prefix fail.
        string hex = "0123456789abcdef0123456789abcdef";
        Assert.True(UninstallScope.Nonce(hex));
        Assert.False(UninstallScope.Nonce(hex.ToUpperInvariant()));
        Assert.False(UninstallScope.Nonce(null));
        Assert.True(UninstallScope.StageName("WorkLinkV02-setup-stage-" + hex));
        Assert.False(UninstallScope.StageName("WorkLinkV02-setup-stage-" + hex + "\n"));
    }
}
