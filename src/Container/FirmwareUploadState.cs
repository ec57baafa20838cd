/*
 * Outcomes an upload can report, stored in DeviceInformations.UploadState.
 */
namespace FirmwareUpdaterTcp.Container
{
    public enum FirmwareUploadState
    {
        Upload_Error,
        Upload_Ok,
        Upload_SDCardError,
        Upload_CRC_Error_Retry,
        Upload_Missing_Fragment

    }

}
