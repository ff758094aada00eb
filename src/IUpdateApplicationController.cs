/*
 * Contract for update controllers. UninstallAndInstall works from the file that DownloadNewVersion
 * saves, and neither method returns a result. Callers learn outcomes only through these events:
 * error events carry the exception and success events carry a message.
 */
namespace AutoUpdate
{
    using System;

    public interface IUpdateApplicationController
    {
        event EventHandler<UpdateApplicationEventArgs> DownloadProgress;

        event EventHandler<UpdateApplicationEventArgs> DownloadSuccess;

        event EventHandler<UpdateApplicationErrorEventArgs> DownloadFailed;

        event EventHandler<UpdateApplicationEventArgs> UpdateSuccess;

        event EventHandler<UpdateApplicationErrorEventArgs> UpdateFailed;

        event EventHandler<UpdateApplicationEventArgs> RollbackSuccess;

        event EventHandler<UpdateApplicationErrorEventArgs> RollbackFailed;

        void DownloadNewVersion();

        void UninstallAndInstall();
    }
}
