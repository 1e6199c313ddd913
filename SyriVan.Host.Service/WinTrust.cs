/*
 * Checks a file's embedded Authenticode signature through the Windows WinVerifyTrust API and
 * returns its status code, where zero means trusted. VerifyEmbeddedSignature copies a file-info
 * structure into unmanaged memory and points the trust-data structure at it. It then runs a verify
 * action with no UI and no revocation fetches. Afterwards it runs a close action on the same data
 * and returns the verify result. The constants and the two structure declarations mirror the
 * native definitions that the call expects.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SyriVan.Host.Service;

/// <summary>
/// Authenticode verification of the installer before it is allowed to run as LocalSystem,
/// via WinVerifyTrust.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WinTrust
{

    /// <summary>Verifies the embedded signature of the file; 0 means trusted.</summary>
    public static int VerifyEmbeddedSignature(string filePath)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = filePath,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero
        };

        // The trust data holds only a pointer to the file info, so the structure is copied into
        // unmanaged memory that lives until the finally block frees it.
        var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            // Passing false is right because the block was just allocated and holds no earlier
            // structure whose fields would need freeing first.
            Marshal.StructureToPtr(fileInfo, infoPtr, false);

            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = infoPtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_SAFER_FLAG | WTD_REVOCATION_CHECK_NONE
            };

            var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            // This verify call's status is the method's result, and a nonzero value is returned to
            // the caller unchanged.
            var result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);

            // Always close the verification handle.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            // The close call reuses data, whose hWVTStateData the verify step filled in, and its
            // own return value is ignored.
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);

            return result;
        }
        finally
        {
            // Frees the path string that StructureToPtr marshaled, then the structure.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(infoPtr);
            Marshal.FreeHGlobal(infoPtr);
        }
    }

    // --- P/Invoke ---

    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
        new(0x00AAC56B, 0xCD44, 0x11d0, 0x8C, 0xC2, 0x00, 0xC0, 0x4F, 0xC2, 0x95, 0xEE);

    private const uint WTD_UI_NONE = 2u;
    private const uint WTD_REVOKE_NONE = 0u;
    private const uint WTD_CHOICE_FILE = 1u;
    private const uint WTD_STATEACTION_VERIFY = 1u;
    private const uint WTD_STATEACTION_CLOSE = 2u;
    private const uint WTD_SAFER_FLAG = 0x0100;
    /// <summary>No revocation fetches — an offline agent must not stall on CRL/OCSP.</summary>
    private const uint WTD_REVOCATION_CHECK_NONE = 0x00000010;

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    // Native layout order — must not be reordered.
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        /// <summary>
        /// The verify call writes this field and the close call reads it back, which is why data is
        /// passed by ref both times.
        /// </summary>
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        /// <summary>
        /// StructureToPtr marshals this as a pointer to a newly allocated UTF-16 string, which
        /// DestroyStructure later releases.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }
}
