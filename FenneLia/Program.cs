/*
 * Replaces CaltaVex.exe with an update file and restarts it. Running CaltaVex processes are killed
 * first. Then HKFmon.upd from this program's own folder is copied over CaltaVex.exe in the parent
 * folder, and the new copy is launched. Any exception inside doUpdate ends as one console message.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Diagnostics;

namespace FenneLia
{
    class Program
    {
        static void Main(string[] args)
        {
            doUpdate();    
        }

        public static void doUpdate()
        {
            try
            {
                Process[] hkfmonP = Process.GetProcessesByName("CaltaVex");
                for (int i = 0; i < hkfmonP.Length; i++)
                {
                    Process hkfmonum = hkfmonP[i];
                    // A process that has already exited or can't be killed is skipped here. The
                    // recheck below decides whether the update goes on.
                    try
                    {
                        hkfmonum.Kill();
                        hkfmonum.WaitForExit();
                    }
                    catch { }
                }

                if (Process.GetProcessesByName("CaltaVex").Length > 0)
                    throw new Exception("CaltaVex je spuštěn, ukončete jej prosím!");

                var FenneLiaPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var updFile = FenneLiaPath + @"\HKFmon.upd";
                // The target is one folder up. For example, "C:\App\Upd" gives
                // "C:\App\CaltaVex.exe".
                var HKFmonExePath = FenneLiaPath.Substring(0, FenneLiaPath.LastIndexOf(Path.DirectorySeparatorChar)) + @"\CaltaVex.exe";

                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        File.Copy(updFile, HKFmonExePath, true);
                        // Setting attempt to 3 ends the loop after this pass. If Process.Start
                        // then throws, the copy is not repeated and the error is shown.
                        attempt = 3;
                        Process.Start(HKFmonExePath);
                    }
                    catch (Exception)
                    {
                        // A failure on the third pass (attempt 2) goes to the outer handler.
                        // Earlier failures wait 300 ms and retry.
                        if (attempt >= 2) throw;
                        Thread.Sleep(300);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
