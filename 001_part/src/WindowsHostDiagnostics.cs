/*
 * Filters the status codes that a child host reports against a fixed allow-list, keeps the first
 * accepted code and signals when the report stream ends. Callers feed each reported value to
 * Receive, and a null value marks the end and completes Drained. ChildCode then gives the first
 * accepted code, or the host-ended code if none arrived. SafeCode lets other code turn any value
 * into a listed one before logging or showing it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

sealed class WindowsHostDiagnostics {
    /// <summary>
    /// Ordinal comparison makes matching case-sensitive, so a lower-case spelling of a listed code
    /// is not accepted.
    /// </summary>
    static readonly HashSet<string> Codes = new HashSet<string>(StringComparer.Ordinal){
        "V02_WINDOWS_START_FAILED","V02_WINDOWS_CONTROL_INVALID","V02_WINDOWS_LAUNCH_CONFIGURATION_INVALID","V02_WINDOWS_HOST_ENDED","V02_WINDOWS_HOST_START_FAILED","V02_WINDOWS_HOST_NOT_READY","V02_WINDOWS_PROFILE_ACCESS_INVALID","V02_WINDOWS_LINK_REJECTED","V02_INITIAL_RECOVERY_REQUIRED","V02_WINDOWS_WEBVIEW_RUNTIME_REQUIRED","V02_UPDATE_ALREADY_APPLYING","V02_UPDATE_DISABLED_INSTALL_ROOT","V02_UPDATE_DISABLED_REHEARSAL","V02_UPDATE_DISABLED_BUILD","V02_UPDATE_RESTART_FAILED",
        "V02_WINDOWS_ALREADY_RUNNING","V02_WINDOWS_HOST_STOP_FAILED","V02_WINDOWS_HOST_IDENTITY_REJECTED","V02_WINDOWS_SHUTDOWN_PENDING","V02_WINDOWS_HOST_STOP_CONFIRMED","V02_WINDOWS_HOST_JOB_FAILED","V02_WINDOWS_FLAGS_REJECTED","V02_WINDOWS_BROWSER_OVERRIDE_REJECTED","V02_WINDOWS_LOCATION_MISMATCH","V02_WINDOWS_PROGRAM_MISMATCH","V02_WINDOWS_DEPENDENCY_MISMATCH","V02_WINDOWS_RECOVERY_CAPACITY","V02_WINDOWS_RECOVERY_JOURNAL_INVALID","V02_WINDOWS_RECOVERY_START_FAILED",
        "V02_INSTALLATION_RECIPE_INVALID","V02_INSTALLATION_ENROLLMENT_INVALID","V02_WORKER_CONFIGURATION_INVALID",
        "DEVICE_INSTALLATION_MISMATCH","DEVICE_INSTALLATION_WORKSPACE_REQUIRED","DEVICE_INSTALLATION_READBACK_FAILED","DEVICE_ROOT_LEASE_UNAVAILABLE","DEVICE_ROOT_NATIVE_REJECTED","DEVICE_INITIAL_DATABASE_INVALID",
        "INSTALL_ABSOLUTE_PATH_REQUIRED", "INSTALL_LINK_REJECTED", "INSTALL_PATH_ESCAPE", "INSTALL_REGULAR_FILE_REQUIRED",
        "INSTALL_TRUSTED_MANIFEST_PIN_REQUIRED", "INSTALL_MANIFEST_PIN_MISMATCH", "INSTALL_COMPONENT_ALLOWLIST",
        "INSTALL_COMPONENT_METADATA", "INSTALL_COMPONENT_HASH_MISMATCH", "INSTALL_UNLISTED_DIRECTORY", "INSTALL_UNLISTED_FILE",
        "INSTALL_FILE_INVENTORY","INSTALL_WINDOW_INVENTORY","INSTALL_WINDOW_REQUIRED"
    };

    string childCode;
    /// <summary>
    /// Null values, values over 96 characters and unlisted values all become the generic
    /// start-failure code. For example, "v02_windows_host_ended" maps to
    /// "V02_WINDOWS_START_FAILED".
    /// </summary>
    public static string SafeCode(string value) { return value != null && value.Length <= 96 && Codes.Contains(value) ? value : "V02_WINDOWS_START_FAILED"; }
    public void Receive(string value) {
        // TrySetResult is used so that a second null does not throw after the task has already
        // completed.
        if (value == null) { ended.TrySetResult(true); return; }
        // CompareExchange against null keeps only the first accepted code, and later codes are
        // ignored. Unlisted values are dropped without touching the stored code.
        if (value.Length <= 96 && Codes.Contains(value)) Interlocked.CompareExchange(ref childCode, value, null);
    }
    /// <summary>
    /// Volatile.Read pairs with the interlocked write so readers on other threads see the stored
    /// code.
    /// </summary>
    public string ChildCode { get { return Volatile.Read(ref childCode) ?? "V02_WINDOWS_HOST_ENDED"; } }
    public Task Drained { get { return ended.Task; } }
    readonly TaskCompletionSource<bool> ended = new TaskCompletionSource<bool>();
}
