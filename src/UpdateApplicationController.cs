/*
 * Base controller that holds the view, the event set and their raise helpers, plus a WebClient
 * download that subclasses share. CreateController picks the concrete type from the config, and
 * subclasses supply installation through InstallNewVersion and UninstallAndInstall. Each Raise
 * helper invokes its event only when it has subscribers, and handlers run synchronously inside the
 * raising call.
 */
namespace AutoUpdate
{
    using AutoUpdate.Msi;
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Net;


    public abstract class UpdateApplicationController : IUpdateApplicationController
    {
        /// <summary>
        /// The controller never caches Config; each step reads it from the view when it runs.
        /// </summary>
        protected readonly IAutoUpdateView view;
        /// <summary>
        /// The extraction target; in this code only ZipUpdateApplicationController sets it.
        /// </summary>
        protected string installFolder = string.Empty;

        public UpdateApplicationController(IAutoUpdateView view)
        {
            this.view = view;
        }
                
        public abstract void UninstallAndInstall();

        public abstract int InstallNewVersion();


        /// <summary>
        /// Returns an MSI controller only for an MsiAutoUpdateConfig. A null view or any other
        /// config gives null, so zip controllers are built directly with their folder.
        /// </summary>
        public static UpdateApplicationController CreateController(IAutoUpdateView view)
        {
            if (view != null && view.Config is MsiAutoUpdateConfig)
            {
                return new MsiUpdateApplicationController(view);
            }

            return null;
        }

        public virtual void DownloadNewVersion()
        {
            // An invalid config returns without raising DownloadFailed.
            if (!this.view.Config.IsValid())
            {
                return;
            }

            try
            {
                // Each semicolon-separated URI gets one attempt, in order.
                var uriArray = this.view.Config.Uri.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var uri in uriArray)
                {
                    try
                    {
                        using WebClient myWebClient = new WebClient();
                        myWebClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(wc_DownloadProgressChanged);
                        myWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(wc_DownloadFileCompleted);

                        // Starts the download
                        myWebClient.DownloadFileAsync(new Uri(uri), this.view.Config.FileName);

                        // by design
                        while (myWebClient.IsBusy)
                        {
                            // Polls every 100 ms until the client is no longer busy, which turns
                            // DownloadFileAsync into a blocking call while the progress and
                            // completion handlers still fire.
                            System.Threading.Thread.Sleep(100);
                        }

                        // Success is judged by the file existing. The completion handler deletes
                        // the file on error, so a failed URI falls through to the next one.
                        if (File.Exists(this.view.Config.FileName))
                        {
                            return;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Thrown only after every URI has been tried, and reached straight away when the
                // list is empty. The outer catch turns it into one more DownloadFailed, on top of
                // any the completion handler raised for failed URIs.
                throw new Exception("All download attempts failed.");
            }
            catch (Exception ex)
            {
                this.RaiseDownloadFailedEvent(new UpdateApplicationErrorEventArgs(ex));
            }
        }

        protected virtual void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Each progress change becomes a message such as "Download progress 42% ".
            this.RaiseDownloadProgressEvent(new UpdateApplicationEventArgs(string.Format("Download progress {0}% ", e.ProgressPercentage)));
        }

        protected virtual void wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // Deleting the partial file is what makes the File.Exists check in
                // DownloadNewVersion treat this URI as failed.
                File.Delete(this.view.Config.FileName);
                this.RaiseDownloadFailedEvent(new UpdateApplicationErrorEventArgs(e.Error));
            }
            else
            {
                // The message names the whole Uri setting with all its entries, not only the URI
                // that succeeded.
                this.RaiseDownloadCompletedEvent(new UpdateApplicationEventArgs(string.Format("File {0} successfully downloaded from {1}", this.view.Config.FileName, this.view.Config.Uri)));
            }
        }

        public event EventHandler<UpdateApplicationEventArgs> DownloadProgress;
        public event EventHandler<UpdateApplicationEventArgs> DownloadSuccess;
        public event EventHandler<UpdateApplicationErrorEventArgs> DownloadFailed;
        public event EventHandler<UpdateApplicationEventArgs> UpdateSuccess;
        public event EventHandler<UpdateApplicationErrorEventArgs> UpdateFailed;
        public event EventHandler<UpdateApplicationEventArgs> RollbackSuccess;
        public event EventHandler<UpdateApplicationErrorEventArgs> RollbackFailed;

        protected void RaiseDownloadProgressEvent(UpdateApplicationEventArgs e)
        {
            if (this.DownloadProgress != null)
            {
                this.DownloadProgress(this, e);
            }
        }

        protected void RaiseDownloadCompletedEvent(UpdateApplicationEventArgs e)
        {
            if (this.DownloadSuccess != null)
            {
                this.DownloadSuccess(this, e);
            }
        }

        protected void RaiseDownloadFailedEvent(UpdateApplicationErrorEventArgs e)
        {
            if (this.DownloadFailed != null)
            {
                this.DownloadFailed(this, e);
            }
        }

        protected void RaiseUpdateSuccessEvent(UpdateApplicationEventArgs e)
        {
            if (this.UpdateSuccess != null)
            {
                this.UpdateSuccess(this, e);
            }
        }

        protected void RaiseRollBackSuccessEvent(UpdateApplicationEventArgs e)
        {
            if (this.RollbackSuccess != null)
            {
                this.RollbackSuccess(this, e);
            }
        }

        protected void RaiseUpdateFailedEvent(UpdateApplicationErrorEventArgs e)
        {
            if (this.UpdateFailed != null)
            {
                this.UpdateFailed(this, e);
            }
        }

        protected void RaiseRollBackFailedEvent(UpdateApplicationErrorEventArgs e)
        {
            if (this.RollbackFailed != null)
            {
                this.RollbackFailed(this, e);
            }
        }
    }
}
