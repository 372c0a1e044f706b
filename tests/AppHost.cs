using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    // Starts a program's apphost from the test output folder in a working folder, as a user would.
    sealed class AppHost : IDisposable
    {
        public readonly Process Process;
        private readonly StringBuilder output = new StringBuilder();

        public AppHost(string name, string workDir, IDictionary<string, string> env, params string[] args)
        {
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, name))
            {
                WorkingDirectory = workDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            foreach (var pair in env)
                info.Environment[pair.Key] = pair.Value;
            Process = new Process { StartInfo = info };
            Process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            Process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            Process.Start();
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public static string NewWorkDir()
        {
            return Directory.CreateTempSubdirectory("apphost").FullName;
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.Elapsed.TotalSeconds > seconds)
                    throw new TimeoutException("Waited in vain for " + what);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            if (!Process.HasExited)
            {
                Process.Kill(true);
                Process.WaitForExit();
            }
        }
    }

    // A small HTTP/1.1 listener on 127.0.0.1 that answers each request with what the handler returns.
    sealed class Listener : IDisposable
    {
        private readonly TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Requests = new List<string>();

        public Listener(Func<string, byte[]> handler)
        {
            tcp.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = tcp.AcceptTcpClient())
                        using (NetworkStream stream = client.GetStream())
                        {
                            var head = new StringBuilder();
                            while (!head.ToString().EndsWith("\r\n\r\n"))
                            {
                                int b = stream.ReadByte();
                                if (b < 0) break;
                                head.Append((char)b);
                            }
                            lock (Requests) Requests.Add(head.ToString());
                            byte[] response = handler(head.ToString());
                            stream.Write(response, 0, response.Length);
                        }
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public string Url
        {
            get { return "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port + "/"; }
        }

        public int Count(string text)
        {
            lock (Requests) return Requests.FindAll(r => r.Contains(text)).Count;
        }

        public static byte[] Response(string status, byte[] body, string headers = "")
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length
                + "\r\nConnection: close\r\n" + headers + "\r\n");
            byte[] all = new byte[head.Length + body.Length];
            head.CopyTo(all, 0);
            body.CopyTo(all, head.Length);
            return all;
        }

        public void Dispose()
        {
            tcp.Stop();
        }
    }
}
