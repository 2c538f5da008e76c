using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using GenericDriver;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DriverTests
{
    // Each test starts the example host on a cleared module registry and config folder.
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// This is the folder the tests delete and whose modules.xml they read, so the tests expect
        /// the host to save there.
        /// </summary>
        protected static readonly string ConfigDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Modules.CONFIG_DIRECTORY);
        protected readonly Lines Output = new Lines();
        protected DriverHost.DriverHost Host;

        protected HostTest()
        {
            // The folder is deleted and the registry cleared before the host is built, so the new
            // host finds no earlier configuration.
            if (Directory.Exists(ConfigDirectory))
            {
                Directory.Delete(ConfigDirectory, true);
            }
            Modules.Instance.Clear();
            Host = new DriverHost.DriverHost(Output);
        }

        protected string Run(string line)
        {
            return Host.Execute(line);
        }

        // Closes the host and starts it again on an empty registry: what it shows then was saved.
        protected void Restart()
        {
            // The old host is closed first, then the registry is cleared, and only then is the new
            // host built. The new host can therefore only show what was written to disk. Output is
            // kept, so lines from before the restart still count.
            Host.Close();
            Modules.Instance.Clear();
            Host = new DriverHost.DriverHost(Output);
        }

        protected static string TempDirectory()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets a folder of
            // its own. These folders are not removed here.
            string path = Path.Combine(Path.GetTempPath(), "drivertests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        // Replaces a file in one step, as a stand-in may read it at any time.
        protected static void WriteAtOnce(string path, string text)
        {
            // The temporary file sits in the same folder as the target, so the move with overwrite
            // true swaps in the whole new content at once. A reader sees either the old content or
            // the new, never a half-written file.
            File.WriteAllText(path + ".new", text);
            File.Move(path + ".new", path, true);
        }

        protected static string RepoFile(string path)
        {
            // This walks up from the test binaries' folder until one of its ancestors contains the
            // relative path, for example the repository root for stubs/modem/modem.py.
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, path)))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, path);
        }

        protected static Process StartProcess(string file, string arguments, Lines output)
        {
            // Only standard output is redirected; the child's standard error still goes to the
            // console.
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, UseShellExecute = false };
            Process process = Process.Start(info);
            // A null Data value marks the end of the stream and is skipped. The handler is
            // attached before BeginOutputReadLine, so no line arrives without a handler.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) output.WriteLine(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        protected static void WaitUntil(Func<bool> condition)
        {
            // The condition is polled every 20 ms. After 10 seconds the Assert fails the test,
            // instead of the loop running forever.
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// This is virtual so that subclasses can first close the host here and then stop their own
        /// processes.
        /// </summary>
        public virtual void Dispose()
        {
            Host.Close();
        }
    }

    // The lines a host or a stand-in prints, to wait for.
    public class Lines : TextWriter
    {
        /// <summary>
        /// The list is both the lock and the monitor that WaitFor sleeps on.
        /// </summary>
        private readonly List<string> _lines = new List<string>();

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }

        /// <summary>
        /// Only WriteLine(string) records anything. The base TextWriter.Write(char) does nothing,
        /// so Write calls without a line end are lost.
        /// </summary>
        public override void WriteLine(string value)
        {
            lock (_lines)
            {
                _lines.Add(value);
                // PulseAll wakes every WaitFor blocked on the list, and each one then checks for
                // its own line.
                Monitor.PulseAll(_lines);
            }
        }

        public bool Contains(string line)
        {
            return Count(line) > 0;
        }

        public int Count(string line)
        {
            lock (_lines)
            {
                // Matching is exact, whole-line and ordinal, and duplicates are counted. Tests use
                // this to assert that a message arrived only once.
                return _lines.FindAll(l => l == line).Count;
            }
        }

        public void Clear()
        {
            lock (_lines)
            {
                _lines.Clear();
            }
        }

        /// <summary>
        /// Lines written before the call also satisfy the wait, which is why tests call Clear when
        /// only new lines should count. The default timeout is 15 seconds. When it runs out the
        /// method returns false rather than throwing, so negative checks can pass a short time.
        /// </summary>
        public bool WaitFor(string line, int milliseconds = 15000)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            lock (_lines)
            {
                while (!_lines.Contains(line))
                {
                    // The remaining time is recomputed after each wake-up, so repeated pulses for
                    // other lines cannot stretch the wait past the deadline.
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0)
                    {
                        return false;
                    }
                    Monitor.Wait(_lines, left);
                }
                return true;
            }
        }
    }
}
