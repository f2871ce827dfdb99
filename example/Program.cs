// The start: a short console program that does the debug host's part with a UsbIO.
// dotnet run --project example -- <podID> <FPGA image file> [dword in hex ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using log4net;
using log4net.Config;
using USB_IO_Managed;

// Top-level statements, so each return gives the process exit code: 2 for wrong usage, 1 when the
// pod cannot be opened, 0 at the end.
if (args.Length < 2)
{
    Console.WriteLine("usage: <podID> <FPGA image file> [dword in hex ...]");
    return 2;
}
// uint.Parse throws on a pod ID that is not a decimal number. NumberStyles.HexNumber accepts no
// "0x" prefix, so "1A2B" parses and "0x1A2B" throws.
uint podID = uint.Parse(args[0]);
string image = args[1];
uint[] dwords = args.Skip(2).Select(a => uint.Parse(a, NumberStyles.HexNumber)).ToArray();

// Configures the log4net repository of the assembly that holds UsbIO, so UsbIO's own log goes to
// the console; the Info threshold drops Debug events.
log4net.Repository.ILoggerRepository repository = LogManager.GetRepository(typeof(UsbIO).Assembly);
BasicConfigurator.Configure(repository);
repository.Threshold = log4net.Core.Level.Info;

UsbIO io = new UsbIO(podID);
// Registered before CreateHandle because the simulated wrapper calls the plug-in handler when a
// pod is opened, so this order lets the open be printed.
int registered = io.RegisterDeviceChangeEvent(id => Console.WriteLine($"plugged in {id}"), id => Console.WriteLine($"unplugged {id}"));
Console.WriteLine($"RegisterDeviceChangeEvent: {registered}");
// A pod that cannot be opened is disposed and the program stops before any pod I/O.
if (!io.CreateHandle(podID))
{
    Console.WriteLine($"CreateHandle({podID}): false, the pod could not be opened");
    io.Dispose();
    return 1;
}
Console.WriteLine($"CreateHandle({podID}): true");
Console.WriteLine($"RegisterIOScheduledDelegate: {io.RegisterIOScheduledDelegate(id => Console.WriteLine($"I/O scheduled {id}"))}");

string serial = null, assembly = null;
uint driverVersion = 0;
// A USB device descriptor is 18 bytes long; descriptor type 1 asks for it, and only its first four
// bytes are printed.
byte[] descriptor = new byte[18];
Console.WriteLine($"IsSim: {io.IsSim()}");
Console.WriteLine($"GetSerialNumber: {io.GetSerialNumber(ref serial)}, {serial}");
Console.WriteLine($"GetAssemblyNumber: {io.GetAssemblyNumber(ref assembly)}, {assembly}");
Console.WriteLine($"GetDriverVersion: {io.GetDriverVersion(ref driverVersion)}, 0x{driverVersion:X8}");
Console.WriteLine($"GetDescriptor(1): {io.GetDescriptor(1, descriptor)}, {Hex(descriptor.Take(4), "X2")}");

Console.WriteLine($"LoadFPGA({image}): {io.LoadFPGA(image)}");
// WritePod and ReadPod wait until SetupDone has been called, and LoadFPGA makes them wait again,
// so SetupDone must come after LoadFPGA.
io.SetupDone();
Console.WriteLine("SetupDone");

if (dwords.Length == 0)
    Console.WriteLine("WritePod: no dwords given, none written");
else
    Console.WriteLine($"WritePod({Hex(dwords, "X8")}): {io.WritePod(ref dwords, 2, 0, (uint)dwords.Length, 0, 1, 0)}");
// Sized to the dwords sent; only the first dwordsRead entries are printed, since a short read
// leaves the rest as zero.
uint[] back = new uint[dwords.Length];
uint dwordsRead = 0;
// 0x86 is an IN endpoint in USB numbering (bit 7 set). The simulated pod loops bulk data back, so
// this returns what WritePod sent to endpoint 2.
bool read = io.ReadPod(ref back, 0x86, 0, ref dwordsRead, 0, 2);
Console.WriteLine($"ReadPod: {read}, {dwordsRead} dword(s): {Hex(back.Take((int)dwordsRead), "X8")}");

byte[] sent = { 1, 2, 3, 4 };
byte[] got = new byte[sent.Length];
// 0x40 and 0xC0 are vendor requests host-to-device and device-to-host. Both use request 0x10, so
// the IN request gets back the bytes that the OUT request stored.
Console.WriteLine($"SendVendorRequest OUT: {io.SendVendorRequest(0, 0x40, 0, 0x10, 0, 0, (uint)sent.Length, ref sent)}, {Hex(sent, "X2")}");
Console.WriteLine($"SendVendorRequest IN: {io.SendVendorRequest(1, 0xC0, 0, 0x10, 0, 0, (uint)got.Length, ref got)}, {Hex(got, "X2")}");

Console.WriteLine($"CancelBulkWrite: {io.CancelBulkWrite(2, 0)}");
Console.WriteLine($"CancelBulkRead: {io.CancelBulkRead(0x86, 0)}");
Console.WriteLine($"Reset: {io.Reset()}");

// Unregistering first means Dispose, which closes the pod, calls no unplug handler here.
Console.WriteLine($"UnRegisterIOScheduledDelegate: {io.UnRegisterIOScheduledDelegate()}");
Console.WriteLine($"UnRegisterDeviceChangeEvent: {io.UnRegisterDeviceChangeEvent()}");
io.Dispose();
Console.WriteLine("Dispose: done");
return 0;

// Formats each value with the given format and joins them with spaces; for example, bytes {1, 2}
// with "X2" give "01 02".
static string Hex<T>(IEnumerable<T> values, string format) where T : IFormattable
{
    return string.Join(" ", values.Select(v => v.ToString(format, null)));
}
