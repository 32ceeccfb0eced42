/*
 * Runs the HomeSeer and ITunes.exe programs as Mono child processes and lets tests drive and watch
 * them. StandIn starts one process, gathers its stdout and stderr into one locked list, writes
 * commands to its stdin and polls the list for text. Rig builds a temp folder with an ini, starts
 * ITunes.exe when asked and then HomeSeer. It also wraps HomeSeer's list and press commands and
 * its web pages. Callers read Count before an action and pass it to WaitFor, so only newer lines
 * match. Dispose kills the processes and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The stand-ins share one private network, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HSPI_ITUNES_DAAP.Tests
{
    /// <summary>
    /// A stand-in program run under Mono, its output gathered line by line.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        private readonly Process m_process;
        /// <summary>
        /// Both output streams land here in arrival order from the process's reader threads, so
        /// every access locks the list.
        /// </summary>
        private readonly List<string> m_lines = new List<string>();

        public StandIn(string exe, string args, string dir)
        {
            // Runs exe from the test output folder under mono with the given arguments.
            // Redirecting the streams needs UseShellExecute false.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            m_process = Process.Start(start);
            // A null Data marks the end of a stream and is not stored.
            DataReceivedEventHandler gather = (o, e) => { if (e.Data != null) { lock (m_lines) { m_lines.Add(e.Data); } } };
            m_process.OutputDataReceived += gather;
            m_process.ErrorDataReceived += gather;
            // Asynchronous reads start only after both handlers are attached.
            m_process.BeginOutputReadLine();
            m_process.BeginErrorReadLine();
        }

        public int Count
        {
            get { lock (m_lines) { return m_lines.Count; } }
        }

        public List<string> Lines(int from = 0)
        {
            // Copies the lines under the lock, so callers can search them while more arrive.
            lock (m_lines) { return m_lines.Skip(from).ToList(); }
        }

        public void Send(string line)
        {
            m_process.StandardInput.WriteLine(line);
            // Flushed at once so the process reads the command without waiting for a buffer to
            // fill.
            m_process.StandardInput.Flush();
        }

        /// <summary>
        /// The first line from index 'from' on that contains the text; fails after 30 seconds.
        /// </summary>
        public string WaitFor(string text, int from = 0)
        {
            // Polls every 100 ms. On timeout, the error lists all output, not just the lines from
            // 'from' on.
            for (var deadline = DateTime.Now.AddSeconds(30); DateTime.Now < deadline; Thread.Sleep(100))
            {
                var line = Lines(from).FirstOrDefault(l => l.Contains(text));
                if (line != null)
                {
                    return line;
                }
            }
            throw new TimeoutException("No \"" + text + "\" in:\n" + string.Join("\n", Lines()));
        }

        public void Dispose()
        {
            // A process that has already exited is left alone; otherwise it is killed and awaited.
            if (!m_process.HasExited)
            {
                m_process.Kill();
                m_process.WaitForExit();
            }
        }
    }

    /// <summary>
    /// The plug-in started in the stand-in HomeSeer (in a folder of its own), with the stand-in
    /// iTunes on 127.0.0.1.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        /// <summary>
        /// A new folder for each Rig, so tests don't share inis, covers or logs.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "hspi-test-" + Guid.NewGuid().ToString("N"));
        public readonly int ITunesPort = FreePort();
        public readonly int WebPort = FreePort();
        public StandIn ITunes;
        public StandIn HomeSeer;

        /// <summary>
        /// Writes the ini (the host only when given), starts the stand-in iTunes when asked, then
        /// the plug-in.
        /// </summary>
        public Rig(string host = "127.0.0.1", bool startITunes = true, string instance = "", string ini = "iTunesDAAP.ini", string extra = "")
        {
            Directory.CreateDirectory(Path.Combine(Dir, "Config"));
            // Writes host under [DAAP_SERVER] along with the port ITunes.exe uses, then oss=false
            // under [GENERAL], then the extra text. An empty host writes "host=" with nothing
            // after it.
            File.WriteAllText(Path.Combine(Dir, "Config", ini), "[DAAP_SERVER]\nhost=" + host + "\nport=" + ITunesPort + "\n[GENERAL]\noss=false\n" + extra);
            // ITunes.exe starts first, so it already answers when the plug-in starts.
            if (startITunes)
            {
                ITunes = StartITunes("iTunes", "127.0.0.1", ITunesPort);
            }
            // HomeSeer gets the quoted instance name, which may be empty, and the web port. It
            // runs in Dir and is ready once it prints "Web server".
            HomeSeer = new StandIn("HomeSeer.exe", "\"" + instance + "\" " + WebPort, Dir);
            HomeSeer.WaitFor("Web server");
        }

        public StandIn StartITunes(string name, string address, int port)
        {
            var iTunes = new StandIn("ITunes.exe", "--name " + name + " --address " + address + " --port " + port, Dir);
            // Waiting for "Announced" means the port answers and the mDNS announcement has gone
            // out.
            iTunes.WaitFor("Announced");
            return iTunes;
        }

        /// <summary>
        /// The devices as the stand-in lists them, by name: ref, name, value, string, controls.
        /// </summary>
        public Dictionary<string, string[]> Devices()
        {
            var from = HomeSeer.Count;
            HomeSeer.Send("list");
            HomeSeer.WaitFor("listed", from);
            // Each "device " line after the count is split on " | " and keyed by its second field,
            // the name. Two devices with the same name would make ToDictionary throw.
            return HomeSeer.Lines(from).Where(l => l.StartsWith("device ")).Select(l => l.Substring(7).Split(new[] { " | " }, StringSplitOptions.None)).ToDictionary(d => d[1]);
        }

        /// <summary>
        /// Waits until the device's field (2 value, 3 string) holds the text.
        /// </summary>
        public void WaitDevice(string name, int field, string text)
        {
            string[] device = null;
            // Lists every 300 ms for up to 20 seconds. A name that isn't listed throws
            // KeyNotFoundException at once.
            for (var deadline = DateTime.Now.AddSeconds(20); DateTime.Now < deadline; Thread.Sleep(300))
            {
                device = Devices()[name];
                if (device[field] == text)
                {
                    return;
                }
            }
            // Reached only after the deadline, to report the last value seen against the expected
            // one.
            Assert.Equal(text, device[field]);
        }

        public void Press(string device, string label)
        {
            var from = HomeSeer.Count;
            // HomeSeer takes the device's ref (field 0), followed by the control label.
            HomeSeer.Send("press " + Devices()[device][0] + " " + label);
            HomeSeer.WaitFor("pressed", from);
        }

        public string Page(string page, string form = null)
        {
            using (var web = new WebClient())
            {
                var url = "http://127.0.0.1:" + WebPort + "/" + page;
                web.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // With form data the page is POSTed as a url-encoded form; otherwise it is fetched
                // with GET.
                return form == null ? web.DownloadString(url) : web.UploadString(url, form);
            }
        }

        public static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port, which is read back before the
            // listener closes.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // HomeSeer stops first, then ITunes, which is null when this Rig didn't start one. The
            // folder is deleted last.
            HomeSeer.Dispose();
            ITunes?.Dispose();
            Directory.Delete(Dir, true);
        }
    }
}
