using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace tests
{
    public class SylarexTests
    {
        private const string AppXml = @"C:\Program Files (x86)\main\META-INF\AIR\application.xml";
        private const string MainExe = @"C:\Program Files (x86)\main\main.exe";

        // Lays out the main.exe stand-in and an application.xml in a new working folder.
        private static string LayOut()
        {
            string work = AppHost.NewWorkDir();
            File.Copy(Path.Combine(AppContext.BaseDirectory, "air", "main.exe"), Path.Combine(work, MainExe));
            File.WriteAllText(Path.Combine(work, AppXml), "<application>\n  <id>old</id>\n</application>\n");
            return work;
        }

        private static string SharedObjects(string appData, string sandbox)
        {
            string dir = Path.Combine(appData, sandbox, "Local Store", "#SharedObjects");
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static void WriteSol(string dir, string name, string text, DateTime accessed)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            File.SetLastAccessTime(path, accessed);
        }

        [Fact]
        public void RelaunchCarriesNewestSharedObjectsAndDeletesIdleSandboxes()
        {
            string work = LayOut();
            string appData = Path.Combine(work, "app.data");

            WriteSol(SharedObjects(appData, "a.1"), "game.sol", "older", DateTime.Now.AddHours(-2));
            string b = SharedObjects(appData, "b.2");
            WriteSol(b, "game.sol", "newer", DateTime.Now.AddHours(-1));
            Directory.CreateDirectory(Path.Combine(b, "main.swf"));
            WriteSol(Path.Combine(b, "main.swf"), "settings.sol", "swf", DateTime.Now);
            Directory.CreateDirectory(Path.Combine(appData, "idle", "#airversion"));
            SharedObjects(appData, "idle.3");
            Directory.SetLastAccessTime(Path.Combine(appData, "idle.3"), DateTime.Now.AddDays(-3));

            using (var sylarex = new AppHost("sylarex", work, new Dictionary<string, string> { ["XDG_CONFIG_HOME"] = appData }, "hello"))
            {
                Assert.True(sylarex.Process.WaitForExit(30000));
                string xml = File.ReadAllText(Path.Combine(work, AppXml));
                string id = xml.Substring(xml.IndexOf("<id>") + 4, xml.IndexOf("</id>") - xml.IndexOf("<id>") - 4);
                Assert.NotEqual("old", id);
                Assert.Contains("main.exe id=" + id + " argument=hello", sylarex.Output);

                string sandbox = Array.Find(Directory.GetDirectories(appData), d => Path.GetFileName(d).StartsWith(id + "."));
                string target = Path.Combine(sandbox, "Local Store", "#SharedObjects");
                Assert.Equal("newer", File.ReadAllText(Path.Combine(target, "game.sol")));
                Assert.Equal("swf", File.ReadAllText(Path.Combine(target, "main.swf", "settings.sol")));
                Assert.False(Directory.Exists(Path.Combine(appData, id, "Local Store")));

                Assert.False(Directory.Exists(Path.Combine(appData, "idle.3")));
                Assert.False(Directory.Exists(Path.Combine(appData, "idle")));
                Assert.True(Directory.Exists(Path.Combine(appData, "a.1")));
                Assert.True(Directory.Exists(Path.Combine(appData, "b.2")));
            }
        }

        [Fact]
        public void StopsWhenNoSandboxAppears()
        {
            string work = LayOut();
            // a main.exe that makes no sandbox
            File.WriteAllText(Path.Combine(work, MainExe), "#!/bin/sh\n");

            using (var sylarex = new AppHost("sylarex", work, new Dictionary<string, string> { ["XDG_CONFIG_HOME"] = Path.Combine(work, "app.data") }))
            {
                Assert.True(sylarex.Process.WaitForExit(40000));
                Assert.Contains("Shared Folder is missing.", sylarex.Output);
            }
        }
    }
}
