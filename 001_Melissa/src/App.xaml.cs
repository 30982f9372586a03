/*
 * Configures the WPF application: it installs handlers that log unhandled exceptions, sets a
 * Russian culture with a dot decimal separator at startup, and swaps the localized string
 * dictionary whenever the Language property is set. OnStartup creates Global.langDictionary, so
 * the Language setter must run only after startup. The setter replaces whichever merged dictionary
 * came from a lang.* file and then raises LanguageChanged. On exit, both device view models close
 * their Modbus connections and both event view models stop their poll threads.
 */
namespace Melissa
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;
    using System.Windows.Markup;
    using System.Globalization;
    using System.Resources;
    using System.Reflection.Emit;
    using System.Diagnostics;
    using System.Security.Policy;

    using System.Xml.Linq;
    using System.CodeDom.Compiler;

    
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Backing list of uppercase two-letter codes, filled with EN and RU in the constructor;
        /// the getter hands out this same list instance.
        /// </summary>
        private static List<string> m_Languages = new List<string>();
        public static List<string> Languages
        {
            get { return m_Languages; }
        }

        public static event System.EventHandler LanguageChanged;
        public static string Language
        {
            get
            {
                // For example, the ru-RU culture gives "RU", which matches the entries in
                // Languages.
                return System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName.ToUpper();
            }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                // The value is lowercased before it is compared with the current two-letter name,
                // so setting "RU" while in ru-RU returns without reloading or raising the event.
                if (value.ToLower() == System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName) return;

                CultureInfo newCulture = new CultureInfo(value.ToLower());
                System.Threading.Thread.CurrentThread.CurrentUICulture = newCulture;
                System.Threading.Thread.CurrentThread.CurrentCulture = newCulture;

                // Russian uses the default lang.xaml; any other culture loads lang.{Name}.xaml,
                // for example lang.en.xaml for "en".
                if (newCulture.Name == "ru")
                {
                    Global.langDictionary.Source = new System.Uri("pack://application:,,,/Resources/Language/lang.xaml");
                }
                else
                {
                    Global.langDictionary.Source = new System.Uri(string.Format("pack://application:,,,/Resources/Language/lang.{0}.xaml", newCulture.Name));
                }

                // first, remove any previous language-specific ResourceDictionary
                ResourceDictionary oldDict = Application.Current.Resources.MergedDictionaries.Where(d => d.Source != null && d.Source.OriginalString.Contains("lang.")).FirstOrDefault();
                // Reinserting at the old index keeps the dictionary's position among the merged
                // dictionaries, which matters because later dictionaries win on duplicate keys;
                // the "lang." match covers both lang.xaml and lang.xx.xaml.
                if (oldDict != null)
                {
                    int ind = Application.Current.Resources.MergedDictionaries.IndexOf(oldDict);
                    Application.Current.Resources.MergedDictionaries.Remove(oldDict);
                    Application.Current.Resources.MergedDictionaries.Insert(ind, Global.langDictionary);
                }
                else
                {
                    Application.Current.Resources.MergedDictionaries.Add(Global.langDictionary);
                }

                // Copying the delegate first means an unsubscribe between the null check and the
                // call cannot leave a null delegate to invoke.
                System.EventHandler handler = LanguageChanged;
                if (handler != null)
                    handler(Application.Current, new EventArgs());
            }
        }

        public App()
        {
            AppDomain.CurrentDomain.UnhandledException += AppDomain_CurrentDomain_UnhandledException;
            // Dispatcher exceptions are logged as fatal with the type, message and stack trace of
            // the exception and of one level of inner exception.
            Application.Current.Dispatcher.UnhandledException += ((sender, args) =>
            {
                Exception ex = args.Exception;
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("⚠️ Unhandled dispatcher exception:");
                sb.AppendLine($"Type: {ex.GetType().FullName}");
                sb.AppendLine($"Message: {ex.Message}");
                sb.AppendLine("StackTrace:");
                sb.AppendLine(ex.StackTrace);

                if (ex.InnerException != null)
                {
                    sb.AppendLine();
                    sb.AppendLine("Inner Exception:");
                    sb.AppendLine($"Type: {ex.InnerException.GetType().FullName}");
                    sb.AppendLine($"Message: {ex.InnerException.Message}");
                    sb.AppendLine("StackTrace:");
                    sb.AppendLine(ex.InnerException.StackTrace);
                }

                Logger.Fatal(ex, sb.ToString());
                // Marking the exception handled keeps the application running.
                args.Handled = true;

            });

            // Clearing first keeps EN and RU from being added twice if the list already holds
            // entries.
            m_Languages.Clear();
            m_Languages.Add(new CultureInfo("en-US").TwoLetterISOLanguageName.ToUpper());
            m_Languages.Add(new CultureInfo("ru-RU").TwoLetterISOLanguageName.ToUpper());
            
            // Any failure while overriding the default element language metadata is swallowed, so
            // construction continues.
            try
            {
                FrameworkPropertyMetadata frameworkPropertyMetadata = new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage(new CultureInfo("en-US").IetfLanguageTag));
                    FrameworkElement.LanguageProperty.OverrideMetadata(
                    typeof(FrameworkElement), frameworkPropertyMetadata);

                frameworkPropertyMetadata = new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage(new CultureInfo("ru-RU").IetfLanguageTag));
                    FrameworkElement.LanguageProperty.OverrideMetadata(
                    typeof(FrameworkElement), frameworkPropertyMetadata);
            }
            catch (Exception ex) { /* Ignore all exceptions. */ }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The culture is ru-RU with "." as the decimal separator, so 1.5 formats as "1.5"
            // rather than "1,5"; the DefaultThread settings make threads created later use it as
            // well.
            CultureInfo cult = new CultureInfo("ru-RU");
            cult.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = cult;
            Thread.CurrentThread.CurrentUICulture = cult;
            CultureInfo.DefaultThreadCurrentCulture = cult;
            CultureInfo.DefaultThreadCurrentUICulture = cult;

            // The dictionary starts on lang.xaml, and the Language setter relies on it already
            // existing.
            Global.langDictionary = new System.Windows.ResourceDictionary();
            Global.langDictionary.Source = new System.Uri("pack://application:,,,/Resources/Language/lang.xaml");
            base.OnStartup(e);
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            Global.deviceVM.CloseModbus();
            Global.deviceVM_2.CloseModbus();

            Global.eventsVM.StopThreadPoll();
            Global.eventsVM_2.StopThreadPoll();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length == 1 && e.Args[0].Split('.').Length == 4)
            {
                Global.testVerString = e.Args[0];
            }
        }

        private void AppDomain_CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Logs the message, stack trace and whether the runtime is terminating, then shows the
            // message with the inner exception's message on a second line.
            Exception ex = (Exception)e.ExceptionObject;
            Logger.Error("UnhandledException caught : " + ex.Message);
            Logger.Error("UnhandledException StackTrace : " + ex.StackTrace);
            Logger.Fatal("Runtime terminating: {0}", e.IsTerminating);

            MessageBox.Show(string.Format(ex.Message + (ex.InnerException != null ? "\n" + ex.InnerException.Message : null)),
                            "Application Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
        }
    }
}
