/*
 * Runs the built FenneLia.exe under mono in a fresh App/Upd tree and checks that it copies
 * Upd/HKFmon.upd over App/CaltaVex.exe with no output and exit code 0, and that without the update
 * file the old CaltaVex.exe stays and the output names HKFmon.upd.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace tests
{
    public class FenneLiaTests
    {
        /// <summary>
        /// Runs the built FenneLia.exe from App/Upd of a new folder whose App/CaltaVex.exe holds "old",
        /// beside HKFmon.upd made executable where upd is given;
        /// returns what App/CaltaVex.exe holds after, and what FenneLia wrote.
        /// </summary>
        static string[] update(string upd)
        {
            // A random folder gives each run its own tree.
            string app = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "App"), dir = Path.Combine(app, "Upd");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(app, "CaltaVex.exe"), "old");
            File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "FenneLia.exe"), Path.Combine(dir, "FenneLia.exe"));
            if (upd != null)
            {
                File.WriteAllText(Path.Combine(dir, "HKFmon.upd"), upd);
                // chmod marks the update file executable.
                Process.Start("chmod", $"+x \"{Path.Combine(dir, "HKFmon.upd")}\"").WaitForExit();
            }

            var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(dir, "FenneLia.exe")}\"")
                      { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // MONO_IOMAP=all has mono resolve paths without regard to case or separator style.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return new[] { File.ReadAllText(Path.Combine(app, "CaltaVex.exe")), output, p.ExitCode.ToString() };
            }
        }

        [Fact]
        public void copies_HKFmon_upd_over_CaltaVex_exe_and_says_why_without_one()
        {
            // The new CaltaVex.exe must hold exactly the update's text, with no output and exit
            // code 0.
            Assert.Equal(new[] { "#!/bin/sh\n", "", "0" }, update("#!/bin/sh\n"));
            var none = update(null);
            Assert.Equal("old", none[0]);
            Assert.Contains("HKFmon.upd", none[1]);
        }
    }
}
