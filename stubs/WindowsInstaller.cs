// Stand-in for Windows Installer's COM type library (WindowsInstaller.Installer), which only Windows has.
// It declares just the members this library calls; on this machine no COM class answers the ProgID,
// so Utility.IsProductExists takes every product as not installed.
namespace WindowsInstaller
{
    public interface Installer
    {
        string get_ProductInfo(string product, string attribute);

        int get_ProductState(string product);
    }
}
