using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace AutoUpdate.Tests
{
    // One class: its tests run one at a time, since they press keys and stop processes by name.
    public class AutoUpdateTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "AutoUpdate-" + Guid.NewGuid().ToString("N"));

        public AutoUpdateTests()
        {
            Directory.CreateDirectory(dir);
            foreach(string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void WithoutEditionItAsksToUpdateFromTheProgramAndEndsOnOk()
        {
            using(Process updater = Start(""))
            {
                Assert.True(WaitForWindow("OK"));
                Assert.False(updater.HasExited);
                Run("xdotool", "key Return");
                Assert.True(updater.WaitForExit(30000));
            }
            Assert.Empty(Directory.GetFiles(dir, "*.zip"));
        }

        private Process Start(string args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "AutoUpdate.exe " + args);
            info.UseShellExecute = false;
            info.WorkingDirectory = dir;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        private static bool WaitForWindow(string name)
        {
            for(int i = 0;i < 60;i++)
            {
                if(Run("xdotool", "search --name ^" + name + "$") == 0)
                    return true;
                System.Threading.Thread.Sleep(500);
            }
            return false;
        }

        private static int Run(string file, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using(Process process = Process.Start(info))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
