/*
 * Downloads and installs Windows Installer packages. When Config.Method is empty, downloading uses
 * the base WebClient path. Otherwise it sends its own HTTP request to each semicolon-separated URI
 * in turn until one succeeds. Installing checks whether the product is present, copies its cached
 * package as a backup, uninstalls it, installs the downloaded file, and reinstalls the backup if
 * that install fails. Every msiexec call goes through ExecuteMsiCommand, and results are reported
 * only through the inherited events.
 */
namespace AutoUpdate.Msi
{
    using System;
    using System.ComponentModel;
    using System.Net;
    using System.IO;
    using WindowsInstaller;
    using System.Text;

    public class MsiUpdateApplicationController : UpdateApplicationController
    {
        public MsiUpdateApplicationController(IAutoUpdateView view) : base(view)
        {
        }

        public override void DownloadNewVersion()
        {
            // The base path checks IsValid before downloading; the Method branch below does not.
            if (string.IsNullOrEmpty(this.view.Config.Method))
            {
                base.DownloadNewVersion();
                return;
            }

            var uriArray = this.view.Config.Uri.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // One 10000-byte buffer is reused for every chunk copied from the response to disk.
            int bufferSize = 10000;
            byte[] data = new byte[bufferSize];

            foreach (var uri in uriArray)
            {
                Stream s = null;
                try
                {
                    try
                    {
                        s = GetResponseStream(uri);
                    }
                    catch (WebException)
                    {
                        // A WebException from sending the request or reading the response moves on
                        // to the next URI before any file is opened.
                        continue;
                    }
                                     
                    // open the file on disk and write the results
                    using (Stream fileStream = File.Open(this.view.Config.FileName, FileMode.Create))
                    {
                        int length = 0;
                        do
                        {
                            // Read returns 0 at the end of the stream. That last zero-length write
                            // does nothing and ends the loop.
                            length = s.Read(data, 0, bufferSize);
                            fileStream.Write(data, 0, length);
                            fileStream.Flush();

                        } while (length > 0);

                        fileStream.Flush();
                    }

                    // Success names the URI that worked and returns at once, so later URIs are
                    // never contacted.
                    this.RaiseDownloadCompletedEvent(new UpdateApplicationEventArgs(string.Format("File {0} successfully downloaded from {1}", this.view.Config.FileName, uri)));
                    return;
                }
                catch (Exception)
                {
                    // Any other failure, such as a disk or read error during the copy, also moves
                    // on to the next URI; the finally block still closes the response stream.
                    continue;
                }
                finally
                {
                    if (s != null)
                    {
                        s.Close();
                    }
                }
            }

            // Reached only when every URI failed. The event carries a generic exception rather
            // than the cause for each URI.
            this.RaiseDownloadFailedEvent(new UpdateApplicationErrorEventArgs(new Exception("All download attempts failed.")));
        }

        /// <summary>
        /// Sends one request and returns the response body stream, which the caller closes.
        /// HttpWebRequest throws WebException for connection failures and error status codes, and
        /// that propagates to the caller.
        /// </summary>
        private Stream GetResponseStream(string uri)
        {
            // Replaces the process-wide certificate validation callback on every call, so it also
            // governs any other HTTPS request the process makes afterwards.
            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback((s, certificate, chain, sslPolicyErrors) => view.Config.IsDebugEnvironment || sslPolicyErrors == System.Net.Security.SslPolicyErrors.None);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
            req.ContentType = "application/octet-stream";
            req.Method = this.view.Config.Method;

            if (!string.IsNullOrEmpty(this.view.Config.ProxyConfig))
            {
                // ProxyConfig has the form "[user[:password]@]address". "bob:pw@proxy:8080" gives
                // address "proxy:8080" with user bob and password pw. "proxy:8080" alone gives no
                // credentials. "bob@proxy:8080" gives an empty password.
                var parts = this.view.Config.ProxyConfig.Split(new char[] { '@' }, 2);
                var credentials = parts[0].Split(new char[] { ':' }, 2);
                WebProxy proxy = new WebProxy(parts[parts.Length - 1]);
                if (parts.Length == 2)
                {
                    proxy.Credentials = new NetworkCredential(credentials[0], credentials.Length == 2 ? credentials[1] : string.Empty);
                }

                req.Proxy = proxy;
            }

            if (!string.IsNullOrEmpty(this.view.Config.Data))
            {
                // Data replaces the octet-stream content type with JSON. ContentLength must be set
                // before GetRequestStream is called, or HttpWebRequest rejects it.
                byte[] data = Encoding.UTF8.GetBytes(this.view.Config.Data);

                req.ContentType = "application/json";
                req.ContentLength = data.Length;
                Stream stream = req.GetRequestStream();
                stream.Write(data, 0, data.Length);
                stream.Close();
            }

            HttpWebResponse response = (HttpWebResponse)req.GetResponse();
            return response.GetResponseStream();              
        }

        public override void UninstallAndInstall()
        {
            // An invalid config ends the run without raising any event.
            if (!this.view.Config.IsValid())
            {
                return;
            }

            try
            {
                MsiAutoUpdateConfig config = this.view.Config as MsiAutoUpdateConfig;

                // A config that is not an MsiAutoUpdateConfig also returns silently, since the
                // product code is needed below.
                if (config == null)
                {
                    return;
                }

                if (config.FileName != null)
                {
                    int result = Constants.ERROR_SUCCESS;
                    string backupPackagePath = string.Empty;

                    // Checked once, this decides both whether to uninstall and whether a rollback
                    // is possible later.
                    bool productInstalled = Utility.IsProductExists(config.ProductCode);
                    bool uninstallSuccess = false;
                    if (config.InstallationType != Enumerations.InstallTypeEnum.Install)
                    {
                        if (!string.IsNullOrEmpty(config.ProductCode) && productInstalled)
                        {
                            Type installerType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                            Installer installer = Activator.CreateInstance(installerType) as Installer;
                                
                            // backup the current package
                            string prodPackagePath = installer.get_ProductInfo(config.ProductCode, UpdateConstants.PRODUCTINFO_LOCALPACKAGE);
                            // The backup sits beside the download: "app.msi" becomes
                            // "app.backup.msi", overwriting any earlier backup of that name.
                            backupPackagePath = Path.ChangeExtension(config.FileName, UpdateConstants.BACKUP);
                            File.Copy(prodPackagePath, backupPackagePath, true);

                            // uninstall current product
                            result = this.ExecuteMsiCommand(UpdateConstants.MSIEXEC_UNINSTALL, config.ProductCode, config.CommandLineParameters);

                            // A nonzero msiexec exit code leaves uninstallSuccess false and leads
                            // to the uninstall-failed event below, with the backup already copied.
                            if (result == Constants.ERROR_SUCCESS)
                            {
                                uninstallSuccess = true;
                            }
                        }
                    }

                    if (result == Constants.ERROR_SUCCESS)
                    {
                        // When the install type is Install and the product is present, both steps
                        // are skipped and no event is raised. InstallOrUpdate or Update with the
                        // product present installs only after msiexec /x returned 0.
                        if (!productInstalled || uninstallSuccess)
                        {
                            // InstallNewVersion raises UpdateSuccess itself. When it throws
                            // internally it raises UpdateFailed and returns 1, which then raises
                            // UpdateFailed a second time below.
                            result = this.InstallNewVersion();
                        }

                        // If update failed and the product was not installed before, there isn't anything to rollback to
                        if (result != Constants.ERROR_SUCCESS)
                        {
                            this.RaiseUpdateFailedEvent(new UpdateApplicationErrorEventArgs(new System.ComponentModel.WarningException(string.Format("Updating version {0} failed with error code {1}", config.Version, result))));

                            // rollback the uninstall that was done.
                            if (productInstalled && !string.IsNullOrEmpty(config.ProductCode))
                            {
                                // The rollback reinstalls the backed-up package with the same
                                // extra parameters. A missing backup is reported as a
                                // FileNotFoundException instead.
                                if (!string.IsNullOrEmpty(backupPackagePath) && File.Exists(backupPackagePath))
                                {
                                    result = this.ExecuteMsiCommand(UpdateConstants.MSIEXEC_INSTALL, backupPackagePath, config.CommandLineParameters);
                                    if (result == Constants.ERROR_SUCCESS)
                                    {
                                        // uninstall succeeded rollback and install suceeded, update failed!.
                                        this.RaiseRollBackSuccessEvent(new UpdateApplicationEventArgs(string.Format("Rollback succeded. Update {0} failed!", this.view.Config.Version)));
                                    }
                                    else
                                    {
                                        this.RaiseRollBackFailedEvent(new UpdateApplicationErrorEventArgs(new System.ComponentModel.WarningException(string.Format("Rollback for product {0} failed with error code {1}", config.ProductCode, result))));
                                    }
                                }
                                else
                                {
                                    this.RaiseRollBackFailedEvent(new UpdateApplicationErrorEventArgs(new FileNotFoundException(string.Format("Rollback msi not found for {0}", config.ProductCode))));
                                }
                            }
                        }
                    }
                    else
                    {
                        // Reached only when msiexec /x ran and returned nonzero, because result
                        // otherwise still holds ERROR_SUCCESS.
                        this.RaiseUpdateFailedEvent(new UpdateApplicationErrorEventArgs(new System.ComponentModel.WarningException(string.Format("Uninstalling old version failed with error code {1}", config.Version, result))));
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the COM installer, the backup copy or an event handler end here
                // as UpdateFailed, and no rollback is attempted.
                this.RaiseUpdateFailedEvent(new UpdateApplicationErrorEventArgs(ex));
            }
        }
        
        /// <summary>
        /// Runs msiexec /i on the downloaded file and returns its exit code. A result of 0 also
        /// raises UpdateSuccess. A nonzero code raises nothing here and is left to the caller. An
        /// invalid config returns 1 without any event.
        /// </summary>
        public override int InstallNewVersion()
        {
            int errorCode = Constants.ERROR_INVALID_COMMAND;

            if (this.view.Config.IsValid())
            {
                try
                {
                    errorCode = this.ExecuteMsiCommand(UpdateConstants.MSIEXEC_INSTALL, this.view.Config.FileName, this.view.Config.CommandLineParameters);
                    if (errorCode == Constants.ERROR_SUCCESS)
                    {
                        this.RaiseUpdateSuccessEvent(new UpdateApplicationEventArgs(string.Format("Update successful on {0}", this.view.Config.Version)));
                    }
                }
                catch (Exception ex)
                {
                    this.RaiseUpdateFailedEvent(new UpdateApplicationErrorEventArgs(ex));
                    errorCode = Constants.ERROR_INVALID_COMMAND;
                }
            }

            return errorCode;
        }

        private int ExecuteMsiCommand(string msiCommand, string msiPath, string commandLineArgs)
        {
            string args = string.Format("\"{0}\" {1}", msiPath, commandLineArgs);
            switch (msiCommand)
            {
                case UpdateConstants.MSIEXEC_INSTALL:
                     args = string.Format("{0} \"{1}\" {2} {3}", UpdateConstants.MSIEXEC_INSTALL, msiPath, UpdateConstants.MSIEXEC_SILENT, commandLineArgs);
                     break;

                case UpdateConstants.MSIEXEC_UNINSTALL:
                    args = string.Format("{0} \"{1}\" {2} {3}", UpdateConstants.MSIEXEC_UNINSTALL, msiPath, UpdateConstants.MSIEXEC_SILENT, commandLineArgs);
                    break;
            }
            
            // ExecuteProcess catches launch failures, so they come back here as 1 rather than as
            // exceptions.
            return ExecuteProcess.StartProcess(UpdateConstants.MSIEXEC_FILENAME, args);
        }
    }
}
