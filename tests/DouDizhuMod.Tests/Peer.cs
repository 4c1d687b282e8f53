/*
 * Starts a second runner under dotnet, writes text commands to its standard input and queues its
 * output lines from a background event. Look sends commands plus look, then drains queued lines
 * until one starting with "mech: ", which ends that answer. Dispose sends quit and kills the
 * process if it hasn't exited within five seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace DouDizhuMod.Tests
{
    /// <summary>A second runner in its own process, typed to through its standard input.</summary>
    internal sealed class Peer : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Lines from earlier commands stay queued, so the next Look returns them too.
        /// </summary>
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public Peer(params string[] commands)
        {
            var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Runner.dll") + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
                StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Directory.GetCurrentDirectory()
            };
            _process = Process.Start(info);
            // A null Data marks the end of the stream, so it is not queued.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            Send(commands);
        }

        /// <summary>
        /// Port 0 makes the system pick an unused loopback port; it is freed before returning, so
        /// another process could take it first.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Send(params string[] commands)
        {
            foreach (string c in commands) _process.StandardInput.WriteLine(c);
            _process.StandardInput.Flush();
        }

        /// <summary>Runs the commands, then `look`; returns all it printed up to the end of the look.</summary>
        public string Look(params string[] commands)
        {
            Send(commands);
            Send("look");
            var sb = new StringBuilder();
            string line;
            // Each line waits up to 60 seconds, so a silent peer fails the test instead of
            // hanging.
            while (_lines.TryTake(out line, 60000))
            {
                sb.AppendLine(line);
                if (line.StartsWith("mech: ")) return sb.ToString();
            }
            throw new Xunit.Sdk.XunitException("the peer runner did not answer: " + sb);
        }

        public void Dispose()
        {
            try { Send("quit"); if (!_process.WaitForExit(5000)) _process.Kill(); } catch (Exception) { }
            _process.Dispose();
        }
    }
}
