/*
 * Starts the tool as a single instance per session. Command-line switches select auto-apply and
 * tray-only start, a named mutex detects a running copy, and a second launch signals the first
 * through a named event and then exits. The first instance creates that event, starts a background
 * thread that turns each signal into a ShowFromTray call on the form's UI thread, and runs
 * MainForm with an embedded logo and icon. Unhandled exceptions are shown in an error message box.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Welraro.ProjectorTool
{
    internal static class Program
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

        [STAThread]
        private static void Main(string[] args)
        {
            // Switches match case-insensitively in either -- or / form; unknown arguments are
            // ignored, and a repeated switch has no further effect.
            bool autoApply = false;
            bool trayOnly = false;
            foreach (string arg in args)
            {
                if (string.Equals(arg, "--auto", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(arg, "/auto", StringComparison.OrdinalIgnoreCase))
                {
                    autoApply = true;
                }
                else if (string.Equals(arg, "--tray", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(arg, "/tray", StringComparison.OrdinalIgnoreCase))
                {
                    trayOnly = true;
                }
            }

            bool createdNew;
            // The mutex is held for the whole body of Main, so later launches see createdNew as
            // false until this process leaves the using block.
            using (Mutex mutex = new Mutex(true, "Local\\Welraro.ProjectorTool.Ver1.0", out createdNew))
            {
                if (!createdNew)
                {
                    try
                    {
                        // Setting the running instance's event makes its listener thread show that
                        // window; this process then exits without creating a form.
                        using (EventWaitHandle showEvent =
                            EventWaitHandle.OpenExisting("Local\\Welraro.ProjectorTool.ShowWindow"))
                        {
                            showEvent.Set();
                            return;
                        }
                    }
                    catch
                    {
                        // Reached when the event cannot be opened, for example if the first
                        // instance has not created it yet; the user is told that the tool is
                        // already running.
                        MessageBox.Show("投影仪设置工具已经在运行。", "投影仪设置工具", MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        return;
                    }
                }

                // Sets the process's app user model ID; any failure is ignored.
                try { SetCurrentProcessExplicitAppUserModelID("Welraro.ProjectorTool.Ver1.0"); } catch { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Both handlers route to ShowFatalError; the domain handler skips exception
                // objects that are not Exception instances.
                Application.ThreadException += Application_ThreadException;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                try
                {
                    // The event is auto-reset, so each Set from a second launch wakes the listener
                    // for exactly one show request.
                    using (EventWaitHandle showEvent = new EventWaitHandle(false, EventResetMode.AutoReset,
                        "Local\\Welraro.ProjectorTool.ShowWindow"))
                    {
                        MainForm form = new MainForm(autoApply, trayOnly, GetLogo(), GetAppIcon());
                        // The listener waits for the event, returns once the form is disposed, and
                        // hands ShowFromTray to the UI thread with BeginInvoke; a failure while
                        // waiting or invoking ends the loop.
                        Thread listener = new Thread(delegate()
                        {
                            while (true)
                            {
                                try
                                {
                                    showEvent.WaitOne();
                                }
                                catch
                                {
                                    break;
                                }
                                if (form.IsDisposed)
                                {
                                    return;
                                }
                                try
                                {
                                    form.BeginInvoke((MethodInvoker)form.ShowFromTray);
                                }
                                catch
                                {
                                    break;
                                }
                            }
                        });
                        // Marked as a background thread so it does not keep the process alive
                        // after Application.Run returns.
                        listener.IsBackground = true;
                        listener.Start();
                        Application.Run(form);
                    }
                }
                catch (Exception ex)
                {
                    ShowFatalError(ex);
                }
            }
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            ShowFatalError(e.Exception);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                ShowFatalError(ex);
            }
        }

        /// <summary>
        /// Shows the exception message, or a generic text when the exception is null, in a modal
        /// error box; it does not end the process.
        /// </summary>
        private static void ShowFatalError(Exception exception)
        {
            string message = exception == null ? "发生未知错误。" : exception.Message;
            MessageBox.Show("程序遇到错误：\r\n\r\n" + message, "投影仪设置工具", MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        /// <summary>
        /// Loads the embedded logo and returns null if the resource is absent or cannot be read.
        /// </summary>
        private static Image GetLogo()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream("Welraro.ProjectorTool.logo.png"))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    // Copies the image into a new Bitmap because an image from Image.FromStream
                    // depends on its stream, and that stream is disposed when this block ends.
                    using (Image source = Image.FromStream(stream))
                    {
                        return new Bitmap(source);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Prefers the embedded icon, then the icon associated with the executable, and returns
        /// null if both fail.
        /// </summary>
        private static Icon GetAppIcon()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream("Welraro.ProjectorTool.app.ico"))
                {
                    if (stream != null)
                    {
                        return new Icon(stream);
                    }
                }
            }
            catch
            {
            }
            try
            {
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                return null;
            }
        }
    }
}
