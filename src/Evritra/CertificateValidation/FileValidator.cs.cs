/*
 * Decides whether a file is both validly signed and signed with one of a fixed set of
 * certificates. GetTrustStatus first has Windows verify the embedded Authenticode signature
 * through the WinVerifyTrust P/Invoke, with revocation checks and UI turned off. Only when that
 * call returns 0 does it compare the signer certificate's thumbprint against the list from
 * GetValidThumprints. GetChainInfo is a separate reporting path that builds the whole chain and
 * lists every element. The nested structs reproduce the native WINTRUST_DATA and
 * WINTRUST_FILE_INFO layouts and own the unmanaged memory handed to the native call.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Linq;

namespace Evritra.CertificateValidation
{
    public sealed class FileValidator
    {

        /// <summary>
        /// Bound by full path to the System32 copy, so the DLL search path plays no part. It
        /// returns 0 when the file is trusted and a nonzero code otherwise, which the string
        /// overload maps to WinVerifyTrustFailed.
        /// </summary>
        [DllImport("C:\\Windows\\system32\\Wintrust.dll", PreserveSig = true, SetLastError = false)]
        private static extern uint WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWinTrustData);

        /// <summary>
        /// Reports on a file whose signer subject contains EVRITRA: one line with the path, then
        /// one tab-separated thumbprint and subject line per chain element. Returns null when
        /// displayCorrectChainsAlso is false and no element is missing from the list. Missing,
        /// unsigned or otherwise-signed files also leave the flag false, so they give null, or an
        /// empty builder when displayCorrectChainsAlso is true.
        /// </summary>
        public static StringBuilder GetChainInfo(string fileName, bool displayCorrectChainsAlso)
        {
            StringBuilder chainInfo = new StringBuilder();
            var trustedThumprints = GetValidThumprints();
            // Set when any element, root included, is absent from the list; it decides whether the
            // report is kept.
            bool signedComponentChainWrong = false;
            try
            {
                if (!String.IsNullOrEmpty(fileName) && File.Exists(fileName))
                {
                    // Reads the signer certificate embedded in the file. For an unsigned file this
                    // throws, and the empty catch leaves the report empty.
                    X509Certificate fileCert = X509Certificate.CreateFromSignedFile(fileName);
                    // Case-insensitive substring test, so a subject such as CN=evritra passes and
                    // any other signer adds nothing to the report.
                    if (fileCert != null && fileCert.Subject.IndexOf("EVRITRA", 0, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        chainInfo.AppendLine(fileName);
                        X509Chain chain = new X509Chain();
                        X509Certificate2 fileCert2 = new X509Certificate2(fileCert);
                        // No revocation lookup is made. Build's bool result is not used; only the
                        // elements it produced are examined.
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        chain.Build(fileCert2);
                        foreach (var element in chain.ChainElements)
                        {
                            if (element != null && element.Certificate != null && !String.IsNullOrEmpty(element.Certificate.Thumbprint))
                            {
                                chainInfo.Append("\t");
                                chainInfo.Append(element.Certificate.Thumbprint);
                                chainInfo.Append("\t");
                                chainInfo.AppendLine(element.Certificate.Subject);
                                // FirstOrDefault returning null means no entry matched. A chain of
                                // leaf, intermediate and root fails if any one of the three
                                // thumbprints is absent.
                                if (trustedThumprints.FirstOrDefault(thumbprint => (thumbprint.Equals(element.Certificate.Thumbprint, StringComparison.InvariantCultureIgnoreCase))) == null)
                                {
                                    signedComponentChainWrong = true;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // After a caught exception the lines appended so far are kept. They are returned only
            // if a mismatch was already seen or all chains were requested.
            if (!displayCorrectChainsAlso && !signedComponentChainWrong)
            {
                chainInfo = null;
            }

            return chainInfo;
        }

        /// <summary>
        /// The thumbprint test runs only after the operating-system check passes. A valid signature
        /// from an unlisted certificate therefore yields NotEvritraCertificate, while an unsigned
        /// or altered file yields WinVerifyTrustFailed. An exception from either stage leaves
        /// UntrustedFile.
        /// </summary>
        public static TrustStatus GetTrustStatus(string fileName)
        {
            TrustStatus trustStatus = TrustStatus.UntrustedFile;

            try
            {
                if (!String.IsNullOrEmpty(fileName))
                {
                    if (File.Exists(fileName))
                    {
                        trustStatus = WinVerifyTrust(fileName);
                        if (trustStatus == TrustStatus.FileTrusted)
                        {
                            trustStatus = EvritraCertificateStatus(fileName);
                        }
                    }
                    else
                    {
                        trustStatus = TrustStatus.FileNotFound;
                    }
                }
                else
                {
                    trustStatus = TrustStatus.InValidFilenamePassed;
                }
            }
            catch
            {
            }
            return trustStatus;
        }

        #region Private methods

        /// <summary>
        /// Copies the action GUID and a WINTRUST_DATA describing the file into HGlobal blocks and
        /// passes their addresses to the native call. The blocks stay allocated until the using
        /// scope closes after the call, and only a result of 0 maps to FileTrusted.
        /// </summary>
        private static TrustStatus WinVerifyTrust(string fileName)
        {
            TrustStatus trustStatus = TrustStatus.WinVerifyTrustFailed;
            Guid policyGuid = new Guid(WINTRUST_ACTION_GENERIC_VERIFY_V2);
            uint result = 0;

            // Guid.Empty leaves pgKnownSubject zero, so the native side works out the file's
            // subject type itself.
            using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
            using (UnmanagedPointer pGuid = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))), AllocMethod.HGlobal))
            using (UnmanagedPointer pData = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
            {
                // The constructor copies the file info into a block of its own, and pInfoStruct
                // carries that address to the native call.
                WINTRUST_DATA data = new WINTRUST_DATA(fileInfo);
                IntPtr pGuidStructure = pGuid;
                IntPtr pDataStructure = pData;

                Marshal.StructureToPtr(policyGuid, pGuidStructure, true);
                Marshal.StructureToPtr(data, pDataStructure, true);

                // The three IntPtr arguments select the extern overload. IntPtr.Zero means no
                // parent window, and NoUI in the data keeps verification from showing dialogs.
                result = WinVerifyTrust(IntPtr.Zero, pGuidStructure, pDataStructure);

                if (result == 0)
                {
                    trustStatus = TrustStatus.FileTrusted;
                }
            }

            return trustStatus;
        }

        
        /// <summary>
        /// Builds a new list on every call. Lookups compare ignoring case, so an entry listed twice
        /// or written in either letter case gives the same result.
        /// </summary>
        private static List<string> GetValidThumprints()
        {
            var evritraValidCertThumbprintsList = new List<string>
            {
                    "007790f6561dad89b0bcd85585762495e358f8a5", "01E88C4B67D0A17C8199DAAAFBB6E4D1C9AE078F", "037F4C3417A255E0D2DC49A2B6AB8F73AAC70566", "087c2825882a917093e485ec0d400c52c4ff7c7a", "0D3503BA760D79208664EB242790D908CAD94D70", "0d78c8e935f04e9aaf4b3b483e1dfa60ce5c4602", "12d4872bc3ef019e7e0b6f132480ae29db5b1ca3",
                    "14e9eee313c7c696fda60c03ac1e8615fbcdc1b3", "194BCC554216F9E514A8C76DF4406CA01C95E6AB", "197a4aebdb25f0170079bb8c73cb2d655e0018a4", "29F99406A394B3F570863BA709DBD629681019BE", "2cdac5a156aaeaf328a09a944e130e4c1870e6b4", "48e024a64dd2dd7c3a121bc03b0192d0724c148f",
                    "3103B8559B1F54F992E93E7E5E7F8669DD872193", "32F30882622B87CF8856C63DB873DF0853B4DD27", "48E024A64DD2DD7C3A121BC03B0192D0724C148F", "495847a93187cfb8c71f840cb7b41497ad95c64f", "4EA167AFF233D55252BA00E88FF9686001F76C9C", "4eb6d578499b1ccf5f581ead56be3d9b6744a5e5",
                    "4ED906C8DD5648052FB2194F405506B84E9255D7", "4FAC44FB51C81ADEA5EA87413657984F5D127598", "52495394309dd6ed3e41b562abbcc33888a69c9e", "57618828FC5D838BEFC832DD5144337A35AE7421", "5c52cfda009e757a2a096f8c9dcb8f214aff794a", "58455389CF1D0CD6A08E3CE216F65ADFF7A86408",
                    "5ea07bca7948aa8f74875f67f8a67d76cd91a3e9", "630105053d531f3f61e8f36dd7e22ca872d469e0", "742C3192E607E424EB4549542BE1BBC53E6174E2", "7FB04AAAF7A289857356AE1CD5F8FE20AA9881A8", "885926FD4E17BFD8FD3A9105AAC30D532D0CFDCB", "8FBE4D070EF8AB1BCCAF2A9D5CCAE7282A2C66B3",
                    "9549B6A6CC9AD86789710820F5C82CFA6CA70D32", "9DC2D09D1C34A7DBB52FD459F06B6DAC949F5385", "a1db6393916f17e4185509400415c70240b0ae6b", "B105D14DC20BD133C6F6B1A2C98545FFC80DB63F", "bec66acc61a3e0fd22f70be1da74302ef42b3e84",
                    "bfa5731783161121244034554512adae0aeedcc0", "c818bcdc5fa50807ddc42480adf5c1c1189c75e2", "D566EA75A379B6006AA1D102E9A81A42C9384FAC", "D8FD5454A7201930810FF3E1458884037DB2DF89", "E8DB74E5FC68E47EF02EB8F575ECC9EEF255515E", "fb18d839a78c599c965681fab70c2b044ef7a3f5",
                    "52495394309dd6ed3e41b562abbcc33888a69c9e", "a28b821a1d3faecd8f351b6466e050ed10a5ae1a", "2b39235d7e7c18ace9595fdc2cc3b37f3ed0b74e"
            };
            return evritraValidCertThumbprintsList;
        }
        /// <summary>
        /// Checks only the signer's own certificate, not the chain that GetChainInfo walks. The
        /// local trustStatus starts at FileTrusted and each failing branch lowers it. It reaches
        /// fileStatus only after all branches finish, so any exception returns UntrustedFile.
        /// </summary>
        private static TrustStatus EvritraCertificateStatus(string fileName)
        {
            TrustStatus fileStatus = TrustStatus.UntrustedFile;
            try
            {
                TrustStatus trustStatus = TrustStatus.FileTrusted;
                var evritraValidCertThumbprintsList = GetValidThumprints();
                if (!String.IsNullOrEmpty(fileName))
                {
                    if (File.Exists(fileName))
                    {
                        X509Certificate fileCert = X509Certificate.CreateFromSignedFile(fileName);
                        if (fileCert != null)
                        {
                            X509Certificate2 fileCert2 = new X509Certificate2(fileCert);
                            // An empty thumbprint skips the list test and leaves the result
                            // FileTrusted.
                            if (!String.IsNullOrEmpty(fileCert2.Thumbprint))
                            {
                                if (evritraValidCertThumbprintsList.FirstOrDefault(thumbprint => (thumbprint.Equals(fileCert2.Thumbprint, StringComparison.InvariantCultureIgnoreCase))) == null)
                                {
                                    trustStatus = TrustStatus.NotEvritraCertificate;
                                }                           
                            }
                        }
                        else
                        {
                            trustStatus = TrustStatus.FileNotSigned;
                        }
                    }
                    else
                    {
                        trustStatus = TrustStatus.FileNotFound;
                    }
                }
                else
                {
                    trustStatus = TrustStatus.InValidFilenamePassed;
                }

                fileStatus = trustStatus;
            }
            catch
            {
            }
            return fileStatus;
        }
        #endregion
        #region Win Trust Error Codes

        /// <summary>
        /// Only FileTrusted means success; callers compare against it directly.
        /// </summary>
        public enum TrustStatus
        {
            FileTrusted,
            NotEvritraCertificate,
            FileNotFound,
            InValidFilenamePassed,
            CertificateContentsInvalid,
            FileNotSigned,
            WinVerifyTrustFailed,
            UntrustedFile
        }

        #endregion

        #region Assembly Trust Provider constants

        // Assembly Trust Provider Action Ids
        private const string WINTRUST_ACTION_GENERIC_VERIFY_V2 = "{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}";

        #endregion

        internal enum AllocMethod
        {
            HGlobal,
            CoTaskMem
        };

        private enum RevocationCheckFlags
        {
            None = 0x00000000,
            WholeChain = 0x00000001,
        }
        /// <summary>
        /// Ignore asks for a one-shot check that keeps no state, so no closing call follows.
        /// </summary>
        private enum StateAction
        {
            Ignore = 0x00000000,
            Verify = 0x00000001,
            Close = 0x00000002,
            AutoCache = 0x00000003,
            AutoCacheFlush = 0x00000004,
        }
        private enum TrustProviderFlags
        {
            UseIE4Trust = 0x00000001,
            NoIE4Chain = 0x00000002,
            NoPolicyUsage = 0x00000004,
            RevocationCheckNone = 0x00000010,
            RevocationCheckEndCert = 0x00000020,
            RevocationCheckChain = 0x00000040,
            RecovationCheckChainExcludeRoot = 0x00000080,
            Safer = 0x00000100,
            HashOnly = 0x00000200,
            UseDefaultOSVerCheck = 0x00000400,
            LifetimeSigning = 0x00000800
        }

        /// <summary>
        /// NoUI is the value used, so verification never prompts.
        /// </summary>
        private enum UiChoice
        {
            All = 1,
            NoUI = 2,
            NoBad = 3,
            NoGood = 4
        }

        /// <summary>
        /// File tells the native side that pInfoStruct points to a WINTRUST_FILE_INFO.
        /// </summary>
        private enum UnionChoice
        {
            File = 1,
            Catalog = 2,
            Blob = 3,
            Signer = 4,
            Cert = 5
        }

        private enum UIContext
        {
            Execute = 0,
            Install = 1
        };



        /// <summary>
        /// Fields are declared in native order under the default sequential layout; reordering or
        /// retyping them changes what the native call reads.
        /// </summary>
        internal struct WINTRUST_DATA : IDisposable
        {
            public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
            {
                // The marshalled size, which the native side uses to know how much of the
                // structure is present.
                this.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));

                // Owned by this struct until Dispose. fDeleteOld is false because the fresh block
                // holds nothing to release.
                pInfoStruct = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                Marshal.StructureToPtr(fileInfo, pInfoStruct, false);
                this.dwUnionChoice = UnionChoice.File;

                pPolicyCallbackData = IntPtr.Zero;
                pSIPCallbackData = IntPtr.Zero;
                this.dwUIChoice = UiChoice.NoUI;
                // Revocation is turned off here and again in dwProvFlags, matching the NoCheck
                // policy in GetChainInfo.
                this.fdwRevocationChecks = RevocationCheckFlags.None;
                this.dwStateAction = StateAction.Ignore;
                this.hWVTStateData = IntPtr.Zero;
                pwszURLReference = IntPtr.Zero;
                this.dwProvFlags = TrustProviderFlags.RevocationCheckNone;
                this.dwUIContext = UIContext.Execute;
            }

            private uint cbStruct;
            private IntPtr pPolicyCallbackData;
            private IntPtr pSIPCallbackData;
            private UiChoice dwUIChoice;
            private RevocationCheckFlags fdwRevocationChecks;
            private UnionChoice dwUnionChoice;
            private IntPtr pInfoStruct;
            private StateAction dwStateAction;
            private IntPtr hWVTStateData;
            private IntPtr pwszURLReference;
            private TrustProviderFlags dwProvFlags;
            private UIContext dwUIContext;

            public void Dispose()
            {
                Dispose(true);
            }

            /// <summary>
            /// DestroyStructure frees the unmanaged path string that StructureToPtr allocated for
            /// the LPTStr field. It reads that pointer from the block, so it has to run before
            /// FreeHGlobal releases the block.
            /// </summary>
            private void Dispose(bool disposing)
            {
                if (dwUnionChoice == UnionChoice.File)
                {
                    WINTRUST_FILE_INFO info = new WINTRUST_FILE_INFO();
                    Marshal.PtrToStructure(pInfoStruct, (object)info);
                    info.Dispose();
                    Marshal.DestroyStructure(pInfoStruct, typeof(WINTRUST_FILE_INFO));
                }

                Marshal.FreeHGlobal(pInfoStruct);
            }
        };

        /// <summary>
        /// Owns one unmanaged block and frees it with the call that matches its AllocMethod, either
        /// on Dispose or, if never disposed, from the finalizer.
        /// </summary>
        internal sealed class UnmanagedPointer : IDisposable
        {
            private AllocMethod m_meth;
            private IntPtr m_ptr;
            internal UnmanagedPointer(IntPtr ptr, AllocMethod method)
            {
                m_meth = method;
                m_ptr = ptr;
            }
            ~UnmanagedPointer()
            {
                Dispose(false);
            }

            private void Dispose(bool disposing)
            {
                // Zeroing the pointer after the free makes any later Dispose or finalizer pass do
                // nothing.
                if (m_ptr != IntPtr.Zero)
                {
                    if (m_meth == AllocMethod.HGlobal)
                    {
                        Marshal.FreeHGlobal(m_ptr);
                    }
                    else if (m_meth == AllocMethod.CoTaskMem)
                    {
                        Marshal.FreeCoTaskMem(m_ptr);
                    }
                    m_ptr = IntPtr.Zero;
                }
                if (disposing)
                {
                    GC.SuppressFinalize(this);
                }
            }
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Converts wherever an IntPtr is expected; after disposal it yields IntPtr.Zero.
            /// </summary>
            public static implicit operator IntPtr(UnmanagedPointer ptr)
            {
                return ptr.m_ptr;
            }

        }

        internal struct WINTRUST_FILE_INFO : IDisposable
        {
            public WINTRUST_FILE_INFO(string fileName, Guid subject)
            {
                this.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));

                // Marshalled as a platform string, so each unmanaged copy gets its own string
                // block, which DestroyStructure must free.
                pcwszFilePath = fileName;

                // The GUID block is allocated only for a non-empty subject and is freed by
                // Dispose.
                if (subject != Guid.Empty)
                {
                    pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                    Marshal.StructureToPtr(subject, pgKnownSubject, true);
                }
                else
                {
                    pgKnownSubject = IntPtr.Zero;
                }

                // No open handle is given, so the native side opens the file by path.
                hFile = IntPtr.Zero;
            }

            private uint cbStruct;
            [MarshalAs(UnmanagedType.LPTStr)]
            private string pcwszFilePath;
            private IntPtr hFile;
            private IntPtr pgKnownSubject;
            public void Dispose()
            {
                Dispose(true);
            }

            private void Dispose(bool disposing)
            {
                if (pgKnownSubject != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(this.pgKnownSubject, typeof(Guid));
                    Marshal.FreeHGlobal(this.pgKnownSubject);
                }
            }
        };
    }
}
