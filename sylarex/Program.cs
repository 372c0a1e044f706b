using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace sylarex
{
    class Program
    {
        private static Dictionary<String, SharedObjectInfo> solDir = new Dictionary<string,SharedObjectInfo>();
        private static TimeSpan oneDay = new TimeSpan(1, 00, 00, 00);
        public static void Main(string[] args)
        {
            String airAppBase = @"C:\Program Files (x86)\main\META-INF\AIR\application.xml";
            String xmlText = File.ReadAllText(airAppBase);
            
            int idIdx = xmlText.IndexOf("<id>")+4;
            int idSuffx = xmlText.IndexOf("</id>");
            String curId = xmlText.Substring(idIdx,idSuffx-idIdx);

            String timestamp = DateTime.Now.ToString("s").Replace("-","").Replace(":","") + DateTime.Now.Millisecond;
            xmlText = xmlText.Replace("<id>"+curId+"</id>", "<id>"+timestamp+"</id>");
            
            File.WriteAllText(airAppBase, xmlText);

            String argText = "";
            if (args.Length > 0)
            {
                argText = args[0];
            }
            Process.Start(@"C:\Program Files (x86)\main\main.exe", argText);
            
            // Wait a little for the folder to be created so we are not trying to move files
            Thread.Sleep(1000);
            // timeout after 20 seconds
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // wait until we find the folder where our id was placed
            Boolean missingSharedFolder = true;
            String baseAppLocalStore = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            while (missingSharedFolder)
            {
                // see if we have our id folder created yet
                if (Directory.Exists(baseAppLocalStore + Path.DirectorySeparatorChar + timestamp))
                {
                    // we know the install is complete now so we can determine the file path for the install
                    String[] dirs = Directory.GetDirectories(baseAppLocalStore);
                    foreach (String dir in dirs)
                    {
                        if (dir.Contains(timestamp) && Path.GetFileName(dir).Contains("."))
                        {
                            // we found our hashed install so we can stop looking
                            missingSharedFolder = false;
                        }
                    }
                }
                // sleep first, otherwise we are pointlessly searching for files
                Thread.Sleep(1000);
                if (sw.ElapsedMilliseconds > 20000)
                {
                    // shared object folder is missing
                    System.Console.WriteLine("Shared Folder is missing.");
                    return;
                }
            }

            // copy any SharedObjects into the current sandbox
            String[] dirsTest = Directory.GetDirectories(baseAppLocalStore);
            foreach (String dir in dirsTest)
            {
                if (!dir.Contains(timestamp))
                {
                    String sodir = dir + Path.DirectorySeparatorChar + "Local Store" + Path.DirectorySeparatorChar + "#SharedObjects";
                    searchSolFiles(sodir);
                    sodir = sodir + Path.DirectorySeparatorChar + "main.swf";
                    searchSolFiles(sodir);
                }
            }

            {
                String targetDirBase = "";
                foreach (String dir in dirsTest)
                {
                    if (dir.Contains(timestamp) && Path.GetFileName(dir).Contains("."))
                    {
                        targetDirBase = dir + Path.DirectorySeparatorChar + "Local Store" + Path.DirectorySeparatorChar + "#SharedObjects";
                        System.Console.WriteLine("targetDirBase=" + targetDirBase);
                    }
                }
                foreach (KeyValuePair<String, SharedObjectInfo> entry in solDir)
                {
                    String targetDir = targetDirBase;
                    if (entry.Value.fullPath.Contains("main.swf"))
                    {
                        targetDir = targetDir + Path.DirectorySeparatorChar + "main.swf";
                    }
                    try
                    {
                        if (!Directory.Exists(targetDir))
                        {
                            Directory.CreateDirectory(targetDir);
                        }
                        File.Copy(entry.Value.fullPath, targetDir + Path.DirectorySeparatorChar + entry.Key);
                    }
                    catch (Exception e)
                    {
                        System.Console.WriteLine("Copy failed: " + entry.Value.fullPath +"->" + targetDir);
                    }

                }

                // delete the folders last accessed 1 day ago or more

                // clean up any older files and folders
                foreach (String dir in dirsTest)
                {
                    String testpath = dir + Path.DirectorySeparatorChar + "Local Store" + Path.DirectorySeparatorChar + "#SharedObjects";
                    if (Directory.Exists(testpath))
                    {
                        DirectoryInfo di = new DirectoryInfo(dir);
                        TimeSpan diff = DateTime.Now - di.LastAccessTime;
                        if (diff >= oneDay)
                        {
                            // delete both the air version files and the sandbox files (as long as we have a hash)
                            Directory.Delete(dir, true);
                            
                            String sandboxHash = Path.GetDirectoryName(dir + Path.DirectorySeparatorChar + "Local Store");
                            String[] tsDirs = sandboxHash.Split(Path.DirectorySeparatorChar);
                            String sandboxhashpart = tsDirs[tsDirs.Length - 1];
                            if (sandboxhashpart.Contains("."))
                            {
                                String[] hashparts = sandboxhashpart.Split('.');
                                String hashdir = hashparts[0];
                                String airver = baseAppLocalStore + Path.DirectorySeparatorChar + hashdir + Path.DirectorySeparatorChar + "#airversion";
                                if (Directory.Exists(airver))
                                {
                                    Directory.Delete(baseAppLocalStore + Path.DirectorySeparatorChar + hashdir, true);
                                }
                            }
                        }
                    }
                }
            }
        }

               
        private static void searchSolFiles(String sodir)
        {
            
            if (Directory.Exists(sodir))
            {
                String[] solfiles = Directory.GetFiles(sodir);
                foreach (String solfile in solfiles)
                {
                    String actualName = Path.GetFileName(solfile);
                    FileInfo info = new FileInfo(solfile);
                    if (!solDir.ContainsKey(actualName))
                    {
                        solDir.Add(actualName, new SharedObjectInfo(solfile, actualName, info.LastAccessTime));
                    }
                    else
                    {
                        if (solDir[actualName].LastAccessTime < info.LastAccessTime)
                        {
                            solDir.Remove(actualName);
                            solDir.Add(actualName, new SharedObjectInfo(solfile, actualName, info.LastAccessTime));
                        }
                    }
                }
            }
        }

    }
}
