// Stand-in for the x64 wrapper assembly: it simulates the pod and its USB driver, which these
// machines lack. Pods 0 and 1 are attached; bulk transfers loop back through the pod.
using System;
using System.Collections.Generic;
using System.Text;
using USB_IO_Managed_Interface;

namespace USB_IO_Managed
{
    public class USB_IO_Managed_x64 : IUSB_IO_Managed
    {
        // ERR_SEM_TIMEOUT as UsbIO knows it; the other codes are the simulated pod's own.
        const int ERR_SEM_TIMEOUT = 0x00000008;
        const int ERR_POD_NOT_FOUND = 0x00007F01;
        const int ERR_POD_NOT_OPEN = 0x00007F02;
        const int ERR_UNKNOWN_DESCRIPTOR = 0x00007F03;
        const uint SIM_DRIVER_VERSION = 0x00010000;
        const string SIM_ASSEMBLY_NUMBER = "SIM-EXDP-EMU-01";

        static readonly Dictionary<int, string> _messages = new Dictionary<int, string>
        {
            { 0x00000000, "success" },
            { 0x00000001, "internal error" },
            { 0x00000006, "memory allocation failure" },
            { ERR_SEM_TIMEOUT, "semaphore timeout" },
            { 0x00000009, "operation aborted" },
            { 0x00003F01, "FPGA file open error" },
            { 0x00003F34, "FPGA file problem" },
            { 0x00003F37, "FPGA file translation error" },
            { ERR_POD_NOT_FOUND, "pod not found" },
            { ERR_POD_NOT_OPEN, "pod not open" },
            { ERR_UNKNOWN_DESCRIPTOR, "unknown descriptor type" },
        };

        class Pod
        {
            public bool Open;
            public byte[] Image;
            public readonly List<byte> Pending = new List<byte>();
            public readonly Dictionary<byte, byte[]> VendorData = new Dictionary<byte, byte[]>();
            public USBIOScheduledDelegate IOScheduled;
        }

        readonly Pod[] _pods = { new Pod(), new Pod() };
        USBNotifyEvent _plugIn;
        USBNotifyEvent _unplug;

        public static USB_IO_Managed_x64 CreateWrapper()
        {
            return new USB_IO_Managed_x64();
        }

        int OnOpenPod(uint podID, Action<Pod> action)
        {
            if (podID >= _pods.Length || !_pods[podID].Open)
                return ERR_POD_NOT_OPEN;
            lock (_pods[podID])
            {
                action(_pods[podID]);
            }
            return 0;
        }

        static int WriteText(StringBuilder target, int size, string text)
        {
            target.Clear();
            target.Append(text, 0, Math.Min(text.Length, size));
            return 0;
        }

        public int CreateConnection(uint podID)
        {
            if (podID >= _pods.Length)
                return ERR_POD_NOT_FOUND;
            _pods[podID].Open = true;
            _plugIn?.Invoke(podID);
            return 0;
        }

        public int DestroyConnection(uint podID)
        {
            int ret = OnOpenPod(podID, pod => pod.Open = false);
            if (ret == 0)
                _unplug?.Invoke(podID);
            return ret;
        }

        public int GetErrorMessage(int errorCode, StringBuilder message, int size)
        {
            if (!_messages.TryGetValue(errorCode, out string text))
                text = String.Format("unknown error 0x{0:X8}", errorCode);
            return WriteText(message, size, text);
        }

        public int GetOSErrorCode(uint podID, ref uint osErrorCode)
        {
            osErrorCode = 0;
            return 0;
        }

        public int GetOSErrorMessage(uint podID, ref string osErrorMessage)
        {
            osErrorMessage = "";
            return 0;
        }

        public int GetUserCode(uint podID, ref uint userCode)
        {
            uint code = 0xFFFFFFFF;
            int ret = OnOpenPod(podID, pod =>
            {
                if (pod.Image != null)
                    code = BitConverter.ToUInt32(pod.Image, pod.Image.Length - 4);
            });
            if (ret == 0)
                userCode = code;
            return ret;
        }

        public int GetPodType(uint podID, ref EXDPBoardType boardType)
        {
            int ret = OnOpenPod(podID, pod => { });
            if (ret == 0)
                boardType = EXDPBoardType.EXDP_MDF_EMU;
            return ret;
        }

        public int ConfigLCA(uint podID, uint address, uint mode, uint size, byte[] buffer, ref uint dataRead)
        {
            int ret = OnOpenPod(podID, pod => pod.Image = buffer.AsSpan(0, (int)size).ToArray());
            if (ret == 0)
                dataRead = size;
            return ret;
        }

        public int BulkWrite(uint podID, byte endPoint, uint length, uint[] data, uint channelNumber, uint ioIdentifier)
        {
            return OnOpenPod(podID, pod =>
            {
                pod.IOScheduled?.Invoke(ioIdentifier);
                for (int i = 0; i < length; i++)
                    pod.Pending.Add((byte)(data[i / 4] >> (8 * (i % 4))));
            });
        }

        public int BulkRead(uint podID, byte endPoint, uint length, ref uint bytesRead, uint[] data, uint channelNumber, uint ioIdentifier)
        {
            int count = 0;
            int ret = OnOpenPod(podID, pod =>
            {
                pod.IOScheduled?.Invoke(ioIdentifier);
                count = (int)Math.Min(length, pod.Pending.Count);
                for (int i = 0; i < count; i++)
                {
                    if (i % 4 == 0)
                        data[i / 4] = 0;
                    data[i / 4] |= (uint)pod.Pending[i] << (8 * (i % 4));
                }
                pod.Pending.RemoveRange(0, count);
            });
            if (ret != 0)
                return ret;
            bytesRead = (uint)count;
            return count == 0 ? ERR_SEM_TIMEOUT : 0;
        }

        public int CancelBulkWrite(uint podID, uint pipeNumber, uint channelNumber)
        {
            return OnOpenPod(podID, pod => pod.Pending.Clear());
        }

        public int CancelBulkRead(uint podID, uint pipeNumber, uint channelNumber)
        {
            return OnOpenPod(podID, pod => pod.Pending.Clear());
        }

        public int RegisterDeviceChangeEvent(USBNotifyEvent plugIn, USBNotifyEvent unplug)
        {
            _plugIn = plugIn;
            _unplug = unplug;
            return 0;
        }

        public int UnRegisterDeviceChangeEvent()
        {
            _plugIn = null;
            _unplug = null;
            return 0;
        }

        public int RegisterUSBIOScheduledDelegate(uint podID, USBIOScheduledDelegate ioScheduledDelegate)
        {
            return OnOpenPod(podID, pod => pod.IOScheduled = ioScheduledDelegate);
        }

        public int UnRegisterUSBIOScheduledDelegate(uint podID)
        {
            return OnOpenPod(podID, pod => pod.IOScheduled = null);
        }

        public int GetSerialNum(uint podID, StringBuilder serialNumber, int size)
        {
            return OnOpenPod(podID, pod => WriteText(serialNumber, size, String.Format("SIM{0:D6}", podID)));
        }

        public int GetAssemblyNum(uint podID, StringBuilder assemblyNumber, int size)
        {
            return OnOpenPod(podID, pod => WriteText(assemblyNumber, size, SIM_ASSEMBLY_NUMBER));
        }

        public int GetDriverVersion(uint podID, ref uint driverVersion)
        {
            int ret = OnOpenPod(podID, pod => { });
            if (ret == 0)
                driverVersion = SIM_DRIVER_VERSION;
            return ret;
        }

        public int GetDescriptor(uint podID, int descriptorType, byte[] buffer)
        {
            // bLength, bDescriptorType, bcdUSB 0x0200, class/subclass/protocol, max packet 64,
            // vendor and product 0, bcdDevice 1.00, string indexes, one configuration.
            byte[] device = { 18, 1, 0x00, 0x02, 0, 0, 0, 64, 0, 0, 0, 0, 0x00, 0x01, 1, 2, 3, 1 };
            int ret = OnOpenPod(podID, pod => { });
            if (ret == 0 && descriptorType != 1)
                return ERR_UNKNOWN_DESCRIPTOR;
            if (ret == 0)
                Array.Copy(device, buffer, Math.Min(device.Length, buffer.Length));
            return ret;
        }

        public int SendVendorRequest(uint podID, byte direction, byte requestType, byte recepient,
                                     byte request, ushort value, ushort index, uint bufferSize, byte[] data)
        {
            return OnOpenPod(podID, pod =>
            {
                if (direction == 0)
                {
                    pod.VendorData[request] = data.AsSpan(0, (int)bufferSize).ToArray();
                }
                else
                {
                    pod.VendorData.TryGetValue(request, out byte[] kept);
                    for (int i = 0; i < bufferSize; i++)
                        data[i] = (kept != null && i < kept.Length) ? kept[i] : (byte)0;
                }
            });
        }

        public int Reset(uint podID)
        {
            return OnOpenPod(podID, pod => pod.Pending.Clear());
        }
    }
}
