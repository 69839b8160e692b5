using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace EvvoRio.Tryghed;

/// <summary>
/// Asks for the current account's password in Windows' own credential dialog and checks it with
/// LogonUser. The password only ever lives in unmanaged memory, which is zeroed before it is freed.
/// </summary>
internal static class WindowsPassword
{
    internal enum Result { Verified, Rejected, Cancelled }

    private const int ErrorCancelled = 1223;
    private const int ErrorInsufficientBuffer = 122;
    // Asks the credential provider for the user name and password in plain text.
    private const int CreduiwinGeneric = 0x1;
    // The dialog's user name is packed as a generic credential to match CREDUIWIN_GENERIC.
    private const int CredPackGenericCredentials = 0x4;
    private const int Logon32LogonInteractive = 2;
    private const int Logon32ProviderDefault = 0;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CredUiInfo
    {
        public int Size;
        public IntPtr Parent;
        public string Message;
        public string Caption;
        public IntPtr Banner;
    }

    [DllImport("credui.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int CredUIPromptForWindowsCredentialsW(ref CredUiInfo info, int authError, ref uint authPackage,
        IntPtr inBuffer, uint inBufferSize, out IntPtr outBuffer, out uint outBufferSize, IntPtr save, int flags);

    [DllImport("credui.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern bool CredPackAuthenticationBufferW(int flags, string userName, string password, IntPtr packed, ref int packedSize);

    [DllImport("credui.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern bool CredUnPackAuthenticationBufferW(int flags, IntPtr buffer, uint bufferSize, IntPtr userName, ref int userNameLength,
        IntPtr domainName, ref int domainNameLength, IntPtr password, ref int passwordLength);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern bool LogonUserW(string userName, string domain, IntPtr password, int logonType, int logonProvider, out IntPtr token);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Blocks while the modal dialog is open. Failures other than a cancelled dialog or a refused
    /// logon throw Win32Exception.
    /// </summary>
    internal static Result Verify(nint owner)
    {
        // DOMAIN\user of this process, which is what the dialog shows and LogonUser checks, so a
        // password typed for any other account cannot pass.
        string account;
        using (var identity = WindowsIdentity.GetCurrent()) account = identity.Name;
        var separator = account.IndexOf('\\');
        var domain = separator < 0 ? "." : account[..separator];
        var user = account[(separator + 1)..];

        var packedSize = 0;
        // The first call only reports the size the packed user name needs.
        CredPackAuthenticationBufferW(CredPackGenericCredentials, account, "", IntPtr.Zero, ref packedSize);
        var packed = Marshal.AllocCoTaskMem(packedSize);
        var output = IntPtr.Zero;
        uint outputSize = 0;
        try
        {
            if (!CredPackAuthenticationBufferW(CredPackGenericCredentials, account, "", packed, ref packedSize))
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            var info = new CredUiInfo
            {
                Size = Marshal.SizeOf<CredUiInfo>(),
                Parent = owner,
                Caption = "EvvoRio Tryghed",
                Message = "Skriv adgangskoden til din Windows-konto for at vise den gemte adgangskode.",
            };
            uint package = 0;
            var error = CredUIPromptForWindowsCredentialsW(ref info, 0, ref package, packed, (uint)packedSize, out output, out outputSize, IntPtr.Zero, CreduiwinGeneric);
            if (error == ErrorCancelled) return Result.Cancelled;
            if (error != 0) throw new Win32Exception(error);
            return Check(output, outputSize, user, domain) ? Result.Verified : Result.Rejected;
        }
        finally
        {
            Marshal.FreeCoTaskMem(packed);
            // The dialog's buffer holds the typed password, so it is cleared before it is freed.
            if (output != IntPtr.Zero)
            {
                Clear(output, (int)outputSize);
                Marshal.FreeCoTaskMem(output);
            }
        }
    }

    /// <summary>
    /// Unpacks the typed password and logs the current account on with it. The buffers start at a
    /// common size and are retried once at the size the unpack call asks for.
    /// </summary>
    private static bool Check(IntPtr credentials, uint size, string user, string domain)
    {
        int userLength = 514, domainLength = 338, passwordLength = 257;
        for (var attempt = 0; ; attempt++)
        {
            int userBytes = userLength * 2, domainBytes = domainLength * 2, passwordBytes = passwordLength * 2;
            var typedUser = Marshal.AllocCoTaskMem(userBytes);
            var typedDomain = Marshal.AllocCoTaskMem(domainBytes);
            var password = Marshal.AllocCoTaskMem(passwordBytes);
            try
            {
                if (!CredUnPackAuthenticationBufferW(0, credentials, size, typedUser, ref userLength, typedDomain, ref domainLength, password, ref passwordLength))
                {
                    var error = Marshal.GetLastPInvokeError();
                    if (error == ErrorInsufficientBuffer && attempt == 0) continue;
                    throw new Win32Exception(error);
                }
                if (!LogonUserW(user, domain, password, Logon32LogonInteractive, Logon32ProviderDefault, out var token)) return false;
                CloseHandle(token);
                return true;
            }
            finally
            {
                Clear(password, passwordBytes);
                Marshal.FreeCoTaskMem(password);
                Clear(typedUser, userBytes);
                Marshal.FreeCoTaskMem(typedUser);
                Clear(typedDomain, domainBytes);
                Marshal.FreeCoTaskMem(typedDomain);
            }
        }
    }

    /// <summary>
    /// Overwrites unmanaged memory with zeros; SecureZeroMemory is a header macro, not an export.
    /// </summary>
    private static void Clear(IntPtr buffer, int bytes) => Marshal.Copy(new byte[bytes], 0, buffer, bytes);
}
