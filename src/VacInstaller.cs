/*
 * Finds a bundled driver manager executable and a driver INF under a DriverFiles folder beside the
 * assembly, then runs the manager with elevation to add or remove one virtual audio device.
 * Install picks the executable by OS bitness and the INF by Windows major version, and passes both
 * device IDs and the INF. Uninstall passes only the hardware ID. Both report success as a bool
 * taken from the tool's exit code and leave logging to the caller. No state is kept, and every
 * path is rebuilt from the assembly location on each call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FendeNia
{
    public static class VacInstaller
    {
        // Virtual Audio Cable hardware ID for this installer/package.
        private const string DeviceHardwareId = "VirtualAudioCable_83ed7f0e-2028-4956-b0b4-39c76fdaef1d";
        /// <summary>
        /// The instance path is passed with -h only at install time; removal finds the device by
        /// hardware ID alone.
        /// </summary>
        private const string DeviceInstanceId = @"Root\{83ed7f0e-2028-4956-b0b4-39c76fdaef1d}\0000";

        /// <summary>
        /// Paths are resolved from the running assembly's folder rather than the current directory,
        /// so they stay the same no matter where the installer host was started.
        /// </summary>
        private static string GetBaseDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// The expected layout is DriverFiles\vac for the INF files and DriverFiles\wdmdrvmgr\x64
        /// or \x86 for the manager executable.
        /// </summary>
        private static string VacResourcesBase
        {
            get { return Path.Combine(GetBaseDirectory(), "DriverFiles"); }
        }

        private static string VacDriverFolder
        {
            get { return Path.Combine(VacResourcesBase, "vac"); }
        }

        private static string WdmDrvMgrFolder
        {
            get { return Path.Combine(VacResourcesBase, "wdmdrvmgr"); }
        }

        /// <summary>
        /// Silently installs the Virtual Audio Cable driver (vac) and its device (wdmdrvmgr).
        /// Returns true on success, false on failure.
        /// </summary>
        public static bool Install()
        {
            string wdmExe = GetWdmDrvMgrPath();
            string infFile = GetInfFilePath();

            // Both files must exist; if either is missing, Install returns false without starting
            // any process.
            if (!File.Exists(wdmExe) || !File.Exists(infFile))
            {
                return false;
            }

            // Install the virtual device
            // Command: wdmdrvmgr.exe -q -h "Root\{83ed7f0e-2028-4956-b0b4-39c76fdaef1d}\0000" -i "VirtualAudioCable_83ed7f0e-2028-4956-b0b4-39c76fdaef1d" "path\VAC.inf"
            string args = string.Format("-q -h \"{0}\" -i \"{1}\" \"{2}\"", DeviceInstanceId, DeviceHardwareId, infFile);
            
            if (!RunProcess(wdmExe, args, "Install"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uninstalls the Virtual Audio Cable device.
        /// </summary>
        public static bool Uninstall()
        {
            string wdmExe = GetWdmDrvMgrPath();
            // Uninstall needs only the executable, because no INF is passed for removal.
            if (!File.Exists(wdmExe)) return false;

            // wdmdrvmgr.exe -q -r VirtualAudioCable_83ed7f0e-2028-4956-b0b4-39c76fdaef1d
            string args = string.Format("-q -r \"{0}\"", DeviceHardwareId);
            return RunProcess(wdmExe, args, "Uninstall");
        }

        private static string GetWdmDrvMgrPath()
        {
            // The OS bitness decides, not the bitness of this process, so a 32-bit installer on
            // 64-bit Windows still picks DriverFiles\wdmdrvmgr\x64\wdmdrvmgr.exe.
            string arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            return Path.Combine(WdmDrvMgrFolder, arch, "wdmdrvmgr.exe");
        }

        private static string GetInfFilePath()
        {
            // Environment.OSVersion can report major version 6 on Windows 10 and 11 for programs
            // without a compatibility manifest. When the registry's CurrentMajorVersionNumber
            // DWORD is present, it overrides that value: OSVersion 6 with a registry value of 10
            // gives vacgnrkd.inf.
            int osVersion = Environment.OSVersion.Version.Major;
            // Check CurrentMajorVersionNumber for Windows 10/11 properly
            try 
            {
                using (RegistryKey currentVersionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (currentVersionKey != null)
                    {
                        object val = currentVersionKey.GetValue("CurrentMajorVersionNumber");
                        if (val is int majorVersion)
                        {
                            osVersion = majorVersion;
                        }
                    }
                }
            }
            catch { }

            // Use vacgnrkd.inf for Windows 10/11, vacgnrkd6x.inf for Windows 7/8/8.1 or Vista
            string infName = osVersion >= 10 ? "vacgnrkd.inf" : "vacgnrkd6x.inf";
            return Path.Combine(VacDriverFolder, infName);
        }

        /// <summary>
        /// Returns true only when the tool starts, exits within 30 seconds and returns exit code 0;
        /// any exception gives false.
        /// </summary>
        private static bool RunProcess(string exePath, string args, string operation)
        {
            try
            {
                // Elevate using 'runas' verb
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = args,
                    UseShellExecute = true,
                    Verb = "runas", // Forces elevation prompt
                    WorkingDirectory = VacDriverFolder,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true
                };

                try
                {
                    // A declined elevation prompt throws here and is caught below as false. With
                    // shell execute, Start may also return null, which is treated as failure.
                    using (Process p = Process.Start(psi))
                    {
                        if (p == null) return false;
                        // If the tool is still running after 30000 ms, reading ExitCode throws,
                        // and the catch turns that into false while the tool keeps running.
                        p.WaitForExit(30000);
                        return p.ExitCode == 0;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
