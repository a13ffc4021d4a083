/*
 * Numeric ids for device types and connection types, each starting at 1 and counting up by one.
 */
namespace JALREREN.Electron.Wrapper.Database
{
    public enum DeviceTypeIDEnum
    {
        Generic_Meter = 1,
        /// <summary>
        /// Implicit values follow: UWPA_LoRa 2, UWP_Bridge 3, Bridged_UWP_Device 4, CPT 5.
        /// </summary>
        UWPA_LoRa,
        UWP_Bridge,
        Bridged_UWP_Device,
        CPT,
    }

    public enum ConnectionTypeEnum
    {
        RTU = 1,
        TCP,
        UWPA_LoRa,
        UWP_Bridge,
        Optoprog_over_bluetooth,
        Optoprog_over_USB,
        TCP_GATEWAY_RTU,
        CPT,
    }
}
