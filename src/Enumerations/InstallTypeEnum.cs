/*
 * Controls whether the MSI controller may uninstall an existing product first; Install never does.
 */
namespace AutoUpdate.Enumerations
{
    public enum InstallTypeEnum
    {
        InstallOrUpdate = 0,
        Install = 1,
        Update = 2
    }
}
