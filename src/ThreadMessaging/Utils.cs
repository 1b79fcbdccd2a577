/*
 * Sequential-layout mirrors of the Win32 security descriptor, ACL header and SECURITY_ATTRIBUTES
 * structures, for passing to or reading from native calls through P/Invoke. Field order must match
 * the native layout.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ThreadMessaging
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SECURITY_DESCRIPTOR
    {
        public byte Revision;
        public byte Sbz1;
        public ushort Control;
        public IntPtr Owner;
        public IntPtr Group;
        public IntPtr Sacl;
        public IntPtr Dacl;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ACL
    {
        public byte AclRevision;
        public byte Sbz1;
        public ushort AclSize;
        public ushort AceCount;
        public ushort Sbz2;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SECURITY_ATTRIBUTES
    {
        /// <summary>
        /// Win32 expects nLength to hold this structure's size in bytes.
        /// </summary>
        public int nLength;
        public IntPtr lpSecurityDescriptor;
        public int bInheritHandle;
    };    
}
