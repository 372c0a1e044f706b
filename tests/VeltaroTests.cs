using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace tests
{
    public class VeltaroTests
    {
        private const string InstallDir = @"c:\Program Files (x86)\main\";

        private static byte[] Zip(params string[] names)
        {
            var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            {
                foreach (string name in names)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        writer.Write("content of " + name);
                }
            }
            return memory.ToArray();
        }

        // An update server: version.txt holds version, ralrolin_air.zip is archive.
        private static Listener UpdateServer(string version, byte[] archive)
        {
            return new Listener(head => head.StartsWith("GET /version.txt ")
                ? Listener.Response("200 OK", Encoding.ASCII.GetBytes(version))
                : Listener.Response("200 OK", archive));
        }

        private static AppHost Veltaro(string work, string updateUrl)
        {
            return new AppHost("veltaro", work, new Dictionary<string, string> { ["VELTARO_UPDATE_URL"] = updateUrl });
        }

        [Fact]
        public void UpdatesToNewerVersionOnce()
        {
            string work = AppHost.NewWorkDir();
            using (Listener server = UpdateServer("2.0", Zip("main.exe", "META-INF/AIR/application.xml")))
            {
                using (Veltaro(work, server.Url))
                {
                    AppHost.WaitFor(() => File.Exists(Path.Combine(work, "version.txt"))
                        && File.ReadAllText(Path.Combine(work, "version.txt")) == "2.0", "version 2.0");
                }
                Assert.Equal("content of main.exe", File.ReadAllText(Path.Combine(work, InstallDir, "main.exe")));
                Assert.True(File.Exists(Path.Combine(work, InstallDir, "META-INF", "AIR", "application.xml")));

                using (Veltaro(work, server.Url))
                {
                    AppHost.WaitFor(() => server.Count("GET /version.txt ") == 2, "the second version check");
                    System.Threading.Thread.Sleep(1000);
                }
                Assert.Equal(1, server.Count("GET /ralrolin_air.zip "));
            }
        }

        [Fact]
        public void RefusesArchiveWithEntryOutsideInstallFolder()
        {
            string work = AppHost.NewWorkDir();
            using (Listener server = UpdateServer("2.0", Zip("main.exe", "../outside.txt")))
            using (AppHost veltaro = Veltaro(work, server.Url))
            {
                AppHost.WaitFor(() => veltaro.Output.Contains("Archive entry outside of target folder"), "the refusal");
                Assert.False(File.Exists(Path.Combine(work, "outside.txt")));
                Assert.False(File.Exists(Path.Combine(work, InstallDir, "main.exe")));
                Assert.Equal("1.0", File.ReadAllText(Path.Combine(work, "version.txt")));
            }
        }

        [Fact]
        public void SendsUpdateRequestsThroughProxyFromPasswordProtectedZip()
        {
            string work = AppHost.NewWorkDir();
            string auth = null;
            using (var proxy = new Listener(head =>
            {
                int at = head.IndexOf("Proxy-Authorization: Basic ");
                if (at < 0)
                    return Listener.Response("407 Proxy Authentication Required", new byte[0], "Proxy-Authenticate: Basic realm=\"proxy\"\r\n");
                string encoded = head.Substring(at + 27, head.IndexOf("\r\n", at) - at - 27);
                auth = Encoding.ASCII.GetString(Convert.FromBase64String(encoded));
                return Listener.Response("200 OK", Encoding.ASCII.GetBytes("1.0"));
            }))
            {
                using (var zip = new Ionic.Zip.ZipFile())
                {
                    zip.Password = "ZIP_PASSWORD";
                    zip.AddEntry("proxy_params.txt", proxy.Url + "\ndomain\\user\nsecret\n");
                    zip.Save(Path.Combine(work, "proxy_params.zip"));
                }
                using (Veltaro(work, "http://updates.test/"))
                {
                    AppHost.WaitFor(() => auth != null, "credentials at the proxy");
                }
                Assert.Equal("domain\\user:secret", auth);
                Assert.Contains("GET http://updates.test/version.txt ", proxy.Requests[0]);
                Assert.False(File.Exists(Path.Combine(work, "proxy_params.txt")));
            }
        }

        [Fact]
        public void AllowsOneInstance()
        {
            string work = AppHost.NewWorkDir();
            using (Listener server = UpdateServer("1.0", new byte[0]))
            using (AppHost first = Veltaro(work, server.Url))
            {
                AppHost.WaitFor(() => server.Count("GET /version.txt ") == 1, "the first veltaro past its check");
                using (AppHost second = Veltaro(work, server.Url))
                {
                    Assert.True(second.Process.WaitForExit(10000));
                    second.Process.WaitForExit();
                    Assert.Contains("One instance is allowed.", second.Output);
                }
                Assert.False(first.Process.HasExited);
            }
        }
    }
}
