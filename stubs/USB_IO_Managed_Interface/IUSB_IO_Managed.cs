// Stand-in for the wrapper's interface assembly: the contract between UsbIO and the wrapper
// assembly that it loads by reflection. Every method answers 0 or an error code.
using System.Text;

namespace USB_IO_Managed_Interface
{
    public delegate void USBNotifyEvent(uint podID);

    public delegate void USBIOScheduledDelegate(uint ioIdentifier);

    public enum EXDPBoardType { EXDP_UNKNOWN, EXDP_MDF_EMU }

    public interface IUSB_IO_Managed
    {
        int CreateConnection(uint podID);
        int DestroyConnection(uint podID);
        int GetErrorMessage(int errorCode, StringBuilder message, int size);
        int GetOSErrorCode(uint podID, ref uint osErrorCode);
        int GetOSErrorMessage(uint podID, ref string osErrorMessage);
        int GetUserCode(uint podID, ref uint userCode);
        int GetPodType(uint podID, ref EXDPBoardType boardType);
        int ConfigLCA(uint podID, uint address, uint mode, uint size, byte[] buffer, ref uint dataRead);
        int BulkRead(uint podID, byte endPoint, uint length, ref uint bytesRead, uint[] data, uint channelNumber, uint ioIdentifier);
        int BulkWrite(uint podID, byte endPoint, uint length, uint[] data, uint channelNumber, uint ioIdentifier);
        int CancelBulkWrite(uint podID, uint pipeNumber, uint channelNumber);
        int CancelBulkRead(uint podID, uint pipeNumber, uint channelNumber);
        int RegisterDeviceChangeEvent(USBNotifyEvent plugIn, USBNotifyEvent unplug);
        int UnRegisterDeviceChangeEvent();
        int RegisterUSBIOScheduledDelegate(uint podID, USBIOScheduledDelegate ioScheduledDelegate);
        int UnRegisterUSBIOScheduledDelegate(uint podID);
        int GetSerialNum(uint podID, StringBuilder serialNumber, int size);
        int GetAssemblyNum(uint podID, StringBuilder assemblyNumber, int size);
        int GetDriverVersion(uint podID, ref uint driverVersion);
        int GetDescriptor(uint podID, int descriptorType, byte[] buffer);
        int SendVendorRequest(uint podID, byte direction, byte requestType, byte recepient,
                              byte request, ushort value, ushort index, uint bufferSize, byte[] data);
        int Reset(uint podID);
    }
}
