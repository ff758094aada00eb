/*
 * Describes the host that a controller works against. It supplies the AutoUpdateConfig that
 * controllers read, the download and install entry points, and completion and log events.
 */
namespace AutoUpdate
{
    using System;

    public interface IAutoUpdateView
    {
        #region methods

        void DownloadNew();       

        void UninstallAndInstall();

        #endregion

        #region Properties

        AutoUpdateConfig Config { get; }

        #endregion

        #region events 

        event EventHandler UpdateCompleted;

        event EventHandler<LogEventArgs> LogEvent;

        #endregion
    }
}
