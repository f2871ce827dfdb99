/*
 * Tests that open pod 0 of the simulated wrapper through a UsbIO, load FPGA images written to a
 * temporary folder, and move data through the pod, which loops bulk writes back to bulk reads.
 * Each test gets a new UsbIO and folder, and Dispose releases both afterwards. Most tests must
 * call CreateHandle before the pod answers and SetupDone before pod I/O, because writes and reads
 * wait for it. Failures are checked through the text UsbIO logs, gathered in one in-memory
 * appender that each test clears first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using log4net.Appender;
using log4net.Config;
using Xunit;

namespace USB_IO_Managed.Tests
{
    /// <summary>
    /// Drives UsbIO as the host does; it finds the simulated pod by its own reflection. The tests
    /// share one log, so they stay in this one class, which xunit runs one test at a time.
    /// </summary>
    public class UsbIOTests : IDisposable
    {
        /// <summary>
        /// Static, so log4net is configured once per test run and every UsbIO log event lands in
        /// this appender.
        /// </summary>
        static readonly MemoryAppender Log = StartLog();
        readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory();
        /// <summary>
        /// Pod 0 is one of the two pods the simulated wrapper attaches; it stays closed until a
        /// test calls CreateHandle.
        /// </summary>
        readonly UsbIO _io = new UsbIO(0);

        static MemoryAppender StartLog()
        {
            MemoryAppender appender = new MemoryAppender();
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(UsbIO).Assembly), appender);
            return appender;
        }

        public UsbIOTests()
        {
            Log.Clear();
        }

        public void Dispose()
        {
            _io.Dispose();
            _dir.Delete(true);
        }

        /// <summary>
        /// Joins all messages with line breaks, so Assert.Contains can match text from any one
        /// event.
        /// </summary>
        static string Logged()
        {
            return string.Join("\n", Log.GetEvents().Select(e => e.RenderedMessage));
        }

        /// <summary>
        /// BitConverter writes each dword in machine byte order (little-endian on x86/x64), e.g.
        /// 0x0000abcd becomes cd ab 00 00. The simulated pod reads its usercode from the last four
        /// bytes, so an image's last dword becomes the usercode.
        /// </summary>
        string Image(string name, params uint[] dwords)
        {
            string path = Path.Combine(_dir.FullName, name);
            File.WriteAllBytes(path, dwords.SelectMany(BitConverter.GetBytes).ToArray());
            return path;
        }

        bool Write(uint ioIdentifier, params uint[] data)
        {
            return _io.WritePod(ref data, 2, 0, (uint)data.Length, 0, ioIdentifier, 0);
        }

        /// <summary>
        /// count starts at 99, so a result of 0 proves ReadPod wrote it; reads up to four dwords.
        /// </summary>
        uint ReadCount(uint ioIdentifier = 0)
        {
            uint[] data = new uint[4];
            uint count = 99;
            Assert.True(_io.ReadPod(ref data, 0x86, 0, ref count, 0, ioIdentifier));
            return count;
        }

        [Fact]
        public void CreateHandleOpensAttachedPodAndRefusesOthers()
        {
            Assert.True(_io.CreateHandle(0));

            using UsbIO missing = new UsbIO(7);
            Assert.False(missing.CreateHandle(7));
            Assert.Contains("Failed to create connection to device '7': pod not found", Logged());
        }

        [Fact]
        public void LoadFPGASkipsMatchingImageUnlessForced()
        {
            Assert.True(_io.CreateHandle(0));
            // The name carries version 0000abcd and the last dword is 0x0000abcd, so after this
            // load the pod's usercode matches the name.
            string path = Image("pod_fpga_0000abcd.bin", 0x12345678, 0x0000abcd);
            Assert.True(_io.LoadFPGA(path));

            File.Delete(path);
            // The file is gone, yet the unforced load succeeds: a matching version skips the load.
            // Forcing opens the file and fails with ERR_FPGA_FILE_OPEN_FAILED.
            Assert.True(_io.LoadFPGA(path));
            Assert.False(_io.LoadFPGA(path, true));
            Assert.Contains($"({USBErrors.ERR_FPGA_FILE_OPEN_FAILED}) FPGA file open error", Logged());
        }

        [Theory]
        [InlineData(0, USBErrors.ERR_FPGA_FILE_PROBLEM)]
        [InlineData(6, USBErrors.ERR_FPGA_LINE_TRANSLATION)]
        [InlineData(-1, USBErrors.ERR_FPGA_FILE_OPEN_FAILED)]
        public void LoadFPGARefusesBadImageFileWithItsCode(int size, int code)
        {
            Assert.True(_io.CreateHandle(0));
            string path = Path.Combine(_dir.FullName, "pod_fpga_0000abcd.bin");
            // Size 0 writes an empty file, size 6 writes six zero bytes, and -1 writes no file,
            // giving file problem, translation error and open failure.
            if (size >= 0)
                File.WriteAllBytes(path, new byte[size]);

            Assert.False(_io.LoadFPGA(path));
            Assert.Contains($"({code})", Logged());
        }

        /// <summary>
        /// No version in the name, a non-hex digit, and an empty version; each such image is loaded
        /// every time, so once the file is gone the second load fails.
        /// </summary>
        [Theory]
        [InlineData("plain.bin")]
        [InlineData("pod_fpga_0000abcg.bin")]
        [InlineData("a_fpga_.bin")]
        public void LoadFPGAAlwaysLoadsImageWithoutVersionInName(string name)
        {
            Assert.True(_io.CreateHandle(0));
            string path = Image(name, 0x0000abcd);
            Assert.True(_io.LoadFPGA(path));

            File.Delete(path);
            Assert.False(_io.LoadFPGA(path));
        }

        [Fact]
        public void LoadFPGAStopsWhenEmulatorUsercodeReadsZero()
        {
            Assert.True(_io.CreateHandle(0));
            // This image ends in 0, so the pod's usercode becomes 0. UsbIO then reports it cannot
            // read the current firmware version, and both forced and unforced loads fail.
            Assert.True(_io.LoadFPGA(Image("zero.bin", 0x0000abcd, 0)));

            string next = Image("pod_fpga_0000abcd.bin", 0x0000abcd);
            Assert.False(_io.LoadFPGA(next, true));
            Assert.Contains("Error in reading current firmware version", Logged());
            Assert.False(_io.LoadFPGA(next));
        }

        [Fact]
        public void WritePodLoopsBackThroughReadPod()
        {
            Assert.True(_io.CreateHandle(0));
            _io.SetupDone();
            uint[] data = { 0x11223344, 0x55667788, 0x99AABBCC };
            // PartialDWordOffset 2 makes the last dword carry two bytes: 10 bytes go out, and the
            // read returns 3 dwords, the last as 0x0000BBCC.
            Assert.True(_io.WritePod(ref data, 2, 0, 3, 0, 1, 2));

            uint[] back = new uint[3];
            uint count = 0;
            Assert.True(_io.ReadPod(ref back, 0x86, 0, ref count, 0, 2));
            Assert.Equal(3u, count);
            Assert.Equal(new uint[] { 0x11223344, 0x55667788, 0x0000BBCC }, back);
            // Nothing is left pending. The wrapper then answers a semaphore timeout, yet ReadPod
            // succeeds with a count of 0.
            Assert.Equal(0u, ReadCount());

            // A scheduled-I/O delegate that throws makes both WritePod and ReadPod return false,
            // and the failed read sets count to 0.
            Assert.Equal(0, _io.RegisterIOScheduledDelegate(id => throw new InvalidOperationException()));
            count = 99;
            Assert.False(_io.WritePod(ref data, 2, 0, 3, 0, 3, 0));
            Assert.False(_io.ReadPod(ref back, 0x86, 0, ref count, 0, 4));
            Assert.Equal(0u, count);
        }

        [Fact]
        public void PodIOFailsOnPodThatIsNotOpen()
        {
            // SetupDone only keeps the calls from waiting; without CreateHandle the wrapper
            // answers "pod not open".
            _io.SetupDone();
            uint[] data = new uint[1];
            uint count = 0;
            Assert.False(Write(1, 1));
            Assert.False(_io.ReadPod(ref data, 0x86, 0, ref count, 0, 2));
            Assert.Contains("pod not open", Logged());
        }

        async Task AssertWriteWaitsForSetupDone()
        {
            // If the write finishes within 200 ms it did not wait for SetupDone; once released it
            // must succeed within five seconds.
            Task<bool> write = Task.Run(() => Write(1, 1));
            Assert.NotSame(write, await Task.WhenAny(write, Task.Delay(200)));
            _io.SetupDone();
            Assert.True(await write.WaitAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task PodIOWaitsForSetupDoneAndLoadFPGAClosesTheGate()
        {
            Assert.True(_io.CreateHandle(0));
            await AssertWriteWaitsForSetupDone();

            // Loading an image makes pod I/O wait for SetupDone again.
            Assert.True(_io.LoadFPGA(Image("pod_fpga_0000abcd.bin", 0x0000abcd)));
            await AssertWriteWaitsForSetupDone();
        }

        [Fact]
        public void PodInformationIsReported()
        {
            Assert.True(_io.CreateHandle(0));
            string serial = null, assembly = null;
            uint version = 0;
            byte[] descriptor = new byte[18];
            Assert.True(_io.GetSerialNumber(ref serial));
            Assert.True(_io.GetAssemblyNumber(ref assembly));
            Assert.True(_io.GetDriverVersion(ref version));
            Assert.True(_io.GetDescriptor(1, descriptor));
            Assert.NotEmpty(serial);
            Assert.NotEmpty(assembly);
            Assert.NotEqual(0u, version);
            Assert.Equal(new byte[] { 18, 1 }, descriptor[..2]);

            // The simulated pod knows only descriptor type 1 (device).
            Assert.False(_io.GetDescriptor(2, descriptor));
        }

        [Fact]
        public void VendorRequestInGivesBackWhatOutSent()
        {
            Assert.True(_io.CreateHandle(0));
            byte[] sent = { 1, 2, 3, 4 };
            byte[] back = new byte[4];
            Assert.True(_io.SendVendorRequest(0, 0x40, 0, 0x10, 0, 0, 4, ref sent));
            Assert.True(_io.SendVendorRequest(1, 0xC0, 0, 0x10, 0, 0, 4, ref back));
            Assert.Equal(sent, back);
        }

        [Fact]
        public void ResetDropsPendingDataOfOpenPodOnly()
        {
            Assert.True(_io.CreateHandle(0));
            _io.SetupDone();
            Assert.True(Write(1, 1));
            Assert.True(_io.Reset());
            Assert.Equal(0u, ReadCount());

            using UsbIO closed = new UsbIO(1);
            // Pod 1 was never opened through CreateHandle, so Reset fails.
            Assert.False(closed.Reset());
        }

        [Fact]
        public void CancelBulkTransfersDropPendingData()
        {
            Assert.True(_io.CreateHandle(0));
            _io.SetupDone();
            Assert.True(Write(1, 1));
            Assert.True(_io.CancelBulkRead(0x86, 0));
            Assert.Equal(0u, ReadCount());

            Assert.True(Write(1, 1));
            Assert.True(_io.CancelBulkWrite(2, 0));
            Assert.Equal(0u, ReadCount());
        }

        [Fact]
        public void DeviceChangeHandlersHearOpenAndCloseUntilUnregistered()
        {
            List<string> heard = new List<string>();
            Assert.Equal(0, _io.RegisterDeviceChangeEvent(id => heard.Add($"in {id}"), id => heard.Add($"out {id}")));
            Assert.True(_io.CreateHandle(0));
            // CreateHandle triggers the plug-in handler and Dispose the unplug handler.
            _io.Dispose();
            Assert.Equal(new[] { "in 0", "out 0" }, heard);

            using UsbIO other = new UsbIO(1);
            other.RegisterDeviceChangeEvent(id => heard.Add($"in {id}"), id => heard.Add($"out {id}"));
            Assert.Equal(0, other.UnRegisterDeviceChangeEvent());
            Assert.True(other.CreateHandle(1));
            other.Dispose();
            // After UnRegisterDeviceChangeEvent, opening and closing pod 1 adds nothing.
            Assert.Equal(2, heard.Count);
        }

        [Fact]
        public void IOScheduledDelegateHearsTransfersUntilUnregistered()
        {
            Assert.True(_io.CreateHandle(0));
            _io.SetupDone();
            List<uint> heard = new List<uint>();
            Assert.Equal(0, _io.RegisterIOScheduledDelegate(heard.Add));
            Assert.True(Write(5, 1));
            ReadCount(6);
            // Each transfer reports its ioIdentifier to the delegate, in call order.
            Assert.Equal(new uint[] { 5, 6 }, heard);

            Assert.Equal(0, _io.UnRegisterIOScheduledDelegate());
            Assert.True(Write(7, 1));
            Assert.Equal(2, heard.Count);
        }

        [Fact]
        public void DisposeClosesThePodOnce()
        {
            int unplugged = 0;
            _io.RegisterDeviceChangeEvent(id => { }, id => unplugged++);
            Assert.True(_io.CreateHandle(0));
            _io.Dispose();
            // The test class's Dispose disposes _io a third time, so repeated Dispose must close
            // the pod only once.
            _io.Dispose();
            Assert.Equal(1, unplugged);
        }
    }
}
