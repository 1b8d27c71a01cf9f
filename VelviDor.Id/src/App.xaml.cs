using VelviDor.Common.Helpers;
using VelviDor.Common.Windows;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;

namespace VelviDor.Id
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public sealed partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Debug output is on when no startup arguments object is given, or when "-debug" is
            // one of the arguments.
            DebugInfoConsole.IsDebugEnabled = e == null || (e.Args.Length > 0 && e.Args.Contains("-debug"));

            // Set the proper locale. This needs doing quite early.
            Helper.SetAppCulture();

            //Проверяем, что приложение не запущено второй копией и отрабатываем
            Helper.ShutdownIfAlreadyRunning();

            base.OnStartup(e);

            //Увязка установочного каталога приложения с путём в реестре для того,
            //что бы разным ОС было проще находить приложение По-дефаулту
            RegistryKey SoftwareKey = Registry.CurrentUser.CreateSubKey("Software");
            string RegistryPath = "";
            // Both paths are upper-cased so the comparison ignores letter case, e.g. "c:\Tools\Bs"
            // matches "C:\TOOLS\BS".
            string ExecutedPath = PathHelper.GetPathToExe().ToUpper();
            Boolean RegKeyExist = false;
            foreach (string Name in SoftwareKey.GetSubKeyNames()) {
              // Registry key names ignore letter case, and so does this match.
              if (Name.Equals("Velvidor", StringComparison.OrdinalIgnoreCase))
                {
                    using (RegistryKey VelvidorKey = SoftwareKey.OpenSubKey(Name))
                    { RegistryPath = (VelvidorKey.GetValue("Dir") ?? "").ToString().ToUpper();
                        // A Dir value of three characters or fewer, such as "C:\", counts as
                        // absent and is overwritten below.
                        if (RegistryPath != null)
                            if (RegistryPath.Length > 3)
                            { RegKeyExist = true; }
                    }   
                    if (RegKeyExist == true)              
                        { 
                        if (!RegistryPath.Equals(ExecutedPath))
                        {
                            MessageBox.Show("Reinstall Velvidor", "Wrong installation", MessageBoxButton.OK, MessageBoxImage.Hand);
                            // Exits before writing, so the recorded folder is left unchanged.
                            Environment.Exit(-1);
                        }
                     }
                }
            }
           if (!RegKeyExist)
            {// Создаем собственную ветку реестра и записываем в неё путь к приложению
                RegistryKey AppKey = SoftwareKey.CreateSubKey("Velvidor");
                AppKey.SetValue("Dir", ExecutedPath);
                AppKey.Close();
            }
            SoftwareKey.Close();
        }
    }
}
