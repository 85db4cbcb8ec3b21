// Test helper: runs the example (one game instance) as a process, writes commands to its standard
// input and reads its output.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace AdminManager.Tests
{
    /// <summary>
    /// One running example instance per object. Output and error lines are collected in arrival
    /// order, and Dispose asks the instance to quit before killing its process tree.
    /// </summary>
    public sealed class GameProcess : IDisposable
    {
        static readonly string RepoRoot = FindRoot();
        readonly Process m_process;
        readonly List<string> m_lines = new List<string>();
        public readonly string Root;
        public readonly string Name;

        GameProcess(string name, string root, string arguments)
        {
            Name = name;
            // With no root, each instance gets a fresh temp directory so saved state is never
            // shared. Passing the same root again lets a restarted host see what it saved.
            Root = root ?? Path.Combine(Path.GetTempPath(), "am-test-" + Guid.NewGuid().ToString("N"));
            // The test binaries sit in ".../<configuration>/<framework>/". Trimming the trailing
            // separator makes Parent the configuration folder, so the example built with the same
            // configuration is run.
            string config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
            string example = Path.Combine(RepoRoot, "example", "bin", config, "net10.0", "example.dll");
            var info = new ProcessStartInfo("dotnet", "\"" + example + "\" " + arguments + " --name " + name + " --root \"" + Root + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            m_process = new Process { StartInfo = info };
            // These handlers run on thread-pool threads, so every read or write of m_lines takes
            // its lock. A null Data only marks the end of the stream and is dropped.
            m_process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_lines) m_lines.Add(e.Data); };
            m_process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (m_lines) m_lines.Add("stderr: " + e.Data); };
            m_process.Start();
            // Asynchronous reading may only begin after Start, and both streams are drained so a
            // full pipe cannot stall the instance.
            m_process.BeginOutputReadLine();
            m_process.BeginErrorReadLine();
        }

        public static GameProcess Host(string name, int port, string root = null, string world = "TestWorld", string extra = "") =>
            new GameProcess(name, root, "host --port " + port + " --world " + world + " " + extra);

        public static GameProcess Join(string name, int port, string root = null, string extra = "") =>
            new GameProcess(name, root, "join 127.0.0.1:" + port + " " + extra);

        // Tests run in parallel, and a restarted host keeps its port: a port is handed out once per run,
        // so no test's client can reach another test's host.
        static readonly HashSet<int> GivenPorts = new HashSet<int>();

        public static int FreePort()
        {
            while (true)
            {
                // Port 0 lets the system pick an unused port. It is released straight away so the
                // instance can bind it.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                // A port already handed out in this run is never returned again, and the loop asks
                // for another.
                lock (GivenPorts) if (GivenPorts.Add(port)) return port;
            }
        }

        // A private static rule of the plug-in, called by reflection; its own exception is rethrown.
        public static object Rule(string name, params object[] args)
        {
            // The rule's own exception is rethrown in place of the reflection wrapper, so tests
            // can assert on its type.
            try { return typeof(Plugin).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        // Reads until what is read satisfies ok: other instances learn of a change a moment later.
        public static string Until(Func<string> read, Func<string, bool> ok, int timeoutMs = 40000)
        {
            var clock = Stopwatch.StartNew();
            // A null read counts as empty text, so ok always gets a string.
            string text = read() ?? "";
            while (!ok(text))
            {
                if (clock.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("never matched:\n" + text);
                Thread.Sleep(300);
                text = read() ?? "";
            }
            return text;
        }

        public string Output { get { lock (m_lines) return string.Join("\n", m_lines); } }
        /// <summary>
        /// The number of lines seen so far. Passing it as `from` ignores everything printed before
        /// the mark.
        /// </summary>
        public int Mark { get { lock (m_lines) return m_lines.Count; } }

        public void Send(params string[] lines)
        {
            foreach (string line in lines) m_process.StandardInput.WriteLine(line);
            m_process.StandardInput.Flush();
        }

        public bool Saw(string text, int from = 0) { lock (m_lines) return m_lines.Skip(from).Any(l => l.Contains(text)); }

        // Waits for a line with the text, printed after the mark.
        public string WaitFor(string text, int from = 0, int timeoutMs = 40000)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < timeoutMs)
            {
                // Each pass rescans from `from`, so a line that arrived before the call still
                // matches.
                lock (m_lines)
                    for (int i = from; i < m_lines.Count; i++) if (m_lines[i].Contains(text)) return m_lines[i];
                // An exited instance prints nothing more, so waiting stops early and the timeout
                // report carries its output.
                if (m_process.HasExited) break;
                Thread.Sleep(50);
            }
            throw new TimeoutException(Name + ": no \"" + text + "\" in output:\n" + Output);
        }

        // Runs `wait TEXT` in the instance: text printed after the last command, or drawn.
        public void Await(string text, int timeoutMs = 30000)
        {
            int mark = Mark;
            Send("wait " + text);
            // Other lines can contain "wait", such as echoes or unrelated text. The extra 5 s lets
            // the instance's own timeout report arrive before this one fires.
            string line = WaitFor("wait", mark, timeoutMs + 5000);
            // The mark moves forward one line at a time until a line starting with a result prefix
            // is reached. Earlier matches are passed over.
            while (!line.StartsWith("waited: ") && !line.StartsWith("wait timed out")) { mark++; line = WaitFor("wait", mark, timeoutMs + 5000); }
            if (line.StartsWith("wait timed out")) throw new TimeoutException(Name + ": " + line + "\n" + Output);
        }

        string Block(string command, string header)
        {
            int mark = Mark;
            Send(command);
            WaitFor(header, mark);
            int start;
            // The block starts at the first header printed after the command. The end marker is
            // searched only from there, so an earlier block's end is never used.
            lock (m_lines) start = m_lines.FindIndex(mark, l => l.Contains(header));
            WaitFor("=== end ===", start);
            lock (m_lines)
            {
                int end = m_lines.FindIndex(start, l => l == "=== end ===");
                return string.Join("\n", m_lines.Skip(start + 1).Take(end - start - 1));
            }
        }

        public string Screen() => Block("screen", "=== screen ===");
        public string World() => Block("world", "=== world ===");

        // The line of the world report about a player ("player NAME ...").
        public string PlayerLine(string player) => World().Split('\n').FirstOrDefault(l => l.StartsWith("player " + player + " ") || l.StartsWith("player " + player + "("));

        public void Dispose()
        {
            // The instance gets 3 s to quit on its own. Exceptions are ignored because it may exit
            // between the check and the call.
            try { if (!m_process.HasExited) { Send("quit"); m_process.WaitForExit(3000); } } catch (Exception) { }
            // Kill(true) also ends child processes.
            try { if (!m_process.HasExited) m_process.Kill(true); } catch (Exception) { }
            m_process.Dispose();
        }

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "AdminManager.slnx"))) dir = dir.Parent;
            // The search walks up from the test binaries to the directory holding the solution
            // file, or throws if none exists.
            return dir?.FullName ?? throw new InvalidOperationException("Repository root not found.");
        }
    }
}
