namespace AutoUpdate.Zip
{
    using System.Net;

    public class ZipUpdateApplicationController : UpdateApplicationController
    {
        public ZipUpdateApplicationController( IAutoUpdateView view) : base(view)
        {
        }

        public override void DownloadNewVersion()
        {
            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback((s, certificate, chain, sslPolicyErrors) => view.Config.IsDebugEnvironment || sslPolicyErrors == System.Net.Security.SslPolicyErrors.None);
            base.DownloadNewVersion();
        }

        public override int  InstallNewVersion()
        {
 	        return 0;
        }

        public override void UninstallAndInstall()
        {

        }
    }
}
