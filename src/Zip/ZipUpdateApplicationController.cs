/*
 * Installs by extracting the downloaded zip into the folder given at construction, overwriting
 * existing files. Downloads set the certificate callback and then use the base WebClient path.
 * UninstallAndInstall is a plain extraction with no uninstall, backup or rollback, and it reports
 * only through UpdateSuccess or UpdateFailed.
 */
namespace AutoUpdate.Zip
{
    using System;
    using System.IO.Compression;
    using System.Net;

    public class ZipUpdateApplicationController : UpdateApplicationController
    {
        public ZipUpdateApplicationController( IAutoUpdateView view, string installFolder) : base(view)
        {
            this.installFolder = installFolder;
        }

        public override void DownloadNewVersion()
        {
            // This is set process-wide before every download, so it also governs all later HTTPS
            // requests in the process.
            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback((s, certificate, chain, sslPolicyErrors) => view.Config.IsDebugEnvironment || sslPolicyErrors == System.Net.Security.SslPolicyErrors.None);
            base.DownloadNewVersion();
        }

        public override int  InstallNewVersion()
        {
            // Stays 1, with no event raised, when the config fails IsValid.
            int errorCode = Constants.ERROR_INVALID_COMMAND;

            if (this.view.Config.IsValid())
            {
                try
                {
                    ZipFile.ExtractToDirectory(this.view.Config.FileName, this.installFolder, true);
                    errorCode = Constants.ERROR_SUCCESS;
                    this.RaiseUpdateSuccessEvent(new UpdateApplicationEventArgs(string.Format("Update successful on {0}", this.view.Config.Version)));
                }
                catch (Exception ex)
                {
                    this.RaiseUpdateFailedEvent(new UpdateApplicationErrorEventArgs(ex));
                    errorCode = Constants.ERROR_INVALID_COMMAND;
                }
            }

            return errorCode;
        }

        public override void UninstallAndInstall()
        {
            // The returned code is discarded; callers learn the outcome only from the events.
            this.InstallNewVersion();
        }
    }
}
