/*
 * Device model names and discovery kinds used to build a discovery request.
 */
namespace JALREREN.Electron.Wrapper.BacnetDiscovery
{
    public enum ModelNames
    {
        VMUCEM,
        UWP30RSEXXX,
        UWP30PRO,
        UWP40,
        UWP40SE,
        NONE
    }

    public enum DiscoverType
    {
        SxWeb
    }
}
