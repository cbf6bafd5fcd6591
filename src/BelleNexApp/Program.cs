using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace BelleNex
{
    /// <summary>
    /// Starts the program: one instance at a time, and again after a change of language.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Exit code of a shutdown for a change of language (MainWindow's ChangeLanguage).
        /// </summary>
        internal const int ChangeLanguage = 1000;

        [STAThread]
        public static int Main()
        {
            int exitCode;
            bool first;
            using (Mutex running = new Mutex(true, "BelleNexApp.Running", out first))
            using (EventWaitHandle nextInstance = new EventWaitHandle(false, EventResetMode.AutoReset, "BelleNexApp.NextInstance"))
            {
                // A second start brings the running one forward and ends.
                if (!first)
                {
                    nextInstance.Set();
                    return 0;
                }

                App app = new App();
                app.Resources.MergedDictionaries.Add(loadStrings(AppOptions.Instance.LCID));
                ThreadPool.RegisterWaitForSingleObject(nextInstance, delegate
                {
                    app.Dispatcher.BeginInvoke((CrossAppDomainDelegate)AppDomain.CurrentDomain.GetData("nextInstanceHandler"));
                }, null, Timeout.Infinite, false);

                exitCode = app.Run();
                running.ReleaseMutex();
            }

            if (exitCode == ChangeLanguage)
            {
                Process.Start(Assembly.GetEntryAssembly().Location);
            }
            return exitCode;
        }

        /// <summary>
        /// The language strings for lcid; English (1033) when there are none for it.
        /// </summary>
        private static ResourceDictionary loadStrings(int lcid)
        {
            try
            {
                return (ResourceDictionary)Application.LoadComponent(new Uri("/BelleNexApp;component/Strings." + lcid + ".xaml", UriKind.Relative));
            }
            catch (IOException)
            {
                return (ResourceDictionary)Application.LoadComponent(new Uri("/BelleNexApp;component/Strings.1033.xaml", UriKind.Relative));
            }
        }
    }
}
