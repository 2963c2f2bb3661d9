/*
 * Runs one Telnet session and a strict first-in, first-out command queue. Connect opens the TCP
 * link with a timeout and starts a reader thread tied to that stream. The reader strips Telnet
 * negotiation, refuses every option, splits the text into lines, removes the echo of the last
 * command and puts each line on the responses queue. A single worker thread, started in the
 * constructor, takes queued jobs, writes each command and waits on that queue for a success or
 * failure line. The connection fields are shared between threads under sync, and every event is
 * raised on a background thread.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Concurrent;
using System.Text;

namespace Vwp19Control
{
    /// <summary>
    /// Command line session to the VWP19 over Telnet.
    ///
    /// Commands are queued and sent one at a time, because the device handles them
    /// one at a time as well. The answer is read until the device reports
    /// [Success] or [Failed]. If it never reports either one, timeoutMs elapse and
    /// Timeout is returned.
    /// </summary>
    public sealed class TelnetClient : IDisposable
    {
        /// <summary>
        /// Telnet control bytes from RFC 854: IAC starts a command, WILL through DONT (251–254) are
        /// option verbs, and SB and SE bracket a subnegotiation.
        /// </summary>
        private const byte IAC = 255, DONT = 254, DO = 253, WONT = 252, WILL = 251, SB = 250, SE = 240;

        private readonly object sync = new object();
        private readonly BlockingCollection<Job> jobs = new BlockingCollection<Job>();
        /// <summary>
        /// Reader lines are queued here for Execute; it is emptied before each send so a reply to
        /// an earlier command cannot be matched to the next one.
        /// </summary>
        private readonly BlockingCollection<string> responses = new BlockingCollection<string>();
        private readonly Thread worker;

        private TcpClient? tcp;
        private NetworkStream? stream;
        private volatile bool connected;
        /// <summary>
        /// Written by the worker thread and read by the reader thread in EmitLine to cut the
        /// command's echo from incoming lines.
        /// </summary>
        private volatile string? lastSent;
        /// <summary>
        /// Counts jobs that are queued or still running; it drops only after Execute returns, just
        /// before the done callback runs.
        /// </summary>
        private int pending;

        public event Action<string>? LineReceived;
        public event Action<string>? LineSent;
        public event Action<bool, string>? ConnectionChanged;
        public event Action<int>? PendingChanged;

        public bool IsConnected => connected;
        public string? Host { get; private set; }
        public int Port { get; private set; }

        public TelnetClient()
        {
            worker = new Thread(WorkLoop) { IsBackground = true, Name = "VWP19 command queue" };
            worker.Start();
        }

        public void Connect(string host, int port, int timeoutMs)
        {
            // The old reader is ended by closing its socket; when it finishes, it sees that stream
            // no longer matches the current one and does not disconnect the new session.
            Disconnect(null);
            var c = new TcpClient { NoDelay = true };
            var ar = c.BeginConnect(host, port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
            {
                c.Close();
                throw new TimeoutException("No answer from " + host + ":" + port + ".");
            }
            try { c.EndConnect(ar); }
            catch { c.Close(); throw; }
            var s = c.GetStream();
            lock (sync)
            {
                tcp = c;
                stream = s;
                Host = host;
                Port = port;
                connected = true;
            }
            string dropped;
            // Drops any lines left over from the previous session.
            while (responses.TryTake(out dropped)) { }
            var t = new Thread(ReadLoop) { IsBackground = true, Name = "VWP19 reader" };
            t.Start(s);
            Raise(ConnectionChanged, true, "Connected to " + host + (port == Api.TelnetPort ? "" : ":" + port));
        }

        public void Disconnect(string? reason)
        {
            bool was;
            lock (sync)
            {
                was = connected;
                connected = false;
                // Closing the socket makes the reader's blocking Read fail, which ends that reader
                // thread.
                if (tcp != null) { try { tcp.Close(); } catch { } }
                tcp = null;
                stream = null;
            }
            // The event is raised only on a real transition, so calling Disconnect while already
            // disconnected, as Connect does on a fresh client, raises nothing.
            if (was) Raise(ConnectionChanged, false, reason ?? "Disconnected");
        }

        /// <summary>Queue a command. done is called on a background thread.</summary>
        public void Enqueue(string command, Action<CommandResult, string> done)
        {
            Interlocked.Increment(ref pending);
            RaisePending();
            // Each command gets its own timeout from Api.TimeoutFor. The count is raised before
            // the job is added, so the pending count never misses a job that is already running.
            jobs.Add(new Job { Command = command.Trim(), TimeoutMs = Api.TimeoutFor(command), Done = done });
        }

        // ------------------------------------------------------------------ work

        private void WorkLoop()
        {
            foreach (var job in jobs.GetConsumingEnumerable())
            {
                CommandResult result;
                string text = "";
                try { result = Execute(job, out text); }
                catch (Exception ex) { result = CommandResult.NotConnected; text = ex.Message; }
                Interlocked.Decrement(ref pending);
                RaisePending();
                // An exception thrown by a callback is swallowed so it cannot stop the worker
                // loop.
                if (job.Done != null) { try { job.Done(result, text); } catch { } }
            }
        }

        private CommandResult Execute(Job job, out string reply)
        {
            reply = "";
            NetworkStream? s;
            lock (sync) { s = connected ? stream : null; }
            if (s == null) return CommandResult.NotConnected;

            string lost;
            while (responses.TryTake(out lost)) { }
            lastSent = job.Command;
            var data = Encoding.ASCII.GetBytes(job.Command + "\r");
            try { s.Write(data, 0, data.Length); }
            catch (Exception ex) { Disconnect("Connection lost: " + ex.Message); return CommandResult.NotConnected; }
            Raise(LineSent, job.Command);

            var deadline = DateTime.UtcNow.AddMilliseconds(job.TimeoutMs);
            while (true)
            {
                var left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0) return CommandResult.Timeout;
                if (!connected) return CommandResult.NotConnected;
                string response;
                // Waits in slices of at most 250 ms so a dropped connection is noticed between
                // slices; with a 2000 ms timeout and no reply, that is about eight waits before
                // Timeout.
                if (!responses.TryTake(out response, Math.Min(left, 250))) continue;
                // Lines with neither token, such as other output, are skipped. A line with both
                // tokens counts as Success because that check comes first.
                if (response.IndexOf(Api.SuccessToken, StringComparison.OrdinalIgnoreCase) >= 0) { reply = response; return CommandResult.Success; }
                if (response.IndexOf(Api.FailedToken, StringComparison.OrdinalIgnoreCase) >= 0) { reply = response; return CommandResult.Failed; }
            }
        }

        // ------------------------------------------------------------- reader

        private void ReadLoop(object? state)
        {
            var s = (NetworkStream)state!;
            var buffer = new byte[1024];
            var line = new StringBuilder();
            int skip = 0;            // 0 text, 1 after IAC, 2 negotiation, 3 subnegotiation, 4 IAC in subnegotiation
            byte verb = 0;
            string why = "Connection closed by the device";

            try
            {
                while (true)
                {
                    int n = s.Read(buffer, 0, buffer.Length);
                    if (n <= 0) break;
                    for (int i = 0; i < n; i++)
                    {
                        byte b = buffer[i];
                        // skip and verb survive between Read calls, so a negotiation sequence
                        // split across two reads is still decoded correctly.
                        switch (skip)
                        {
                            case 0:
                                // CR and LF each end a line; the empty line left by a CRLF pair is
                                // dropped in EmitLine.
                                if (b == IAC) skip = 1;
                                else if (b == '\r' || b == '\n') EmitLine(line);
                                else if (b >= 32 || b == '\t') line.Append((char)b);
                                break;
                            case 1:
                                // IAC IAC is an escaped data byte 255 and is kept as text.
                                if (b == IAC) { line.Append((char)IAC); skip = 0; }
                                else if (b >= WILL && b <= DONT) { verb = b; skip = 2; }
                                else if (b == SB) skip = 3;
                                else skip = 0;
                                break;
                            case 2:
                                // Every option is refused: DO is answered with WONT and WILL with
                                // DONT, while WONT and DONT get no answer.
                                if (verb == DO) SendRaw(s, new byte[] { IAC, WONT, b });
                                else if (verb == WILL) SendRaw(s, new byte[] { IAC, DONT, b });
                                skip = 0;
                                break;
                            case 3:
                                if (b == IAC) skip = 4;
                                break;
                            case 4:
                                // Only IAC SE ends a subnegotiation; any other byte after an IAC
                                // stays inside it.
                                skip = b == SE ? 0 : 3;
                                break;
                        }
                    }
                }
            }
            catch (IOException) { why = "Connection lost"; }
            catch (ObjectDisposedException) { return; }
            catch (Exception ex) { why = "Connection lost: " + ex.Message; }

            EmitLine(line);
            bool stillMine;
            // Only the reader of the current stream may disconnect; a reader whose stream was
            // replaced by a newer Connect exits quietly.
            lock (sync) { stillMine = stream == s; }
            if (stillMine) Disconnect(why);
        }

        private void EmitLine(StringBuilder line)
        {
            string text = line.ToString().Trim();
            line.Length = 0;
            var sent = lastSent;
            // Removes the device's echo of the command: with lastSent "status", the line "status
            // ok" becomes "ok", and a bare echo becomes empty and is dropped.
            if (sent != null && text.StartsWith(sent, StringComparison.OrdinalIgnoreCase))
                text = text.Substring(sent.Length).Trim();
            if (text.Length == 0) return;
            responses.Add(text);
            Raise(LineReceived, text);
        }

        private static void SendRaw(NetworkStream s, byte[] data)
        {
            try { s.Write(data, 0, data.Length); } catch { }
        }

        private void RaisePending()
        {
            var h = PendingChanged;
            if (h != null) h(Volatile.Read(ref pending));
        }

        private static void Raise(Action<string>? h, string t) { if (h != null) h(t); }
        private static void Raise(Action<bool, string>? h, bool b, string t) { if (h != null) h(b, t); }

        public void Dispose()
        {
            Disconnect(null);
            // The worker first drains the jobs still queued, which now return NotConnected, and
            // then its loop ends.
            jobs.CompleteAdding();
        }

        private sealed class Job
        {
            public string Command = "";
            public int TimeoutMs;
            public Action<CommandResult, string>? Done;
        }
    }
}
