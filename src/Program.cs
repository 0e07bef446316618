/*
 * Sets up and starts the WaveForm window, passing up to four file paths from the command line.
 * UI-thread exceptions go to Application_ThreadException, and those from other threads go to
 * CurrentDomain_UnhandledException. Both handlers show the error in a dialog and log it through
 * NLog, including any inner exception.
 */
using System;
using System.Threading;

using System.Windows.Forms;


namespace Wave
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(params string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
            // This must come before any window exists, and WaveForm is created below it.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            // Add the event handler for handling non-UI thread exceptions to the event.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // The form is created before Application.Run so the file-name fields can be set first.
            WaveForm form = new WaveForm();

            // process commandline arguments, format <filename1 filename2 filename3 [filename4]>
            if (args.Length > 2)
            {
                form.cmdFile1 = args[0];
                form.cmdFile2 = args[1];
                form.cmdFile3 = args[2];
                if (args.Length == 4)
                    form.cmdFile4 = args[3];

            }

            // Blocks until the form closes.
            Application.Run(form);

        }


        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The thrown object may not be an Exception, in which case "as" yields null and the
            // block below is skipped.
            var ex = e.ExceptionObject as Exception;

            if (ex != null)
            {
                WaveForm.Show("DeltaWave has encountered an error\r\n\r\n" + ex.ToString(), "DeltaWave", MessageBoxButtons.OK, MessageBoxIcon.Error);
                var logger = NLog.LogManager.GetCurrentClassLogger();
                logger.Error(ex, "Unhandled exception\r\n" + ex.StackTrace);
                if(ex.InnerException!= null)
                    logger.Error(ex.InnerException, "Inner exception" + ex.InnerException.StackTrace);
            }

            // When IsTerminating is true the process ends after this handler returns, so an
            // object that is no Exception, not shown above, is shown before exit.
            if (e.IsTerminating && ex == null)
                WaveForm.Show("DeltaWave has encountered an error\r\n\r\n" + e.ExceptionObject, "DeltaWave", MessageBoxButtons.OK, MessageBoxIcon.Error);

        }

        /// <summary>
        /// Runs on the UI thread because the CatchException mode was set, so the application can
        /// keep running after this returns.
        /// </summary>
        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            var ex = e.Exception;

            if (ex != null)
            {
                WaveForm.Show("DeltaWave has encountered a thread error\r\n\r\n" + ex.ToString(), "DeltaWave", MessageBoxButtons.OK, MessageBoxIcon.Error);
                var logger = NLog.LogManager.GetCurrentClassLogger();
                logger.Error(ex, "Unhandled thread exception\r\n" + ex.StackTrace);
                if (ex.InnerException != null)
                    logger.Error(ex.InnerException, "Inner exception" + ex.InnerException.StackTrace);
                WaveForm.Show("DeltaWave has encountered an error\r\n\r\n" + ex.ToString(), "DeltaWave", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }



        }
    }
}
