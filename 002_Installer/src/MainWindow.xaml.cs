/*
 * Runs the instance-manager window. The constructor stops on old or 32-bit Windows, opens a
 * per-launch log file, makes it the shared default logger and binds an InstanceListVM built on it
 * as DataContext. Grid columns are limited to a fixed list. Password boxes copy their text into
 * the view model, and the buttons either relaunch elevated or open an external page and exit.
 * Unhandled exceptions are captured into a text buffer and saved to a file. Unless throttled or
 * judged not reportable, they are posted as a form-encoded report. Closing the window disposes the
 * log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Installer.ViewModels;
using Newtonsoft.Json;
using ModuleShared;

namespace Installer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IDisposable
    {
        /// <summary>
        /// Folder that receives the per-launch log files; it is created if missing.
        /// </summary>
        private readonly string LogPath;
        /// <summary>
        /// Made the process-wide default logger and passed to the view model; it is disposed in
        /// Dispose(bool).
        /// </summary>
        private readonly BasicLocalFileLogger? Log;
        /// <summary>
        /// Supplies the OS, system type, virtualization and platform name fields of an error
        /// report.
        /// </summary>
        private readonly ModuleShared.IPlatformInfo Detection;
        /// <summary>
        /// Read by the exception handler, which skips reporting while an update is shown as
        /// available.
        /// </summary>
        private readonly InstanceListVM? InstanceList;
        private bool _disposed;

        private readonly string[] DisplayFields = { "InstanceName", "FriendlyName", "Module", "IP", "Port", "Daemon", "Running", "AMPVersion" };

        public MainWindow()
        {
            InitializeComponent();

            // Environment.Exit here ends the process before any logger exists, so nothing is
            // logged for these cases.
            if (Environment.OSVersion.Version < new Version(6, 0))
            {
                MessageBox.Show("AMP Requires 64-bit Windows 8.1/Server 2012 R2 or newer.");
                Environment.Exit(1);
            }

            if (!Environment.Is64BitOperatingSystem)
            {
                MessageBox.Show("AMP Requires a 64-bit operating system.");
                Environment.Exit(1);
            }

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaldaNix", "AMP", "InstanceManager");

            if(!Directory.Exists(LogPath))
                Directory.CreateDirectory(LogPath);

            // The name carries the UTC time to the second, so each launch gets its own file unless
            // two start within the same second.
            string LogFilePath = Path.Combine(LogPath, $"InstanceManagerGUI_{DateTime.UtcNow:yyyy-MM-dd_HH-mm-ss}.log");

            Log = new BasicLocalFileLogger(LogFilePath);
            // From here on, Utilities.DefaultLogger calls elsewhere, including the exception
            // handler's final write, go to this file.
            Utilities.SetDefaultLogger(Log);
            Detection = new MiniPlatformInfo();

            // The same logger fills both logger parameters of the view model.
            this.DataContext = InstanceList = new InstanceListVM(Log, Log, Detection);

        }

        /// <summary>
        /// Runs once per public property of the bound item type while the grid builds its columns.
        /// </summary>
        private void DataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            if(!DisplayFields.Contains(e.PropertyName))
            {
                e.Cancel = true;
                return;
            }

            // DisplayName is the DisplayName attribute's value when present, otherwise the
            // property name.
            if (e.PropertyDescriptor is PropertyDescriptor descriptor)
            {
                e.Column.Header = descriptor.DisplayName;
                e.Column.IsReadOnly = true;
            }

            // FindResource throws if no CellText style is in scope.
            if(e.Column is DataGridTextColumn textColumn)
                textColumn.ElementStyle = (Style)FindResource("CellText");

            // Star sizing lets FriendlyName take whatever width the fixed columns leave.
            if(e.PropertyName == nameof(InstanceVM.FriendlyName))
                e.Column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);

        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ManageButton_Click(object sender, RoutedEventArgs e)
        {
            // Relaunches this same executable with the withadmin argument; the runas verb with
            // shell execute makes Windows ask for elevation.
            string? executablePath = Environment.ProcessPath;

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = "withadmin",
                WorkingDirectory = Path.GetDirectoryName(executablePath),
                Verb = "runas",
                UseShellExecute = true
            };

            // The current process exits only after the start succeeds; if the elevation prompt is
            // declined, Process.Start throws, the catch swallows it and this window stays open.
            try
            {
                Process.Start(psi);
                Environment.Exit(0);
            }
            catch { }
        }

        /// <summary>
        /// Lets the borderless window be dragged by its border with the left button.
        /// </summary>
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// PasswordBox.Password cannot be data-bound, so each change is copied by hand and the view
        /// model re-evaluates whether creation is allowed.
        /// </summary>
        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            InstanceListVM vm = (InstanceListVM)DataContext;
            vm.NewInstance.AdminPassword = AdminPassword.Password;
            vm.RefreshCreateState();
        }

        private void ConfirmPasswordChanged(object sender, RoutedEventArgs e)
        {
            InstanceListVM vm = (InstanceListVM)DataContext;
            vm.NewInstance.ConfirmAdminPassword = ConfirmAdminPassword.Password;
            vm.RefreshCreateState();
        }

        /// <summary>
        /// Both boxes are cleared after CreateInstance so the entered password does not stay on
        /// screen.
        /// </summary>
        private void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            InstanceListVM vm = (InstanceListVM)DataContext;
            vm.CreateInstance();
            AdminPassword.Clear();
            ConfirmAdminPassword.Clear();
        }

        /// <summary>
        /// Hands the installer download address to the default handler, then exits.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo { FileName = "https://downloads.example/AMP/Mainline/AMPSetup.msi", UseShellExecute = true });
            Environment.Exit(0);
        }

        /// <summary>
        /// Opens the link outside the app; Handled stops the window from also navigating.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true });
            e.Handled = true;
        }

        [System.Security.SecurityCritical]
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // A thrown object that is not an Exception is ignored entirely.
            if (e.ExceptionObject is not Exception exception)
                return;

            // The repair dialog appears for a MissingMethodException thrown directly or wrapped
            // one level deep, before anything is logged.
            if (exception is MissingMethodException || exception.InnerException is MissingMethodException)
                System.Windows.MessageBox.Show("AMP update failed. Please re-run the AMP installer in repair mode and reboot.", "Repair Required");

            bool IsReportable = true;

            System.Globalization.CultureInfo enUS = System.Globalization.CultureInfo.GetCultureInfo("en-US");
            // Fixes formatting of the dump to en-US; the thread keeps this culture afterwards.
            System.Threading.Thread.CurrentThread.CurrentCulture = enUS;

            using (StringWriter sw = new StringWriter())
            {
                // Swaps in a logger that writes into sw, so the header, exception and later
                // warnings are captured as text; the previous logger is restored further down.
                var previousDefaultLogger = Utilities.DefaultLogger;
                Utilities.SetDefaultLogger(new StringWriterLogger(sw));

                Utilities.DefaultLogger.Error("--- Begin Exception Data ---");
                Utilities.DefaultLogger.Error("OS: Windows");

                Utilities.DefaultLogger.WriteException(exception);
                Utilities.DefaultLogger.Error("--- End Exception Data ---");

                Console.ResetColor();
                Console.Write(sw.ToString());

                // A relative path, so the file lives in the current working directory.
                FileInfo lastErrorFile = new FileInfo("LastAMPGUIException.txt");
                if (lastErrorFile.Exists)
                {
                    // Throttle: if the last dump was written 40 minutes ago, 40 < 60 and no report
                    // is sent. Each crash rewrites the file, so repeated crashes keep reports
                    // suppressed.
                    if (DateTime.UtcNow.Subtract(lastErrorFile.LastWriteTimeUtc).TotalMinutes < 60)
                    {
                        Utilities.DefaultLogger.Warning("Last error was raised less than 60 minutes ago, error report will not be submitted.");
                        IsReportable = false;
                    }
                }

                // MissingMethodException and MissingFieldException derive from
                // MissingMemberException, so this branch covers type-load and member-binding
                // failures.
                if (exception is UnauthorizedAccessException)
                {
                    Utilities.DefaultLogger.Error("Unauthorized Access exception - Trivial error / user error. Will not be submitted.");
                    IsReportable = false;
                } else if (exception is TypeLoadException || exception is MissingMethodException || exception is MissingFieldException || exception is MissingMemberException)
                {
                    Utilities.DefaultLogger.Error("Component failure - please re-update AMP.");
                    IsReportable = false;
                }

                // With a null InstanceList the comparison is false and reporting is unaffected.
                if(InstanceList?.UpdateAvailableVisible == Visibility.Visible)
                {
                    Utilities.DefaultLogger.Warning("Instance manager is out-of-date, error report will not be submitted.");
                    IsReportable = false;
                }

                try
                {
                    // Saves the captured text, throttle and skip warnings included; any write
                    // failure is ignored.
                    File.WriteAllTextAsync("LastAMPGUIException.txt", sw.ToString()).UnwrapTask();
                }
                catch { }

                // Restores the file logger, then copies the whole captured dump into it.
                Utilities.SetDefaultLogger(previousDefaultLogger);
                
                Utilities.DefaultLogger.Error(sw.ToString());

                // Failures while reporting are swallowed so the handler itself never throws.
                if (IsReportable)
                {
                    try
                    {
                        ReportException(exception);
                    } catch { }
                }
                    
            }
        }

        public static string ApplicationVersion => Assembly.GetEntryAssembly()!.GetName().Version!.ToString();
        private void ReportException(Exception ex)
        {
            // Returns upper-case hex byte pairs joined by hyphens, as BitConverter.ToString
            // formats them.
            string GenSHA256(string input)
            {
                return BitConverter.ToString(SHA256.HashData(Encoding.UTF8.GetBytes(input)), 0);
            }

            string reportId = Guid.NewGuid().ToString();
            string instanceId = Guid.Empty.ToString();

            // The secret depends only on the current UTC day (formatted with time 00:00:00), the
            // report id and the instance id sent alongside it.
            string secret = GenSHA256(DateTimeOffset.UtcNow.Date.ToString("s", System.Globalization.CultureInfo.InvariantCulture) + reportId + instanceId);

            // +login may yield the username / password in a string format, which we don't want in reports.
            string exception = JsonConvert.SerializeObject(ex).RegexReplace(@"\+login \\\"".+?\\\"" \\\"".+\\\""", @"+login \\"" * *******\\"" \\"" * *******\\""");

            using (HttpClient httpClient = new HttpClient())
            {
                // The two-argument Add lets this collection initializer take key/value pairs in
                // order, which FormUrlEncodedContent accepts.
                KeyValueList<string, string> reportValues = new KeyValueList<string, string>
                {
                    { "Id", reportId },
                    { "OS", Detection.OS.ToString() },
                    { "System", Detection.SystemType.ToString() },
                    { "Virt", Detection.Virtualization.ToString() },
                    { "Module", "GUI" },
                    { "Plugins", "InstanceManagerPlugin" },
                    { "AppName", "AMP Desktop" },
                    { "AppVersion", ApplicationVersion },
                    { "InstanceID", instanceId },

                    { "LinuxUname", Detection.PlatformName },
                    { "ExceptionJSON", exception },
                    { "Secret", secret }
                };

                Utilities.DefaultLogger.Info("Uploading error report...");
                // The response status is not checked; "Done!" is logged whenever the post
                // completes without throwing.
                httpClient.PostAsync(new Uri("https://reports.example/api/Reports"), new FormUrlEncodedContent(reportValues)).UnwrapTask();
                Utilities.DefaultLogger.Info("Done!");
            }
        }

        /// <summary>
        /// A list rather than a dictionary, so it keeps insertion order and allows duplicate keys.
        /// </summary>
        internal class KeyValueList<TKey, TValue> : List<KeyValuePair<TKey, TValue>>
        {
            public void Add(TKey key, TValue value)
            {
                Add(new KeyValuePair<TKey, TValue>(key, value));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); 
        }

        /// <summary>
        /// _disposed makes repeat calls no-ops, so the explicit Dispose after OnClosed does nothing
        /// twice.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Flushes and closes the log file; no log is ever created when the constructor
                    // exits early.
                    Log?.DisposeAsync().AsTask().UnwrapTask();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Ties log disposal to the window closing.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Dispose();
        }
    }
}
