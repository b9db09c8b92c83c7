/*
 * Hooks the audio driver setup and the first launch of the installed application into the install
 * and uninstall steps. On commit, it installs the driver through VacInstaller and then offers to
 * start the application. On uninstall, it removes the driver before the base uninstall runs. Every
 * step catches its own exceptions and only logs them to the install context, so a driver or launch
 * problem never makes the install or uninstall throw.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;

namespace FendeNia
{
    /// <summary>
    /// RunInstaller(true) lets installer hosts such as InstallUtil or a setup custom action find
    /// this class and run it.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
        }

        public override void Commit(IDictionary savedState)
        {
            // The standard commit runs first, so the driver and launch steps happen only after the
            // base commit has returned.
            base.Commit(savedState);

            // Install VAC Driver
            try
            {
                // A false result covers missing driver files, a declined elevation prompt and a
                // non-zero or timed-out tool run alike, so the message cannot say which one
                // happened.
                if (!VacInstaller.Install())
                {
                    Context.LogMessage("Warning: Virtual Audio Cable driver installation failed or was skipped.");
                }
            }
            catch (Exception ex)
            {
                Context.LogMessage("Error installing VAC driver: " + ex.Message);
            }

            // Auto-start application
            try
            {
                // The "targetdir" parameter exists only when the setup passes it to the custom
                // action; without it, the folder of this assembly is used instead.
                string dir = Context.Parameters["targetdir"];
                if (string.IsNullOrEmpty(dir))
                {
                    dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }
                string exePath = Path.Combine(dir, "SolvoRo.exe");
                
                // If the executable is not found, the user is neither asked nor shown an error.
                if (File.Exists(exePath))
                {
                    // Ask for consent
                    var result = MessageBox.Show(
                        "Do you want to start SolvoRo now?", 
                        "Installation Complete", 
                        MessageBoxButtons.YesNo, 
                        MessageBoxIcon.Question, 
                        MessageBoxDefaultButton.Button1, 
                        MessageBoxOptions.DefaultDesktopOnly);

                    // Passing the path to explorer.exe starts the program from the shell's
                    // process, so it does not run under the installer's own elevated token.
                    if (result == DialogResult.Yes)
                    {
                        // Launch as standard user (Explorer's token) to avoid elevation
                        ProcessStartInfo psi = new ProcessStartInfo
                        {
                            FileName = "explorer.exe",
                            Arguments = "\"" + exePath + "\"",
                            UseShellExecute = true
                        };
                        Process.Start(psi);
                    }
                }
            }
            catch (Exception ex)
            {
                Context.LogMessage("Warning: Failed to auto-start application: " + ex.Message);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            // Uninstall VAC Driver
            try
            {
                if (!VacInstaller.Uninstall())
                {
                    Context.LogMessage("Warning: Virtual Audio Cable driver removal failed or was skipped.");
                }
            }
            catch (Exception ex)
            {
                Context.LogMessage("Error uninstalling VAC driver: " + ex.Message);
            }

            // The driver is removed before the base uninstall, and its failures are only logged,
            // so they never stop the uninstall.
            base.Uninstall(savedState);
        }
    }
}
