/*
 * Adds the Windows Installer product code, which the MSI controller uses to detect, back up,
 * uninstall and roll back the installed product.
 */
namespace AutoUpdate.Msi
{
    using AutoUpdate.Enumerations;

    public class MsiAutoUpdateConfig : AutoUpdateConfig
    {
        public MsiAutoUpdateConfig(string uri, string appVersion, string fileName, string productCode, string commandLineParams = "", string secondaryUri = "", InstallTypeEnum installType = InstallTypeEnum.InstallOrUpdate, string proxyconfig = "")
            : base(uri, appVersion, fileName, commandLineParams, secondaryUri, installType, proxyconfig)
        {
            this.ProductCode = productCode;
        }

        public string ProductCode { get; private set; }

        public override bool IsValid()
        {
            // An Update run needs a product code or a download Method, while other install types
            // need only the base checks. For example, Update with both empty fails even when Uri
            // and FileName are set.
            return ((this.InstallationType == InstallTypeEnum.Update && (!string.IsNullOrEmpty(this.ProductCode) || !string.IsNullOrEmpty(this.Method))) || this.InstallationType != InstallTypeEnum.Update) && base.IsValid();
        }
    }
}
