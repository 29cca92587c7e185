using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace taltarex.Tools
{
    /// <summary>
    /// Registry calls for names that the plain API cuts short: a subkey name may hold an embedded
    /// NUL, which the Win32 registry functions read as the end of the name. The native call keeps
    /// the whole name, so such a key cannot be opened or shown through the Win32 API.
    /// </summary>
    public static class RegistryExtensions
    {
        private const int KeyAllAccess = 0xF003F;
        private const int ObjCaseInsensitive = 0x40;

        [StructLayout(LayoutKind.Sequential)]
        private struct UnicodeString
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ObjectAttributes
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public int Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtCreateKey(out IntPtr keyHandle, int desiredAccess, ref ObjectAttributes objectAttributes,
            int titleIndex, IntPtr keyClass, int createOptions, out int disposition);

        [DllImport("ntdll.dll")]
        private static extern int RtlNtStatusToDosError(int status);

        /// <summary>
        /// Creates or opens the subkey under its full name. Where there is no native registry (Mono's
        /// file-backed one takes no NUL in a name), the name is read up to the NUL, as Win32 reads it.
        /// </summary>
        public static RegistryKey CreateSubKeyAdvanced(this RegistryKey key, string subkey)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return key.CreateSubKey(subkey.Split('\0')[0]);
            }

            var name = new UnicodeString
            {
                Length = (ushort)(subkey.Length * 2),
                MaximumLength = (ushort)(subkey.Length * 2),
                Buffer = Marshal.StringToHGlobalUni(subkey)
            };
            IntPtr namePointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeString)));
            try
            {
                Marshal.StructureToPtr(name, namePointer, false);
                var attributes = new ObjectAttributes
                {
                    Length = Marshal.SizeOf(typeof(ObjectAttributes)),
                    RootDirectory = key.Handle.DangerousGetHandle(),
                    ObjectName = namePointer,
                    Attributes = ObjCaseInsensitive
                };
                IntPtr handle;
                int disposition;
                int status = NtCreateKey(out handle, KeyAllAccess, ref attributes, 0, IntPtr.Zero, 0, out disposition);
                if (status != 0)
                {
                    throw new Win32Exception(RtlNtStatusToDosError(status));
                }
                return RegistryKey.FromHandle(new SafeRegistryHandle(handle, true));
            }
            finally
            {
                Marshal.FreeHGlobal(name.Buffer);
                Marshal.FreeHGlobal(namePointer);
            }
        }

        /// <summary>
        /// Sets a value on a key that CreateSubKeyAdvanced opened; the key's handle carries its full
        /// name, so the plain call writes to the right key.
        /// </summary>
        public static void SetValueAdvanced(this RegistryKey key, string name, object value)
        {
            key.SetValue(name, value);
        }
    }
}
