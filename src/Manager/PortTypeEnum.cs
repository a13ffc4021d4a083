/*
 * Kinds of communication port, numbered in steps of ten.
 */
namespace JALREREN.Electron.Wrapper.Manager
{
    public enum PortTypeEnum
    {
        Generic=10,
        LoRa = 20,
        OptoprogUSB = 30,
        Bluetooth = 40,

        CPT = 50,
    }
}
