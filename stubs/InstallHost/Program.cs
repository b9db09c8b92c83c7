// Stand-in for the Windows install framework that hosts installer classes (InstallUtil, the
// setup's custom actions), which can't be had here. Mono's installutil can't serve: it sets no
// Context, reads no parameters and never calls Uninstall.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace InstallHost
{
    /// <summary>
    /// InstallHost.exe [/u] ASSEMBLY [key=value ...]: runs the RunInstaller(true) installers of
    /// ASSEMBLY as the setup does, Install then Commit, or Uninstall with /u.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool uninstall = args.Length > 0 && args[0] == "/u";
            string[] rest = args.Skip(uninstall ? 1 : 0).ToArray();
            if (rest.Length == 0)
            {
                Console.Error.WriteLine("Usage: InstallHost.exe [/u] ASSEMBLY [key=value ...]");
                return 2;
            }

            Type[] types;
            try
            {
                types = Assembly.LoadFrom(rest[0]).GetExportedTypes();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Cannot load " + rest[0] + ": " + ex.Message);
                return 1;
            }
            Type[] installers = types.Where(t => typeof(Installer).IsAssignableFrom(t) && !t.IsAbstract
                && t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true).ToArray();
            if (installers.Length == 0)
            {
                Console.Error.WriteLine("No public installer marked RunInstaller(true) in " + rest[0]);
                return 1;
            }

            // LogtoConsole=true makes Context.LogMessage print, as InstallUtil shows the log.
            string[] parameters = rest.Skip(1).Concat(new[] { "LogtoConsole=true" }).ToArray();
            foreach (Type type in installers)
            {
                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = new InstallContext(null, parameters);
                // Mono's InstallContext lowers the case of the values as well as the keys: put the
                // values back as given, since a targetdir path must keep its case here.
                foreach (string item in parameters.Where(p => p.Contains('=')))
                {
                    installer.Context.Parameters[item.Remove(item.IndexOf('='))] = item.Substring(item.IndexOf('=') + 1);
                }
                IDictionary state = new Hashtable();
                if (uninstall)
                {
                    installer.Uninstall(state);
                }
                else
                {
                    installer.Install(state);
                    installer.Commit(state);
                }
            }
            return 0;
        }
    }
}
