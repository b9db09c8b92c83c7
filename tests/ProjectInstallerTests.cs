using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace FendeNia.Tests
{
    /// <summary>
    /// Runs ProjectInstaller as the install framework does, against the stand-ins laid out beside
    /// the assembly. One class, so that the tests, which share devices.txt, the registry and the
    /// display, run one at a time.
    /// </summary>
    public class ProjectInstallerTests
    {
        private const string HardwareId = "VirtualAudioCable_83ed7f0e-2028-4956-b0b4-39c76fdaef1d";
        private static readonly string Here = Path.GetDirectoryName(typeof(ProjectInstaller).Assembly.Location);
        private static readonly string Vac = Path.Combine(Here, "DriverFiles", "vac");
        private static readonly string Devices = Path.Combine(Here, "DriverFiles", "wdmdrvmgr", "x64", "devices.txt");

        private static string DeviceList
        {
            get { return File.Exists(Devices) ? File.ReadAllText(Devices) : ""; }
        }

        /// <summary>
        /// Gives the installer its Context as the install framework does, runs Commit or Uninstall
        /// and returns what it logged.
        /// </summary>
        private static string Run(bool commit, params string[] parameters)
        {
            ProjectInstaller installer = new ProjectInstaller();
            installer.Context = new InstallContext(null, parameters.Concat(new[] { "LogtoConsole=true" }).ToArray());
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                if (commit) installer.Commit(new Hashtable()); else installer.Uninstall(new Hashtable());
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        /// <summary>
        /// Commits with nothing logged, then uninstalls; returns the device line the commit added.
        /// </summary>
        private static string InstalledDevice()
        {
            Assert.Equal("", Run(true));
            string line = DeviceList.Trim();
            Run(false);
            Assert.DoesNotContain(HardwareId, DeviceList);
            return line;
        }

        [Fact]
        public void CommitInstallsTheDeviceAndUninstallRemovesIt()
        {
            Assert.Equal(HardwareId + @" Root\{83ed7f0e-2028-4956-b0b4-39c76fdaef1d}\0000 " + Path.Combine(Vac, "vacgnrkd6x.inf"), InstalledDevice());
        }

        [Fact]
        public void InfFollowsTheRegistryMajorVersionOnlyWhenItIsADword()
        {
            using (RegistryKey version = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                try
                {
                    // Without the value the kernel's major, 6 here, stands in for Windows'.
                    version.DeleteValue("CurrentMajorVersionNumber", false);
                    Assert.EndsWith("/vacgnrkd6x.inf", InstalledDevice());
                    version.SetValue("CurrentMajorVersionNumber", 10, RegistryValueKind.DWord);
                    Assert.EndsWith("/vacgnrkd.inf", InstalledDevice());
                    version.SetValue("CurrentMajorVersionNumber", "10", RegistryValueKind.String);
                    Assert.EndsWith("/vacgnrkd6x.inf", InstalledDevice());
                }
                finally
                {
                    version.DeleteValue("CurrentMajorVersionNumber", false);
                }
            }
        }

        [Fact]
        public void AMissingInfOrAFailingToolOnlyFails()
        {
            string inf = Path.Combine(Vac, "vacgnrkd6x.inf");
            File.Move(inf, inf + ".moved");
            try
            {
                Assert.Contains("Warning: Virtual Audio Cable driver installation failed or was skipped.", Run(true));
                Assert.DoesNotContain(HardwareId, DeviceList);
            }
            finally
            {
                File.Move(inf + ".moved", inf);
            }
            // The tool exits non-zero when the device to remove is not there, and Uninstall logs it.
            Assert.False(VacInstaller.Uninstall());
            Assert.Contains("Warning: Virtual Audio Cable driver removal failed or was skipped.", Run(false));
        }

        [Fact]
        public void YesStartsTheExeFoundInTargetdir()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                string mark = PlaceApp(dir);
                CommitAnswering(true, "targetdir=" + dir);
                for (int i = 0; i < 100 && !File.Exists(mark); i++) Thread.Sleep(100);
                Assert.True(File.Exists(mark));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void WithoutTargetdirTheAssemblyFolderIsSearchedAndNoStartsNothing()
        {
            string mark = PlaceApp(Here);
            try
            {
                CommitAnswering(false);
                Thread.Sleep(1000);
                Assert.False(File.Exists(mark));
            }
            finally
            {
                File.Delete(Path.Combine(Here, "SolvoRo.exe"));
                File.Delete(mark);
            }
        }

        /// <summary>
        /// Puts the app's exe in dir, a script that leaves a mark beside itself when it runs.
        /// </summary>
        private static string PlaceApp(string dir)
        {
            string exe = Path.Combine(dir, "SolvoRo.exe");
            File.WriteAllText(exe, "#!/bin/sh\ntouch \"$0.ran\"\n");
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            return exe + ".ran";
        }

        /// <summary>
        /// Commits with stubs/ on PATH for explorer.exe and answers the prompt, which must come,
        /// from a Windows Forms timer that ticks inside the box's modal loop; then uninstalls.
        /// </summary>
        private static void CommitAnswering(bool yes, params string[] parameters)
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(Here, "../../../../stubs")) + ":" + path);
            bool asked = false;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                // Yes is the box's accept button and No its cancel button.
                foreach (Form box in Application.OpenForms.Cast<Form>().ToArray())
                {
                    asked = true;
                    (yes ? box.AcceptButton : box.CancelButton).PerformClick();
                }
            };
            timer.Start();
            try
            {
                Assert.Equal("", Run(true, parameters));
                Assert.True(asked);
            }
            finally
            {
                timer.Dispose();
                Environment.SetEnvironmentVariable("PATH", path);
                Run(false);
            }
        }
    }
}
