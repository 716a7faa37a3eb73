using System.Diagnostics;

namespace Softphone.Tests
{
    /// <summary>
    /// sipp (Debian's sip-tester) as the far end on 127.0.0.1:5060, running one call of a scenario
    /// built from the fragments in sipp/. The scenario passes when sipp exits with 0.
    /// </summary>
    internal sealed class Sipp : IDisposable
    {
        private readonly Process _process;
        private readonly string _scenarioPath;

        private Sipp(Process process, string scenarioPath)
        {
            _process = process;
            _scenarioPath = scenarioPath;
        }

        public static Sipp Start(params string[] fragments)
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "sipp");
            var scenarioPath = Path.Combine(Path.GetTempPath(), $"softphone-{Guid.NewGuid():N}.xml");
            File.WriteAllText(scenarioPath,
                "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>\n<scenario name=\"softphone\">\n" +
                string.Concat(fragments.Select(f => File.ReadAllText(Path.Combine(folder, f + ".xml")))) +
                "</scenario>\n");

            // sipp's screen goes to /dev/null: reading it through a pipe would hold a thread-pool
            // thread that SipManager's tasks need.
            var info = new ProcessStartInfo("sh") { RedirectStandardError = true, UseShellExecute = false };
            foreach (var arg in new[] { "-c", "exec sipp \"$@\" > /dev/null", "sipp", "-sf", scenarioPath, "-i", "127.0.0.1", "-p", "5060",
                "-m", "1", "-nostdin", "-timeout", "20s", "-timeout_error" })
            {
                info.ArgumentList.Add(arg);
            }

            var process = Process.Start(info)!;
            var sipp = new Sipp(process, scenarioPath);
            sipp.WaitUntilListening();
            return sipp;
        }

        /// <summary>
        /// Waits until a socket is bound to local port 5060 (0x13C4 in /proc/net/udp).
        /// </summary>
        private void WaitUntilListening()
        {
            var bound = SpinWait.SpinUntil(() => _process.HasExited || File.ReadLines("/proc/net/udp").Skip(1)
                .Any(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1].EndsWith(":13C4")), 10000);
            if (!bound || _process.HasExited)
            {
                throw new InvalidOperationException("sipp no llegó a escuchar en 127.0.0.1:5060: " + _process.StandardError.ReadToEnd());
            }
        }

        /// <summary>
        /// Waits for the scenario to end and fails the test unless sipp passed it.
        /// </summary>
        public void AssertPassed()
        {
            Assert.True(_process.WaitForExit(25000), "sipp no terminó el escenario");
            Assert.True(_process.ExitCode == 0, $"sipp falló (código {_process.ExitCode}): {_process.StandardError.ReadToEnd()}");
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }

            _process.Dispose();
            File.Delete(_scenarioPath);
        }
    }
}
