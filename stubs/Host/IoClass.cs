// Stand-in for the debug host's IoClass and IOScheduledDelegate: the host hands these to the I/O
// class it loads. Only the members that UsbIO overrides or calls are here.
using System;

namespace Intel.DAL.Services.Rdpi.Private.Host.Impl
{
    public delegate void IOScheduledDelegate(uint ioIdentifier);

    public abstract class IoClass : IDisposable
    {
        public abstract bool CreateHandle(uint podID);
        public abstract int RegisterIOScheduledDelegate(IOScheduledDelegate ioScheduledDelegate);
        public abstract int UnRegisterIOScheduledDelegate();
        public abstract bool LoadFPGA(string firmwareFile);
        public abstract bool GetAssemblyNumber(ref string assemblyNumber);
        public abstract bool GetSerialNumber(ref string serialNumber);
        public abstract bool GetDriverVersion(ref uint driverVersion);
        public abstract bool GetDescriptor(int decriptorType, byte[] Buffer);
        public abstract bool IsSim();
        public abstract bool ReadPod(ref uint[] data, byte endPoint, uint offset, ref uint dwordsReturned, uint channelNumber, uint ioIdentifier);
        public abstract bool WritePod(ref uint[] data, byte endPoint, uint offset, uint dwLen, uint channelNumber, uint ioIdentifier, uint PartialDWordOffset);
        public abstract bool SendVendorRequest(byte direction, byte requestType, byte recepient,
                                    byte request, UInt16 value, UInt16 index, UInt32 nBufferSize, ref byte[] data);
        public abstract bool Reset();
        public abstract void SetupDone();
        public abstract bool CancelBulkWrite(uint pipeNumber, uint channelNumber);
        public abstract bool CancelBulkRead(uint pipeNumber, uint channelNumber);

        public virtual void Dispose()
        {
        }
    }
}
