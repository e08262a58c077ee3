/*
 * Declares the interop contract with a native license dialog. Managed code fills the sequential
 * ANSI struct, including three stdcall callbacks, and passes it by ref to ShowDialog. The dialog
 * can call those callbacks and can hand back a new server address through an unmanaged pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace Dorvara.Licensing.ClientDialog
{
    /// <summary>
    /// Sequential layout makes field order the native memory layout, so reordering or inserting
    /// fields breaks the native reader, and CharSet.Ansi marshals strings as single-byte text.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct Parameters
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string licenseServerAddress;

        /// <summary>
        /// A raw pointer lets native code return its own ANSI string. Authorizer treats IntPtr.Zero
        /// as no new address and otherwise reads the address with Marshal.PtrToStringAnsi.
        /// </summary>
        public IntPtr licenseServerAddressOut;

        [MarshalAs(UnmanagedType.LPStr)]
        public string userRoleToken;

        [MarshalAs(UnmanagedType.LPStr)]
        public string hardwareId;

        [MarshalAs(UnmanagedType.LPStr)]
        public string assignAndDownloadLicenseServerUrl;

        [MarshalAs(UnmanagedType.LPStr)]
        public string workstationName;

        [MarshalAs(UnmanagedType.LPStr)]
        public string workstationPlatform;

        public int licenseCount;

        /// <summary>
        /// Delegates are passed as native function pointers, so the delegate objects must stay
        /// referenced for as long as native code may call them.
        /// </summary>
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public GetUnassignedLicenseCount getUnassignedLicenseCount;

        [MarshalAs(UnmanagedType.FunctionPtr)]
        public GetAssignedLicenseToThisComputerCount getAssignedLicenseToThisComputerCount;

        [MarshalAs(UnmanagedType.FunctionPtr)]
        public LicenseThisComputer licenseThisComputer;
    }

    public enum ClientStatus
    {
        OK = 0,
        InvalidAccessToken = 1,
        Offline = 2,
        Unknown = 3
    }

    public enum MessageType
    {
        Information = 0,
        Error = 1
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void LogMessage(MessageType messageType, string message);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.I1)]
    public delegate bool ShowDialog(ref Parameters parameters);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void ShowMessageBox(string message, string title);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate ClientStatus GetUnassignedLicenseCount(string userRoleToken,
                                                           LogMessage logger, out int result);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int GetAssignedLicenseToThisComputerCount(string userRoleToken,
                                                              string hardwareId,
                                                              LogMessage logger);

    /// <summary>
    /// Without MarshalAs, this bool return uses the default four-byte Win32 BOOL, unlike the
    /// one-byte result of ShowDialog.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate bool LicenseThisComputer(LogMessage logger, string userRoleToken,
                                             string hardwareId, int licenseCount);
}
