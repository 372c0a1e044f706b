/*
 * Runs as a single-instance background updater: it logs the system proxy, exits if another process
 * with the same name is running, then loads optional proxy settings from a password-protected
 * archive into static fields. A timer fires at once and then hourly; each tick applies those proxy
 * settings, compares the local version.txt with the server's copy, and when they differ downloads
 * the package archive and extracts it into a fixed install folder. The local version is rewritten
 * only after extraction succeeds, so a failed download or unpack is retried on the next tick.
 */
using System;
using System.Linq;
using System.Threading;
using System.Net;
using System.IO;
using Ionic.Zip;
using System.Diagnostics;

namespace veltaro
{
    class Program
    {
        /// <summary>
        /// Shared by every timer tick; it is created before the timer because a due time of zero
        /// lets the callback run straight away on a pool thread.
        /// </summary>
        private static WebClient client;
        private static Timer timer;
        /// <summary>
        /// An empty address means no proxy. These fields are filled once by UnZipProxyParams before
        /// the timer starts, and each tick reads them.
        /// </summary>
        private static string proxy_address = "";
        private static string proxy_domain = "";
        private static string proxy_user = "";
        private static string proxy_password = "";
        /// <summary>
        /// The environment variable overrides the built-in base. File names are appended directly,
        /// so the base needs its trailing slash.
        /// </summary>
        private static string update_url = Environment.GetEnvironmentVariable("VELTARO_UPDATE_URL") ?? "https://updates.example/UPDATE_TOKEN/ralrolin_air_store/";

        public static void Main(string[] args)
        {
            /* Aktív proxy lekérése */
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://www.microsoft.com");
            // The proxy is read only to log what the system would use for this URI; the request is
            // never sent.
            IWebProxy p = request.Proxy;

            if (p != null)
                Console.WriteLine("Proxy: {0}", p.GetProxy(request.RequestUri));
            else
                Console.WriteLine("Proxy is null; no proxy will be used");

            //Csak egy példányban futhat!
            Process[] pr1 = Process.GetProcessesByName("veltaro");
            // The list includes the current process, so a count above one means another copy is
            // running. For example, with two matches both ids are printed and this one exits.
            if (pr1.Length > 1)
            {
                foreach (Process pr2 in pr1)
                {
                    Console.WriteLine(pr2.Id + " " + pr2.ProcessName);
                }
                Console.WriteLine("One instance is allowed.");
                Environment.Exit(0);
            }

            /* Ellenőrzés zip-re és kicsomagolása */
            UnZipProxyParams();

            client = new WebClient();
            // callback is to be invoked every 3600 seconds
            timer = new Timer(TimerCallback, null, 0, 3600000);

            // Timer callbacks run on thread-pool threads, so this loop keeps the process alive.
            while (true)
            {
                Thread.Sleep(1000);
            }
        }

        static private void TimerCallback(object o)
        {
            /* Proxy beállítása */
            WebProxy myProxy;
            if (proxy_address != "")
            {
                myProxy = new WebProxy(proxy_address);
                Console.WriteLine("Proxy user: " + proxy_user);
                if (proxy_domain != "")
                {
                    myProxy.Credentials = new NetworkCredential(proxy_user, proxy_password, proxy_domain);
                    Console.WriteLine("Proxy domain used: " + proxy_domain);
                }
                else
                {
                    myProxy.Credentials = new NetworkCredential(proxy_user, proxy_password);
                }
                // This is reapplied on every tick, so the settings loaded at startup stay the
                // process-wide default.
                WebRequest.DefaultWebProxy = myProxy;
                Console.WriteLine("Proxy config found.");
            }

            /* Ellenőrzés frissítésre*/

            string local_version = "1.0";

            if (File.Exists("version.txt"))
            {
                local_version = File.ReadAllText("version.txt");
            }
            else
            {
                // On the first run the file is created with 1.0, so later ticks compare against
                // stored text.
                File.WriteAllText("version.txt", "1.0");
            }

            string server_version = "";
            try
            {
                server_version = client.DownloadString(update_url + "version.txt");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return;
            }

            // Raw text is compared, so local "1.0" against server "1.1" starts a download, as does
            // any other difference, older or newer.
            if (local_version != server_version)
            {
                try
                {
                    client.DownloadFile(update_url + "ralrolin_air.zip", "ralrolin_air.zip");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return;
                }

                // The version is recorded only when extraction succeeds, so a failed unpack
                // repeats on the next tick.
                if (UnZipRALROLINAir())
                {
                    File.WriteAllText("version.txt", server_version);
                }
            }
        }

        static private bool UnZipRALROLINAir()
        {
            string ZipToUnpack = "ralrolin_air.zip";
            string UnpackDirectory = @"c:\Program Files (x86)\main\";

            try
            {
                // Leftover files from an earlier overwrite are removed first; a failure here is
                // only logged so extraction still goes ahead.
                File.Delete(UnpackDirectory + "main.exe.PendingOverwrite");
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Error144");
            }

            try
            {
                File.Delete(UnpackDirectory + "main.exe.tmp");
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Error145");
            }


            try
            {
                // If any entry would land outside the folder, ExtractInto throws before anything
                // is written, and this method returns false.
                using (ZipFile zip = ZipFile.Read(ZipToUnpack))
                {
                    ExtractInto(zip, UnpackDirectory);
                }
            }
            catch (System.Exception ex1)
            {
                System.Console.Error.WriteLine("exception: " + ex1);
                return false;
            }

            return true;
        }

        static private void UnZipProxyParams()
        {
            if (!File.Exists("proxy_params.zip"))
            {
                return;
            }

            string ZipToUnpack = "proxy_params.zip";
            string UnpackDirectory = ".";
            try
            {
                using (ZipFile zip = ZipFile.Read(ZipToUnpack))
                {
                    // The password is set before extraction so that encrypted entries can be read.
                    zip.Password = "ZIP_PASSWORD";
                    ExtractInto(zip, UnpackDirectory);
                    if (File.Exists("proxy_params.txt"))
                    {
                        string[] params1 = File.ReadAllLines("proxy_params.txt");
                        // Exactly three lines are expected: address, user and password. Any other
                        // count leaves the proxy unset and leaves the text file on disk.
                        if (params1.Length == 3)
                        {
                            proxy_address = params1[0];
                            proxy_user = params1[1];
                            proxy_password = params1[2];
                            if (proxy_user.Contains("\\"))
                            {
                                string[] params2 = proxy_user.Split("\\".ToCharArray());
                                if (params2.Length == 2)
                                {
                                    proxy_domain = params2[0];
                                    proxy_user = params2[1];
                                }
                            }
                            // The extracted text file is removed once it has been read; the
                            // archive stays and is extracted again at the next start.
                            File.Delete("proxy_params.txt");
                            Console.WriteLine("Proxy address: " + proxy_address);
                        }
                    }
                }
            }
            catch (System.Exception ex1)
            {
                System.Console.Error.WriteLine("exception: " + ex1);
            }
        }

        /// <summary>
        /// Every entry is checked before any is extracted, so an archive with one escaping entry
        /// writes nothing.
        /// </summary>
        static private void ExtractInto(ZipFile zip, string directory)
        {
            string root = Path.GetFullPath(directory);
            // The trailing separator makes the prefix check match whole folder names only, so a
            // root of C:\a\ rejects C:\ab\x.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            foreach (ZipEntry entry in zip.Entries)
            {
                string target = Path.GetFullPath(Path.Combine(root, entry.FileName));
                // The second clause admits an entry that resolves to the root itself, whose full
                // path lacks the trailing separator.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(target + Path.DirectorySeparatorChar, root, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Archive entry outside of target folder: " + entry.FileName);
            }
            zip.ExtractAll(directory, ExtractExistingFileAction.OverwriteSilently);
        }

        /// <summary>
        /// Packs the install folder into an archive with the same name the updater downloads,
        /// writing status messages to the console.
        /// </summary>
        static private void ZipRALROLINAirFolder()
        {
            String DirectoryToZip = @"c:\Program Files (x86)\main\";
            String ZipFileToCreate = "ralrolin_air.zip";
            try
            {
                using (ZipFile zip = new ZipFile())
                {
                    zip.StatusMessageTextWriter = System.Console.Out;
                    zip.AddDirectory(DirectoryToZip);
                    zip.Save(ZipFileToCreate);
                }
            }
            catch (System.Exception ex1)
            {
                System.Console.Error.WriteLine("exception: " + ex1);
            }
        }
    }
}
