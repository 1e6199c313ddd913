/*
 * Wraps advapi32 and kernel32 calls to check that a credential belongs to a local administrator
 * and to start a program under that account, then wait for it. The password stays in a
 * SecureString until each method copies it into unmanaged Unicode memory for the native call. Each
 * finally block zeroes that copy and closes the handles the OS returned. ValidateLocalAdmin does a
 * network logon and tests the token for Builtin Administrators membership. RunElevated launches
 * with the user's profile loaded and reports the outcome as a LaunchResult rather than throwing.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;

namespace SyriVan.Platform.Windows.Install;

/// <summary>
/// Launches a process as a different local account via <c>CreateProcessWithLogonW</c>
/// (LOGON_WITH_PROFILE). The runner uses it to install the SYSTEM service under
/// the customer-supplied local-admin credentials.
/// </summary>
[SupportedOSPlatform("windows")]
public static class PrivilegedInstaller
{
    /// <summary>
    /// Launched is false with ExitCode -1 when the process never started, ExitCode -2 marks a wait
    /// that ended without exit, and Error is null only on a normal exit.
    /// </summary>
    public readonly record struct LaunchResult(bool Launched, int ExitCode, string? Error)
    {
        public bool Succeeded => Launched && ExitCode == 0;
    }

    private const int LOGON32_LOGON_NETWORK = 3;     // needs "Access this computer from the network"; no "Logon locally"
    private const int LOGON32_PROVIDER_DEFAULT = 0;
    /// <summary>
    /// Loads the target user's profile before the child starts.
    /// </summary>
    private const uint LOGON_WITH_PROFILE = 0x00000001;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    /// <summary>
    /// Passed to WaitForSingleObject when RunElevated receives a negative wait.
    /// </summary>
    private const uint INFINITE = 0xFFFFFFFF;

    /// <summary>
    /// The password is taken as a raw pointer so the unmanaged copy can be zeroed after the call
    /// instead of living on as a managed string.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(
        string lpszUsername, string? lpszDomain, nint lpszPassword,
        int dwLogonType, int dwLogonProvider, out nint phToken);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessWithLogonW(
        string lpUsername, string? lpDomain, nint lpPassword,
        uint dwLogonFlags,
        string? lpApplicationName, string lpCommandLine,
        uint dwCreationFlags,
        nint lpEnvironment, string? lpCurrentDirectory,
        ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(nint hHandle, uint dwMilliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(nint hProcess, out uint lpExitCode);

    /// <summary>
    /// Confirms the (domain\\)username/password pair is a local administrator
    /// by calling LogonUser then checking Administrators-group membership.
    /// </summary>
    public static bool ValidateLocalAdmin(string domain, string username, SecureString password, Action<string>? log = null)
    {
        // Rejecting a blank name early avoids allocating the password buffer for a logon that
        // cannot succeed.
        if (string.IsNullOrWhiteSpace(username))
        {
            log?.Invoke("validate: empty username");
            return false;
        }
        nint psw = IntPtr.Zero;
        nint token = IntPtr.Zero;
        try
        {
            psw = Marshal.SecureStringToGlobalAllocUnicode(password);
            // A blank domain becomes "." through NormalizeDomain, so the account is looked up in
            // the local account database.
            var ok = LogonUser(username, NormalizeDomain(domain), psw, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out token);
            if (!ok)
            {
                log?.Invoke($"validate: logon failed (Win32 {Marshal.GetLastWin32Error()})");
                return false;
            }
            // The identity is disposed by the using, and the raw token from LogonUser is still
            // closed separately in the finally block.
            using var identity = new WindowsIdentity(token);
            var principal = new WindowsPrincipal(identity);
            var adminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            // Checking by well-known SID works whatever the Administrators group is called on a
            // localized system.
            var isAdmin = principal.IsInRole(adminSid);
            log?.Invoke(isAdmin ? "validate: ok (local admin)" : "validate: account is not a local administrator");
            return isAdmin;
        }
        catch (Exception ex)
        {
            log?.Invoke($"validate: error {ex.Message}");
            return false;
        }
        finally
        {
            // Both releases run on every path, including the early returns for failed logon and
            // non-admin accounts.
            if (token != IntPtr.Zero) CloseHandle(token);
            if (psw != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(psw);
        }
    }

    /// <summary>
    /// Runs `applicationPath` with the supplied args under (domain\user, password)
    /// and waits up to `waitMs` for the process to exit (a negative value waits
    /// indefinitely). The child's exit code is captured. On timeout, returns
    /// Launched=true ExitCode=-2.
    /// </summary>
    public static LaunchResult RunElevated(
        string domain, string username, SecureString password,
        string applicationPath, string commandLine,
        int waitMs = 120_000,
        Action<string>? log = null)
    {
        nint psw = IntPtr.Zero;
        PROCESS_INFORMATION pi = default;
        try
        {
            psw = Marshal.SecureStringToGlobalAllocUnicode(password);

            // The native API requires cb to hold the structure's marshalled size, and the
            // remaining zero fields ask for default window and handle behavior.
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>() };
            // The path is quoted so spaces survive as part of the first argument. For C:\Program
            // Files\a.exe with empty args, TrimEnd leaves just "\"C:\Program Files\a.exe\"".
            var cl = $"\"{applicationPath}\" {commandLine}".TrimEnd();

            var ok = CreateProcessWithLogonW(
                username, NormalizeDomain(domain), psw,
                LOGON_WITH_PROFILE,
                applicationPath, cl,
                CREATE_UNICODE_ENVIRONMENT,
                IntPtr.Zero, null, ref si, out pi);
            if (!ok)
            {
                // Read immediately after the call, because SetLastError captures the value only
                // until the next marshalled call.
                int err = Marshal.GetLastWin32Error();
                log?.Invoke($"elevate: CreateProcessWithLogonW failed (Win32 {err})");
                return new LaunchResult(false, -1, new Win32Exception(err).Message);
            }

            log?.Invoke($"elevate: launched pid={pi.dwProcessId}, waiting for exit...");
            // A negative waitMs waits without limit, while the default of 120000 waits two
            // minutes.
            var waitResult = WaitForSingleObject(pi.hProcess, waitMs < 0 ? INFINITE : (uint)waitMs);
            // Any result other than signalled is reported as -2 with the process left running.
            if (waitResult != 0 /* WAIT_OBJECT_0 */)
            {
                log?.Invoke("elevate: install did not finish in time (timeout).");
                return new LaunchResult(true, -2, "timeout");
            }
            // The exit code is a uint cast to int, so a child exiting with 0xFFFFFFFF shows as -1.
            GetExitCodeProcess(pi.hProcess, out var exit);
            log?.Invoke($"elevate: install exited with code {exit}.");
            return new LaunchResult(true, (int)exit, null);
        }
        catch (Exception ex)
        {
            log?.Invoke($"elevate: error {ex.Message}");
            return new LaunchResult(false, -1, ex.Message);
        }
        finally
        {
            // pi starts as default, so when the launch fails both handles are zero and only the
            // password copy is freed.
            if (psw != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(psw);
            if (pi.hThread != IntPtr.Zero) CloseHandle(pi.hThread);
            if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess);
        }
    }

    private static string? NormalizeDomain(string? domain)
    {
        // "." stands for the local machine, and a blank domain means it too: the Win32 calls take
        // "." as the local account database, while null would ask for a UPN user name.
        if (string.IsNullOrWhiteSpace(domain)) return ".";
        return domain;
    }

    /// <summary>
    /// The field order must match the native structure, because CreateProcessWithLogonW fills it
    /// through the out parameter.
    /// </summary>
    private struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }

#pragma warning disable IDE1006
    /// <summary>
    /// Sequential Unicode layout matches the native STARTUPINFOW, which the ref parameter passes
    /// directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }
#pragma warning restore IDE1006
}
