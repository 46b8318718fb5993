/*
 * Runs the WPF application from Main, which first hooks up handlers that show any escaping
 * exception in a message box. At startup the app stops unless it runs as Administrator. Next it
 * hooks assembly resolution to embedded resources and shows the main window. It then initializes
 * the FirmwareUpdater singleton, lets the window subscribe, and only then starts the disk monitor.
 * On exit it deinitializes the updater, and Utils turns byte counts into readable size strings.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Windows;

namespace fw_update_ui
{
    #region Application

    // See https://stackoverflow.com/a/220984 for how to handle exceptions.
    // Basically, if there is an unhandled exception, the entire program
    // just aborts. So every potential exception must be handled, else the
    // user just gets a crashdump.
    public partial class App : Application
    {
        /// <summary>
        /// Stays null if startup stops at the elevation check, so AppExit skips Deinit. If Init
        /// fails, this is already set, but Deinit returns true at once because the updater never
        /// became initialized.
        /// </summary>
        FirmwareUpdater FwUpdater = null;

        void AppStartup(object sender, StartupEventArgs args)
        {
            Console.WriteLine("Application startup");

            // Admin privileges are required to update CF Express cards
            if (!IsElevated())
            {
                MessageBox.Show("The Firmware Updater must be run as Administrator!");
                Current.Shutdown();
                return;
            }

            // Load DLLs from embedded resources, see https://stackoverflow.com/a/9541301
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
            // The resolve handler is attached before MainWindow is built, so assemblies needed
            // from here on can come from embedded resources.
            MainWindow window = new MainWindow();
            window.Show();

            // Init must succeed before any native call, because it extracts the native DLL and
            // adds its folder to the DLL search path. The window subscribes before the monitor
            // starts.
            FwUpdater = FirmwareUpdater.Instance;
            if (!FwUpdater.Init())
            {
                MessageBox.Show("Failed to initialize the firmware udpater!");
                Application.Current.Shutdown();
                return;
            }
            window.SetupSubscriptions();
            FwUpdater.StartDiskMonitor();
        }

        void AppExit(object sender, ExitEventArgs e)
        {
            if (FwUpdater != null)
            {
                FwUpdater.Deinit();
            }
            Console.WriteLine("Application exit");
        }

        // Handler for loading the DLLs from embedded resources.
        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs e)
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            // For a request such as "Foo, Version=..., Culture=neutral", Name is "Foo", so any
            // resource whose name ends in "Foo.dll" matches and the first one listed is used.
            AssemblyName assemblyName = new AssemblyName(e.Name);

            string dllName = assemblyName.Name + ".dll";

            var resources = currentAssembly.GetManifestResourceNames().Where(s => s.EndsWith(dllName));
            if (!resources.Any())
            {
                Console.WriteLine("No resource found for dll '" + dllName + "'");
                // Returning null lets the runtime raise its normal load failure for this assembly.
                return null;
            }

            using (var stream = currentAssembly.GetManifestResourceStream(resources.First()))
            {
                Console.WriteLine("Loading '" + dllName + "' DLL from resources");
                byte[] assemblyData = new byte[stream.Length];
                try
                {
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    return Assembly.Load(assemblyData);
                }
                catch (System.IO.IOException)
                {
                    Console.WriteLine("IOError: failed to load DLL '" + dllName + "'");
                }
                catch (Exception e2)
                {
                    Console.WriteLine("Failed to load DLL '" + dllName + "': " + e2.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// Checks whether the current Windows token holds the built-in Administrator role; under
        /// UAC a non-elevated admin token gives false.
        /// </summary>
        private bool IsElevated()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }

    #endregion


    static class Utils
    {
        /// <summary>
        /// The suffix table and the divisor are chosen independently, and integer division drops
        /// remainders: 1536 bytes with the 1024 divisor gives "1 kiB", and with 1000 gives "1 kB".
        /// </summary>
        public static string HumanReadableSize(UInt64 size, bool si_suffixes, bool si_multiplier)
        {
            string[] suffixes = null;

            string[] suffixes_si = new string[]
            {
                "bytes",
                "kB",
                "MB",
                "GB",
                "TB",
                "PB",
                "EB",
                "ZB",
                "YB",
            };

            string[] suffixes_iec = new string[]
            {
                "bytes",
                "kiB",
                "MiB",
                "GiB",
                "TiB",
                "PiB",
                "EiB",
                "ZiB",
                "YiB",
            };

            if (si_suffixes)
            {
                suffixes = suffixes_si;
            }
            else
            {
                suffixes = suffixes_iec;
            }

            UInt64 multiplier = si_multiplier ? 1000UL : 1024;
            UInt64 idx = 0;
            // Even UInt64.MaxValue needs only six divisions by 1000 ("18 EB") or by 1024 ("16
            // EiB"), so idx stays inside the nine-entry tables.
            while (size >= multiplier && idx < (UInt64)suffixes.Length)
            {
                size /= multiplier;
                idx++;
            }

            return String.Format("{0} {1}", size, suffixes[idx]);
        }

        public static string IECFormattedSize(UInt64 bytes)
        {
            return HumanReadableSize(bytes, si_suffixes: false, si_multiplier: false);
        }

        public static string SIFormattedSize(UInt64 bytes)
        {
            return HumanReadableSize(bytes, si_suffixes: true, si_multiplier: true);
        }
    }

    class ClassBecauseMethodsCannotExistOutsideAClassVisualStudioTellsMe
    {
        [STAThread]
        public static void Main()
        {
            // The handlers are registered before App is built, so errors during
            // InitializeComponent or Run reach the message box too; anything still thrown out of
            // Run is shown by the catch.
            try
            {
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                System.Windows.Forms.Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
                App app = new App();
                app.InitializeComponent();
                app.Run();
            }
            catch (Exception e)
            {
                ShowExceptionMessage(e);
            }
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            Console.WriteLine(e.Exception.Message);
            ShowExceptionMessage(e.Exception);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs _e)
        {
            Exception e = (Exception)_e.ExceptionObject;
            Console.WriteLine(e.Message);
            ShowExceptionMessage(e);
        }

        private static void ShowExceptionMessage(Exception e)
        {
            MessageBox.Show("An application error occurred:\n\n" + e.Message + "\n\nStack Trace:\n" + e.StackTrace, "Application Error");
        }
    }
}
