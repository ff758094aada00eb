/*
 * Holds the settings for one update run: the semicolon-separated download URIs, the local file to
 * save to and install from, the version, extra installer arguments and an optional proxy. Values
 * set in the constructor are fixed afterwards. Method, Data, IsDebugEnvironment and
 * InstallationType can still be changed by callers.
 */
namespace AutoUpdate
{
    using AutoUpdate.Enumerations;
    public class AutoUpdateConfig
    {
        public AutoUpdateConfig(string uri, string appVersion, string fileName, string commandLineParams = "", string secondaryUri = "", InstallTypeEnum installationType = InstallTypeEnum.InstallOrUpdate, string proxyconfig = "")
        {
            this.Uri = uri;
            this.Version = appVersion;
            this.FileName = fileName;
            this.CommandLineParameters = commandLineParams;
            this.SecondaryUri = secondaryUri;
            this.InstallationType = installationType;
            this.ProxyConfig = proxyconfig;
        }

        public string Uri { get; private set; }
        
        public string SecondaryUri { get; private set; }

        public string Version { get; private set; }
        
        public string FileName { get; private set; }

        public string CommandLineParameters { get; private set; }

        /// <summary>
        /// When set, the MSI controller sends its own HTTP request with this verb instead of using
        /// the base WebClient download.
        /// </summary>
        public string Method { get; set; }

        /// <summary>
        /// A non-empty value is sent by the MSI download as a UTF-8 JSON request body.
        /// </summary>
        public string Data { get; set; }

        public bool IsDebugEnvironment { get; set; }

        public InstallTypeEnum InstallationType { get; set; }

        public virtual bool IsValid()
        {
            // Only Uri and FileName are checked, so uri "a;b" with file "app.msi" passes even when
            // Version is empty.
            return !string.IsNullOrEmpty(this.Uri) && !string.IsNullOrEmpty(this.FileName);
        }

        public virtual string ProxyConfig { get; set; }
    }
}
