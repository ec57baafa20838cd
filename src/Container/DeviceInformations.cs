/*
 * Holds a device's name, type, firmware version, upload state and next fragment number.
 */
namespace FirmwareUpdaterTcp.Container
{
    public class DeviceInformations
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public float FirmwareVersion { get; set; }
        public FirmwareUploadState UploadState { get; set; }
        public int NextFragmentNumber { get; set; }
    }
}
