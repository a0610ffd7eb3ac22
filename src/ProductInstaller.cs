/*
 * Hooks the setup's commit and uninstall steps. On commit it registers the executable holding this
 * installer under the current user's Run key, so it starts at logon, and then launches it at once.
 * After uninstall it deletes the error log beside that executable and removes the Run value. Both
 * paths walk the same key chain with GetKey, which creates any missing level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace SybeRo
{
    [RunInstaller(true)]
    public class ProductInstaller : Installer
    {
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

            Assembly assembly = Assembly.GetExecutingAssembly();
            string path = assembly.Location;

            RegistryKey rk = Registry.CurrentUser;
            rk = GetKey(rk, "Software");
            rk = GetKey(rk, "Microsoft");
            rk = GetKey(rk, "Windows");
            rk = GetKey(rk, "CurrentVersion");
            rk = GetKey(rk, "Run");
            // The value name is the assembly's simple name, which OnAfterUninstall uses to find
            // and delete it.
            rk.SetValue(assembly.GetName().Name, path, RegistryValueKind.String);

            Process p = new Process();
            p.StartInfo.FileName = path;
            p.Start();
        }

        protected override void OnAfterUninstall(IDictionary savedState)
        {
            base.OnAfterUninstall(savedState);

            Assembly assembly = Assembly.GetExecutingAssembly();
            string path = assembly.Location;
            string traficMeterDir = Path.GetDirectoryName(path);

            string logPath = Path.Combine(traficMeterDir, Logger.FileName);
            File.Delete(logPath);

            RegistryKey rk = Registry.CurrentUser;
            rk = GetKey(rk, "Software");
            rk = GetKey(rk, "Microsoft");
            rk = GetKey(rk, "Windows");
            rk = GetKey(rk, "CurrentVersion");
            rk = GetKey(rk, "Run");
            // Passing false means no exception when the value is already gone.
            rk.DeleteValue(assembly.GetName().Name, false);
        }

        private static RegistryKey GetKey(RegistryKey registryKey, string keyName)
        {
            List<string> subKeys = new List<string>(registryKey.GetSubKeyNames());
            if (!subKeys.Contains(keyName))
            {
                registryKey.CreateSubKey(keyName);
            }
            // Opened writable so the next level can be created under it and the Run value set or
            // deleted.
            return registryKey.OpenSubKey(keyName, true);
        }
    }
}
