/*
 * Kills one running veltaro process, waits two seconds, then starts veltaro.exe, printing the
 * error message if starting fails.
 */
using System;
using System.Diagnostics;
namespace veltaro_restarter
{
    class Program
    {

        public static void Main(string[] args)
        {      
            var processes = Process.GetProcessesByName("veltaro");
            if (processes.Length > 0)
            {
                // Only the first match is killed; other instances keep running.
                processes[0].Kill();
                System.Threading.Thread.Sleep(2000);
            }
            try
            {
                Process.Start("veltaro.exe");
            }
            catch (Exception e){
                Console.WriteLine(e.Message);
            }          
        }
    }
}
