namespace ymc.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    public class ServiceTests
    {
        private const string REFUSAL = "[Failed]VerifyResult:dptf.dll";

        /// <summary>
        /// Starts the built service the README's way. No file made here carries the maker's
        /// certificate, so the service refuses dptf.dll, idles, and stops cleanly on SIGTERM.
        /// </summary>
        [Fact]
        public async Task ServiceRefusesUnsignedDptfAndStopsOnSigterm()
        {
            string lockFile = Path.Combine(Path.GetTempPath(), "ymc-" + Guid.NewGuid() + ".lock");
            var startInfo = new ProcessStartInfo("mono-service", "--no-daemon -l:" + lockFile + " '.\\ymc.exe'")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            startInfo.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";

            using (Process service = Process.Start(startInfo))
            {
                try
                {
                    // The trace line has no line break after it, so the output is read by the
                    // character.
                    Task<string> refusal = Task.Run(() =>
                    {
                        var output = new StringBuilder();
                        int c;
                        while (!output.ToString().Contains(REFUSAL) && (c = service.StandardOutput.Read()) >= 0)
                        {
                            output.Append((char)c);
                        }
                        return output.ToString();
                    });
                    Assert.Same(refusal, await Task.WhenAny(refusal, Task.Delay(TimeSpan.FromSeconds(60))));
                    Assert.Contains(REFUSAL, await refusal);

                    // mono-service sets up its SIGTERM handler only after OnStart; a SIGTERM before
                    // that would end it outright.
                    Assert.True(SpinWait.SpinUntil(() => CatchesSigterm(service.Id), 60000), "the service did not start");
                    Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                    Assert.True(service.WaitForExit(30000), "the service did not stop on SIGTERM");
                    Assert.Equal(0, service.ExitCode);
                }
                finally
                {
                    if (!service.HasExited)
                    {
                        service.Kill();
                    }
                }
            }
        }

        /// <summary>
        /// Bit n-1 of the mask of caught signals stands for signal n, and SIGTERM is 15.
        /// </summary>
        private static bool CatchesSigterm(int pid)
        {
            string caught = File.ReadAllLines("/proc/" + pid + "/status").First(line => line.StartsWith("SigCgt:"));
            return (Convert.ToUInt64(caught.Substring("SigCgt:".Length).Trim(), 16) & (1UL << (15 - 1))) != 0;
        }
    }
}
