/*
 * Starts the Windows Forms application and runs SensorConfigForm until it closes. Handlers for
 * unhandled UI-thread and AppDomain exceptions are attached first, so failures during culture
 * setup or form construction also reach ExceptionForm. The UI culture comes from a "/lang"
 * command-line value or from Globals.DefaultCultureName, and the tool strip renderer is set before
 * any form exists.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Windows.Forms.VisualStyles;

namespace SensorConfig
{
    static class Program
    {
        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e) 
        { 
            ExceptionForm.Show(null, "Unhandled Application Exception", e.Exception, true); 
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) 
        { 
            // IsTerminating is true when the runtime will end the process after this handler
            // returns, so that case gets its own title.
            if(!e.IsTerminating) 
                  ExceptionForm.Show(null, "Unhandled Application Exception", (e.ExceptionObject as Exception), true);
            else
                  ExceptionForm.Show(null, "Unhandled AppDomain Exception", (e.ExceptionObject as Exception), true); 
        }

        /// <summary>
        /// Hlavny vstupny point aplikacie.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
                // CatchException sends UI-thread exceptions to the ThreadException handler instead
                // of letting them end the application; it must be set before any window is
                // created.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

                // Set language
                string lang = Globals.DefaultCultureName;
                String[] CommandLineArguments = Environment.GetCommandLineArgs();
                // Index 0 is the executable path, so scanning starts at 1; for "app.exe /LANG sk",
                // lang becomes "sk", a later pair overrides an earlier one, and a trailing "/lang"
                // with no value is ignored.
                for (int i = 1; i < CommandLineArguments.Length; i++)
                {
                    if (CommandLineArguments[i].ToLowerInvariant() == "/lang" && i + 1 < CommandLineArguments.Length)
                    {
                        lang = CommandLineArguments[i + 1];
                        // Skips the value so it is not tested as a switch itself.
                        i++;
                    }
                }
                Globals.SetUICulture(lang);

                ProfessionalColorTable ct = new ProfessionalColorTable();
                ct.UseSystemColors = true;
                ToolStripManager.Renderer = new ToolStripProfessionalRenderer(ct);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                Application.Run(new SensorConfigForm());
            }
            catch (Exception e)
            {
                ExceptionForm.Show(null, Globals.AppName, e, true);
            }
        }
    }
}
