/*
 * Shared strings and codes: the msiexec switches and installer property name used by the MSI
 * controller, and integer result codes in which ERROR_SUCCESS matches a zero process exit code.
 */
namespace AutoUpdate
{
    public class UpdateConstants
    {
        public static string UNINSTALL = "uninstall";
        public static string INSTALL = "install";
        public const string UPDATEFAILEDTEXT = "Update Failed. Please try again later";

        //Msi Constants
        public const string MSIEXEC_FILENAME = "msiexec.exe";
        /// <summary>
        /// msiexec switches: /i installs a package, /x removes a product, and /qn runs without any
        /// UI.
        /// </summary>
        public const string MSIEXEC_INSTALL = "/i";
        public const string MSIEXEC_UNINSTALL = "/x";
        public const string MSIEXEC_SILENT = "/qn";
        /// <summary>
        /// The property name passed to the Windows Installer to get the path of a product's cached
        /// package.
        /// </summary>
        public static string PRODUCTINFO_LOCALPACKAGE = "LocalPackage";
        /// <summary>
        /// Used as a replacement extension, which turns app.msi into app.backup.msi.
        /// </summary>
        public static string BACKUP = "backup.msi";
    }

    public class Constants
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_INVALID_COMMAND = 1;
        public const int ERROR_DOWNLOAD_FAILED = 2;
        public const int ERROR_ROLLBACK_FAILED = 3;
        public const int ERROR_UPDATE_FAILED = 4;
        public const int ERROR_ALREADY_EXISTS = 183;
        public const int MAX_RETRY_ATTEMPTS = 3;
    }
}
