/*
 * Checks FileValidator against files built at run time. A fixture copies an assembly, signs the
 * copy with a fresh self-signed certificate using the openssl and osslsigncode tools, and records
 * that certificate's SHA-1 thumbprint. xUnit creates the fixture once for the test class and
 * disposes of it afterwards, which deletes its folder. One test expects each input, from an empty
 * name to the signed copy, to get its own refusal status. The other expects the chain info for the
 * signed copy to name the file, thumbprint and subject under either display setting, and expects
 * null for the unsigned copy.
 */
namespace ymc.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Evritra.CertificateValidation;
    using Windows7.Sensors;
    using Xunit;
    using TrustStatus = Evritra.CertificateValidation.FileValidator.TrustStatus;

    /// <summary>
    /// An unsigned copy of a built assembly, and a copy signed with a self-signed certificate
    /// whose subject holds "Evritra"; no certificate made here is in FileValidator's list.
    /// </summary>
    public sealed class SignedFiles : IDisposable
    {
        /// <summary>
        /// A new GUID for each fixture keeps runs apart, so File.Copy and the tools never meet
        /// files left by an earlier run.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ymc-signed-" + Guid.NewGuid());
        public readonly string Unsigned;
        public readonly string Signed;
        public readonly string Thumbprint;

        public SignedFiles()
        {
            Directory.CreateDirectory(Folder);
            Unsigned = Path.Combine(Folder, "unsigned.dll");
            Signed = Path.Combine(Folder, "signed.dll");
            File.Copy(typeof(Sensor).Assembly.Location, Unsigned);
            // Both tools get relative file names, which resolve against Folder through Run's
            // WorkingDirectory. With -nodes the key has no passphrase, so osslsigncode can read it
            // without a prompt.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=Evritra-Test-Signer -keyout key.pem -out cert.pem");
            Run("osslsigncode", "sign -certs cert.pem -key key.pem -in unsigned.dll -out signed.dll");
            // "SHA1 Fingerprint=AB:CD:..." becomes "ABCD...".
            Thumbprint = Run("openssl", "x509 -in cert.pem -noout -fingerprint -sha1").Split('=')[1].Replace(":", "").Trim();
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        private string Run(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(startInfo))
            {
                // Output is read to the end before WaitForExit so that a full stdout pipe cannot
                // stall the child. A nonzero exit code fails the fixture and with it every test in
                // the class.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }
    }

    public class FileValidatorTests : IClassFixture<SignedFiles>
    {
        private readonly SignedFiles m_files;

        public FileValidatorTests(SignedFiles files)
        {
            m_files = files;
        }

        [Fact]
        public void GetTrustStatusRefusesEveryFileMadeHere()
        {
            Assert.Equal(TrustStatus.InValidFilenamePassed, FileValidator.GetTrustStatus(""));
            Assert.Equal(TrustStatus.FileNotFound, FileValidator.GetTrustStatus(Path.Combine(m_files.Folder, "missing.dll")));
            Assert.Equal(TrustStatus.WinVerifyTrustFailed, FileValidator.GetTrustStatus(m_files.Unsigned));
            Assert.Equal(TrustStatus.NotEvritraCertificate, FileValidator.GetTrustStatus(m_files.Signed));
        }

        [Fact]
        public void GetChainInfoListsTheSignerOfASignedFileOnly()
        {
            foreach (bool displayCorrectChainsAlso in new[] { false, true })
            {
                string chainInfo = FileValidator.GetChainInfo(m_files.Signed, displayCorrectChainsAlso).ToString();
                Assert.Contains(m_files.Signed, chainInfo);
                Assert.Contains(m_files.Thumbprint, chainInfo);
                Assert.Contains("CN=Evritra-Test-Signer", chainInfo);
            }
            Assert.Null(FileValidator.GetChainInfo(m_files.Unsigned, false));
        }
    }
}
