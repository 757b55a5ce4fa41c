/*
 * Runs end-to-end tests of the updater by launching AutoUpdate.exe under mono in a fresh copy of
 * the test output folder. The updater's http_proxy points at a local Python HTTP server, which
 * serves a zip packed from stubs/Release90-1. Each test waits for X windows by name, presses
 * Return or sends a close request, and then inspects the files left in the folder. Every folder
 * and process a test creates is recorded, so that Dispose can kill the processes and delete the
 * folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace AutoUpdate.Tests
{
    // One class: its tests run one at a time, since they press keys and stop processes by name.
    public class AutoUpdateTests : IDisposable
    {
        /// <summary>
        /// Goes five folder levels up from the test output folder to reach the folder that holds
        /// stubs/.
        /// </summary>
        private static readonly string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        /// <summary>
        /// Filled by NewFolder; each entry is deleted recursively in Dispose.
        /// </summary>
        private readonly List<string> folders = new List<string>();
        /// <summary>
        /// Dispose kills any of these still running and waits for all of them to end.
        /// </summary>
        private readonly List<Process> started = new List<Process>();
        /// <summary>
        /// The updater's working folder, so the files it changes are a private copy.
        /// </summary>
        private readonly string dir;

        public AutoUpdateTests()
        {
            // Copies only the top-level files of the output folder, AutoUpdate.exe among them,
            // since Start runs it from here.
            dir = NewFolder();
            foreach(string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
        }

        public void Dispose()
        {
            foreach(Process process in started)
            {
                // Kill runs only on live processes, but every process is awaited before its folder
                // is deleted.
                if(!process.HasExited)
                    process.Kill();
                process.WaitForExit();
            }
            foreach(string folder in folders)
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void WithoutEditionItAsksToUpdateFromTheProgramAndEndsOnOk()
        {
            // Empty arguments give no edition, and an empty proxy gives no host to download from.
            Process updater = Start("", "");
            Assert.True(WaitForWindow("OK"));
            Assert.False(updater.HasExited);
            // Sends Return to the focused window to press OK.
            Run("xdotool", "key Return", null);
            Assert.True(updater.WaitForExit(30000));
            Assert.Empty(Directory.GetFiles(dir, "*.zip"));
        }

        [Fact]
        public void UpdateStopsTheMainProgramUnpacksThePackageAndStartsEmailRobot()
        {
            // Writing "old" first lets the later comparison prove that the package overwrote the
            // file.
            File.WriteAllText(Path.Combine(dir, "readme.txt"), "old");
            WriteMainProgram("EmailRobot.exe");
            WriteMainProgram("Emaillens.exe");
            string programs = NewFolder();
            // Both run from another folder under the same names, so only ending them by name can
            // explain their exit before OK appears.
            Process robot = StartMainProgram(programs, "EmailRobot");
            Process lens = StartMainProgram(programs, "Emaillens");
            Process updater = Start("90-1", StartHost(""));
            Assert.True(WaitForWindow("OK"));
            Assert.True(robot.HasExited && lens.HasExited);
            Assert.Equal(File.ReadAllText(Path.Combine(root, "stubs/Release90-1/readme.txt")), File.ReadAllText(Path.Combine(dir, "readme.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "docs/notes.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "Release90-1.zip")));
            Run("xdotool", "key Return", null);
            Assert.True(updater.WaitForExit(30000));
            // Once OK is pressed, the EmailRobot.exe script is run and leaves its .started mark,
            // while Emaillens.exe is left alone.
            Assert.True(WaitForFile(Path.Combine(dir, "EmailRobot.exe.started")));
            Assert.False(File.Exists(Path.Combine(dir, "Emaillens.exe.started")));
        }

        [Fact]
        public void WithoutEmailRobotItStartsEmaillens()
        {
            WriteMainProgram("Emaillens.exe");
            Process updater = Start("90-1", StartHost(""));
            Assert.True(WaitForWindow("OK"));
            Run("xdotool", "key Return", null);
            Assert.True(updater.WaitForExit(30000));
            Assert.True(WaitForFile(Path.Combine(dir, "Emaillens.exe.started")));
        }

        // 主机没有的版本, 与下载到一半断开的连接
        [Theory]
        [InlineData("91", "")]
        [InlineData("90-1", "cut")]
        public void AFailedDownloadChangesNothingAndTheUpdaterSaysSoAndEndsOnOk(string edition, string mode)
        {
            // Edition "91" has no zip on the host, and mode "cut" breaks the connection
            // mid-download; either way, the entries must match this snapshot.
            string[] before = Directory.GetFileSystemEntries(dir);
            Process updater = Start(edition, StartHost(mode));
            Assert.True(WaitForWindow("OK"));
            Assert.Equal(before, Directory.GetFileSystemEntries(dir));
            Run("xdotool", "key Return", null);
            Assert.True(updater.WaitForExit(30000));
        }

        [Fact]
        public void ClosingTheWindowDuringTheDownloadEndsTheUpdater()
        {
            Process updater = Start("90-1", StartHost("hold"));
            Assert.True(WaitForWindow("Update"));
            // Waits three seconds so the close comes after the Update window has been up for a
            // while, not at once.
            Thread.Sleep(3000);
            CloseWindow(updater);
            Assert.False(File.Exists(Path.Combine(dir, "docs/notes.txt")));
        }

        private string NewFolder()
        {
            // Format "N" gives 32 hex digits without dashes, which keeps the name unique under the
            // temp folder.
            folders.Add(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "AutoUpdate-" + Guid.NewGuid().ToString("N"))).FullName);
            return folders[folders.Count - 1];
        }

        // 更新主机的替身: stubs/update_server.py, 其 Update/Release90-1.zip 由 stubs/Release90-1 的文件打包
        private string StartHost(string mode)
        {
            string hostDir = NewFolder();
            Directory.CreateDirectory(Path.Combine(hostDir, "Update"));
            // Packing from the stubs folder as the working directory stores readme.txt and docs/
            // as relative entries.
            ProcessStartInfo zip = new ProcessStartInfo("/usr/bin/python3", "-m zipfile -c " + hostDir + "/Update/Release90-1.zip readme.txt docs");
            zip.UseShellExecute = false;
            zip.WorkingDirectory = Path.Combine(root, "stubs/Release90-1");
            Process.Start(zip).WaitForExit();
            ProcessStartInfo info = new ProcessStartInfo("/usr/bin/python3", root + "/stubs/update_server.py " + hostDir + " 0 " + mode);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Process host = Process.Start(info);
            started.Add(host);
            return "http://127.0.0.1:" + host.StandardOutput.ReadLine();
        }

        private Process Start(string args, string proxy)
        {
            // The args string is appended after the exe name, so "" starts the updater with no
            // arguments.
            ProcessStartInfo info = new ProcessStartInfo("mono", "AutoUpdate.exe " + args);
            info.UseShellExecute = false;
            info.WorkingDirectory = dir;
            // MONO_IOMAP=all lets Mono resolve Windows-style paths case-insensitively and with
            // backslashes.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["http_proxy"] = proxy;
            Process updater = Process.Start(info);
            started.Add(updater);
            return updater;
        }

        // 主程序的替身: 运行时留下标记的脚本, 与改名为主程序的 sleep
        private void WriteMainProgram(string name)
        {
            string path = Path.Combine(dir, name);
            // When run, the script touches "<its own path>.started", which WaitForFile then looks
            // for.
            File.WriteAllText(path, "#!/bin/sh\ntouch \"$0.started\"\n");
            // The script needs the execute bit, or it cannot be launched.
            Run("chmod", "+x " + path, null);
        }

        private Process StartMainProgram(string folder, string name)
        {
            // A copy of sleep named without ".exe" runs as a process with exactly that name for
            // 600 seconds.
            File.Copy("/bin/sleep", Path.Combine(folder, name));
            Process process = Process.Start(Path.Combine(folder, name), "600");
            started.Add(process);
            return process;
        }

        // 一个进程等待窗口: 更新程序列出进程时, 其间结束的进程使它失败
        private static bool WaitForWindow(string name)
        {
            // With --sync, xdotool blocks until a window whose whole name matches; after 30
            // seconds without one, the search is killed and false is returned.
            ProcessStartInfo info = new ProcessStartInfo("xdotool", "search --sync --name ^" + name + "$");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using(Process search = Process.Start(info))
            {
                if(search.WaitForExit(30000))
                    return true;
                search.Kill();
                return false;
            }
        }

        // 更新程序退出时, 它启动的主程序可能尚未留下标记
        private static bool WaitForFile(string path)
        {
            // Polls at most 20 times, 500 ms apart, which gives about ten seconds.
            for(int i = 0;i < 20 && !File.Exists(path);i++)
            {
                Thread.Sleep(500);
            }
            return File.Exists(path);
        }

        // 如用户关闭窗口: 向窗口 Update 发送 WM_DELETE_WINDOW
        private static void CloseWindow(Process updater)
        {
            // The script, given on stdin through "-", searches the window tree depth-first for
            // "Update" and sends it WM_DELETE_WINDOW, as a window manager's close button does.
            Run("/usr/bin/python3", "-", @"
from Xlib import X, display, protocol
d = display.Display()
def find(w):
    if w.get_wm_name() == 'Update':
        return w
    for c in w.query_tree().children:
        found = find(c)
        if found:
            return found
w = find(d.screen().root)
w.send_event(protocol.event.ClientMessage(window=w, client_type=d.intern_atom('WM_PROTOCOLS'), data=(32, [d.intern_atom('WM_DELETE_WINDOW'), X.CurrentTime, 0, 0, 0])))
d.flush()
");
            Assert.True(updater.WaitForExit(30000));
        }

        private static int Run(string file, string args, string input)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // Stdin is redirected only when there is input, and closing it marks the end of the
            // script.
            info.RedirectStandardInput = input != null;
            using(Process process = Process.Start(info))
            {
                if(input != null)
                {
                    process.StandardInput.Write(input);
                    process.StandardInput.Close();
                }
                // Draining stdout before WaitForExit stops a child from blocking on a full pipe.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
