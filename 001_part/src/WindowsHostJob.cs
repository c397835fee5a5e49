/*
 * Puts host processes in an anonymous Windows job object through kernel32 P/Invoke. The
 * constructor creates the job and applies extended limits, with the close flag set only when
 * killOnClose is true. If that fails, it releases the handle and throws. Add places processes in
 * the job, and Contains and Empty query membership and the active count. Terminate ends every
 * member, and Dispose closes the handle. ProtectOwner rewrites the limits with all fields zero,
 * which clears the flag the constructor may have set.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

sealed class WindowsHostJob : IDisposable {
    /// <summary>
    /// These layouts are passed to native calls as they are, so field order and widths must stay as
    /// declared or marshalling will read the wrong offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct IoCounters {
        internal ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes;
    }
    [StructLayout(LayoutKind.Sequential)] struct Limits {
        internal long ProcessTime, JobTime; internal uint Flags; internal UIntPtr MinimumWorkingSet, MaximumWorkingSet;
        internal uint ActiveProcessLimit; internal UIntPtr Affinity; internal uint Priority, Scheduling;
    }
    [StructLayout(LayoutKind.Sequential)] struct ExtendedLimits {
        internal Limits Basic; internal IoCounters Io;
        internal UIntPtr ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory;
    }
    [StructLayout(LayoutKind.Sequential)] struct Accounting {
        internal long UserTime, KernelTime, PeriodUserTime, PeriodKernelTime; internal uint Faults;
        internal uint Total, Active, Terminated;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr CreateJobObject(IntPtr attributes, string name);
    [DllImport("kernel32.dll")] static extern bool SetInformationJobObject(IntPtr job, int kind, ref ExtendedLimits info, uint size);
    [DllImport("kernel32.dll")] static extern bool QueryInformationJobObject(IntPtr job, int kind, out Accounting info, uint size, IntPtr length);
    [DllImport("kernel32.dll")] static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll")] static extern bool IsProcessInJob(IntPtr process, IntPtr job, out bool inside);
    [DllImport("kernel32.dll")] static extern bool TerminateJobObject(IntPtr job, uint code);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
    IntPtr handle;

    internal WindowsHostJob(bool killOnClose = true) {
        handle = CreateJobObject(IntPtr.Zero, null);
        // Only Flags is set, and every other limit field stays zero.
        var info = new ExtendedLimits { Basic = new Limits { Flags = killOnClose ? 8192u : 0u } };
        // Dispose runs before the throw so that a created handle is not leaked when applying the
        // limits fails.
        if (handle == IntPtr.Zero || !SetInformationJobObject(handle, 9/* ExtendedLimitInformation */, ref info, (uint)Marshal.SizeOf(info))) {
            Dispose(); throw new InvalidOperationException("V02_WINDOWS_HOST_JOB_FAILED");
        }
    }
    /// <summary>
    /// Writing a zeroed structure replaces the whole limit set, including the flag chosen in the
    /// constructor.
    /// </summary>
    internal void ProtectOwner() {
        var info = new ExtendedLimits();
        if (!SetInformationJobObject(handle, 9, ref info, (uint)Marshal.SizeOf(info))) throw new InvalidOperationException("V02_WINDOWS_HOST_JOB_FAILED");
    }
    internal bool Contains(Process process) { bool inside; return IsProcessInJob(process.Handle, handle, out inside) && inside; }
    internal void Add(Process process) {
        // A failed assignment still counts as success when the process has already exited or is
        // already inside this job. Only the remaining cases throw.
        if (AssignProcessToJobObject(handle, process.Handle) || process.HasExited) return;
        bool inside; if (IsProcessInJob(process.Handle, handle, out inside) && inside) return;
        throw new InvalidOperationException("V02_WINDOWS_HOST_JOB_FAILED");
    }
    internal bool Empty {
        // A failed query throws instead of returning a guess. The job counts as empty only when
        // the Active count from the accounting data is zero.
        get { Accounting value; if (!QueryInformationJobObject(handle, 1, out value, (uint)Marshal.SizeOf(typeof(Accounting)), IntPtr.Zero)) throw new InvalidOperationException("V02_WINDOWS_HOST_JOB_FAILED"); return value.Active == 0; }
    }
    /// <summary>
    /// Every process in the job is ended with exit code 1.
    /// </summary>
    internal void Terminate() { if (!TerminateJobObject(handle, 1)) throw new InvalidOperationException("V02_WINDOWS_HOST_STOP_FAILED"); }
    /// <summary>
    /// Zeroing the handle makes repeat calls do nothing, which is why the constructor's failure
    /// path can call Dispose safely.
    /// </summary>
    public void Dispose() { if (handle != IntPtr.Zero) { CloseHandle(handle); handle = IntPtr.Zero; } }
}
