/*
 * Runs one update from the command line. Main checks the arguments, builds a ConsoleView, prints
 * each log line and the completion notice, then asks for a download followed by an install. The
 * view turns the arguments into a zip or MSI config, picks the matching controller and forwards
 * controller events as LogEvent entries with a severity. The downloaded flag, set only by
 * DownloadSuccess, gates the second step, so the install runs only after a successful download has
 * been reported.
 */
namespace AutoUpdate.Example
{
    using System;
    using AutoUpdate.Msi;
    using AutoUpdate.Zip;

    // The caller's part: a view that holds the config built from the command line and drives the controller.
    public class ConsoleView : IAutoUpdateView
    {
        private readonly UpdateApplicationController controller;
        /// <summary>
        /// Set only by the DownloadSuccess handler; until then UninstallAndInstall does nothing.
        /// </summary>
        private bool downloaded;

        public ConsoleView(string[] args)
        {
            // Arguments are mode, uri list, file, version, then a fourth field, while the config
            // constructors take uri, version, file, so args[3] and args[2] swap places; for zip,
            // args[4] is the install folder handed to the controller.
            if (args[0] == "zip")
            {
                this.Config = new AutoUpdateConfig(args[1], args[3], args[2]);
                this.controller = new ZipUpdateApplicationController(this, args[4]);
            }
            else
            {
                // For msi, args[4] is the product code, and the optional sixth and seventh
                // arguments become Method and Data, left null when absent.
                this.Config = new MsiAutoUpdateConfig(args[1], args[3], args[2], args[4])
                {
                    Method = args.Length > 5 ? args[5] : null,
                    Data = args.Length > 6 ? args[6] : null
                };
                // Config is assigned before this call because the controller is created from this
                // view.
                this.controller = UpdateApplicationController.CreateController(this);
            }

            this.controller.DownloadProgress += (s, e) => this.Log("DownloadProgress", e, EventLogType.Information);
            this.controller.DownloadSuccess += (s, e) => { this.downloaded = true; this.Log("DownloadSuccess", e, EventLogType.Information); };
            this.controller.DownloadFailed += (s, e) => this.Log("DownloadFailed", e, EventLogType.Error);
            this.controller.UpdateSuccess += (s, e) => this.Log("UpdateSuccess", e, EventLogType.Information);
            this.controller.UpdateFailed += (s, e) => this.Log("UpdateFailed", e, EventLogType.Error);
            this.controller.RollbackSuccess += (s, e) => this.Log("RollbackSuccess", e, EventLogType.Warning);
            this.controller.RollbackFailed += (s, e) => this.Log("RollbackFailed", e, EventLogType.Error);
        }

        public AutoUpdateConfig Config { get; private set; }

        public event EventHandler UpdateCompleted;

        public event EventHandler<LogEventArgs> LogEvent;

        public void DownloadNew()
        {
            this.controller.DownloadNewVersion();
        }

        public void UninstallAndInstall()
        {
            if (this.downloaded)
            {
                this.controller.UninstallAndInstall();
                this.UpdateCompleted?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Prefixes the event name, so a DownloadFailed message M is raised as "DownloadFailed: M"
        /// with type Error.
        /// </summary>
        private void Log(string name, InfoEventArgs e, EventLogType type)
        {
            this.LogEvent?.Invoke(this, new LogEventArgs(name + ": " + e.EventMessage, type));
        }

        public static int Main(string[] args)
        {
            // Fewer than five arguments or a mode other than msi or zip returns 2 after the usage
            // text, before any view is built.
            if (args.Length < 5 || (args[0] != "msi" && args[0] != "zip"))
            {
                Console.Error.WriteLine("usage: msi <uri[;uri...]> <file> <version> <productCode> [method [data]]");
                Console.Error.WriteLine("       zip <uri[;uri...]> <file> <version> <installFolder>");
                return 2;
            }

            var view = new ConsoleView(args);
            view.LogEvent += (s, e) => Console.WriteLine("{0} {1}", e.EventType, e.EventMessage);
            view.UpdateCompleted += (s, e) => Console.WriteLine("Update completed");
            view.DownloadNew();
            view.UninstallAndInstall();
            return 0;
        }
    }
}
