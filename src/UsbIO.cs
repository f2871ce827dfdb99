/*
 * Implements IoClass for one pod by forwarding to a managed wrapper object that is loaded by
 * reflection, choosing the x86 or x64 assembly to match the process. The constructor loads the
 * wrapper, and CreateHandle opens the connection. Reads, writes, vendor requests, queries and
 * resets then pass _podID to the wrapper, turn its int status into a bool and log failures with
 * both the library and the OS error text. The _setupDone gate starts unset and is reset by
 * LoadFPGA, so ReadPod and WritePod block until SetupDone is called. Dispose destroys the
 * connection and drops the wrapper.
 */
using System;
using System.Text;
using log4net;
using Intel.DAL.Services.Rdpi.Private.Host.Impl;
using System.Reflection;
using USB_IO_Managed_Interface;
using System.Threading;

namespace USB_IO_Managed
{
    /// <summary>
    /// C# wrapper of C++ USB_IO_Managed_x64/_x86 managed dlls, which provides all needed methods to run cclib.
    /// </summary>
    public class UsbIO : IoClass
    {
        #region Members
        private ILog _log = LogManager.GetLogger(typeof(UsbIO));
         
        /// <summary>
        /// Sentinel meaning no connection is held; Dispose sets _podID back to it, so a second
        /// Dispose skips DestroyConnection.
        /// </summary>
        private const uint INVALID_podID = 999999;

        /// <summary>
        /// Static, so each RegisterDeviceChangeEvent call on any instance replaces the callbacks
        /// held for all instances.
        /// </summary>
        static USBNotifyEvent m_plugin;
        static USBNotifyEvent m_plugout;
   
        private uint _podID = INVALID_podID;
        /// <summary>
        /// Kept in a field, so the delegate given to the wrapper stays reachable as long as this
        /// object is.
        /// </summary>
        private USBIOScheduledDelegate m_USBIOScheduledDelegate;
        private IUSB_IO_Managed _managedWrapper = null;
        /// <summary>
        /// Manual-reset gate, created unsignaled: SetupDone releases every waiter in ReadPod and
        /// WritePod, and the gate stays open until LoadFPGA resets it.
        /// </summary>
        private EventWaitHandle _setupDone = new EventWaitHandle(false, EventResetMode.ManualReset);
        #endregion

        /// <summary>
        /// Loads the wrapper at once, so a missing assembly or type surfaces here as a
        /// USBIOManagedException; no connection is opened.
        /// </summary>
        public UsbIO(uint podID)
        {
            _log.DebugFormat("UsbIO(uint podID = \"{0}\"): in", podID);
            _podID = podID;
            _InitManagedWrapper();
            _log.DebugFormat("UsbIO(): out");
        }

        private void _InitManagedWrapper()
        {
            // Acts only while _managedWrapper is null, which is before the first load or after
            // Dispose cleared it.
            if (_managedWrapper == null)
            {
                string assemblyName = "USB_IO_Managed_x86";
                string typeName = "USB_IO_Managed.USB_IO_Managed_x86";
                // IntPtr.Size is 8 only in a 64-bit process, which selects the x64 assembly and
                // type; otherwise the x86 pair is kept.
                if (System.IntPtr.Size == 8)
                {
                    assemblyName = "USB_IO_Managed_x64";
                    typeName = "USB_IO_Managed.USB_IO_Managed_x64";
                }
                try
                {
                    System.Reflection.Assembly a = Assembly.Load(assemblyName);
                    System.Type t = a.GetType(typeName);

                    if (t != null)
                    {
                        try
                        {
                            // CreateWrapper is invoked as a static method with no arguments; a
                            // result that does not implement IUSB_IO_Managed leaves
                            // _managedWrapper null without throwing.
                            object o = t.InvokeMember("CreateWrapper", System.Reflection.BindingFlags.InvokeMethod, null, null, null);
                            _managedWrapper = o as IUSB_IO_Managed;
                        }

                        catch (Exception ex)
                        {
                            throw new USBIOManagedException(String.Format("(While instantiating USB_IO_Managed Wrapper class) -- {0}", ex.Message));
                        }
                    }
                    else
                        throw new USBIOManagedException(String.Format("Failed to get the {0} type so cannot instantiate USB_IO_Managed Wrapper class.", typeName));
                }
                catch (Exception ex)
                {
                    // Every failure above, including the USBIOManagedExceptions thrown inside this
                    // try, is wrapped again with the original kept as the inner exception.
                    throw new USBIOManagedException("Failed to load USB_IO_Managed Wrapper assembly", ex);
                }
            }
        }

        private void _LogError(string source, int ioManagedErrorCode)
        {
            // Skips all work, including both OS-error queries, when error logging is off.
            // Otherwise it logs the library text for the code, then the OS code and message for
            // this pod.
            if (_log.IsErrorEnabled)
            {
                StringBuilder sbErrorString = new StringBuilder(512);
                _managedWrapper.GetErrorMessage(ioManagedErrorCode, sbErrorString, sbErrorString.Capacity);
                _log.ErrorFormat("{0}: ({1}) {2}", source, ioManagedErrorCode, sbErrorString);

                uint nOSErrorCode = 0;
                string sOSErrorString = null;
                _managedWrapper.GetOSErrorCode(_podID, ref nOSErrorCode);
                _managedWrapper.GetOSErrorMessage(_podID, ref sOSErrorString);
                // X8 prints the OS code as eight upper-case hex digits, e.g. 5 as 00000005.
                _log.ErrorFormat("{0} OS Error (0x{1:X8}): {2}", source,  nOSErrorCode, sOSErrorString);
            }
        }

        /// <summary>
        /// Check the status of boards if user has tetered USB or Functional
        /// </summary>
        /// <param name="firmwareFile"></param>
        /// <param name="loaded"></param>
        /// <returns></returns>
        protected int IsFirmwareLoaded(string firmwareFile, ref bool loaded)
        {
            uint ulBoardVersion = 0;
            EXDPBoardType eBoardType = EXDPBoardType.EXDP_UNKNOWN;

            // The GetUserCode status becomes the return value. eBoardType keeps EXDP_UNKNOWN
            // unless GetPodType fills it, and in that case the retry below is skipped.
            int ret = _managedWrapper.GetUserCode(_podID, ref ulBoardVersion);
            _managedWrapper.GetPodType(_podID, ref eBoardType);

            if (eBoardType == EXDPBoardType.EXDP_MDF_EMU)
            { // checking Bress card usercode
              // first we should have to check for user code 0xFFFFFFFF or 'd 0
              // 0xFFFFFFFF could be error or if no firmware is loaded
              // 0 means we need to check again

                // failsafe check as we are observing weird Bress failures even though bress remains functional#
                if ((ulBoardVersion == 0xFFFFFFFF) || (ulBoardVersion == 0) || (ret != 0))
                {
                    _log.DebugFormat("UsbIO(): IsFirmwareLoaded : GetUserCode returned user code 0xFFFFFFFF or 0 or returned error, checking again");

                    // Waits half a second before a single retry, whose status replaces the first
                    // one.
                    Thread.Sleep(500);
                    ret = _managedWrapper.GetUserCode(_podID, ref ulBoardVersion);
                    if ((ret == 0) && (ulBoardVersion == 0))
                    { // the valid user code should not be 0 so ignoring it and forcing other criteria for program irrespective of ret value
                        _log.DebugFormat("UsbIO(): IsFirmwareLoaded : GetUserCode returned user code 0 in second attempt");
                        // A retry that succeeds but still reads 0 is turned into
                        // ERR_INTERNAL_ERROR, which LoadFPGA treats as an unreadable board for
                        // this type.
                        ret = USBErrors.ERR_INTERNAL_ERROR;
                    }
                }
            }

            _log.DebugFormat("UsbIO: IsFirmwareLoaded : Current programmed FPGA Version = {0:x}", ulBoardVersion);

            uint ulFileFPGAVersion = UsercodeFromFilename(firmwareFile);

            // Set even when ret is non-zero; e.g. a board code of 0x12ab34cd matches a file named
            // x_fpga_12ab34cd.bin.
            loaded = (ulFileFPGAVersion == ulBoardVersion);

            return ret;
        }

        /// <summary>
        /// Responsible to Read RD data from USB drivers thru USB_Library.dll 
        /// </summary>
        /// <returns></returns>
        protected bool ReadPodInt(uint[] data, byte endPoint, uint offset, ref uint dwordsReturned, uint channelNumber, uint ioIdentifier)
        {
            // Buffer size in bytes at four per element, e.g. 16 elements give 64.
            uint dwLen = (uint)(data.Length * 4);
            uint dwRead = 0;
            int nRetVal = 0;

            _log.DebugFormat("ReadPodInt(endPoint = {0}, offset = {1}) in", endPoint, offset);

            _log.DebugFormat("ReadPodInt(): Calling BulkRead() buffer length {0} Bytes ({1} Dwords)", dwLen, data.Length);
            try
            {
                // Exceptions from the wrapper become ERR_INTERNAL_ERROR, so this method returns
                // false instead of throwing.
                nRetVal = _managedWrapper.BulkRead(_podID, endPoint, dwLen, ref dwRead, data, channelNumber, ioIdentifier);
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("ReadPodInt() exception!{0}{1}", Environment.NewLine, ex);
                nRetVal = USBErrors.ERR_INTERNAL_ERROR;
            }

            if (nRetVal != 0)
            {
                // Any failure, including the two ignored codes below, reports zero dwords.
                dwordsReturned = 0;

                // Aborted and timed-out reads count as empty successful reads: the method returns
                // true with dwordsReturned 0.
                if (nRetVal == USBErrors.ERR_OPERATION_ABORTED)
                {
                    _log.DebugFormat("ReadPodInt(): NOTHING TO READ: BulkRead() returned with ERR_OPERATION_ABORTED ({0}) (This is ignored)", nRetVal);
                    nRetVal = 0;
                }
                else if (nRetVal == USBErrors.ERR_SEM_TIMEOUT)
                {
                    _log.DebugFormat("ReadPodInt(): NOTHING TO READ: BulkRead() returned with ERR_SEM_TIMEOUT ({0})(This is ignored)", nRetVal);
                    nRetVal = 0;
                }
                else
                {
                    _LogError("ReadPodInt()", nRetVal);
                }
            }
            else
            {
                // Rounds the byte count up to whole dwords: 64 bytes give 16 and 5 bytes give 2.
                dwordsReturned = (dwRead + 3) / 4;
                _log.DebugFormat("ReadPodInt(): BulkRead() returned {0} dword(s) ({1} byte(s))", dwordsReturned, dwRead);
            }

            _log.DebugFormat("ReadPodInt() out");

            return (nRetVal == 0);
        }

        /// <summary>
        /// Responsible to write RD data to USB driver thru USB_Library.dll 
        /// </summary>
        /// <returns></returns>
        protected bool WritePodInt(uint[] data, byte endPoint, uint offset, uint dwLen, uint channelNumber, uint ioIdentifier, uint PartialDWordOffset)
        {
            // The log arguments read data[0] even when debug logging is off, so data must hold at
            // least one element.
            _log.DebugFormat("WritePodInt(): Calling _cboard->_BulkWrite() write buffer {0} dwords. Length is {1} dwords ({2} bytes) firstDW is {3:x8}",
                data.Length, dwLen, (dwLen * 4), data[0]);

            int nRetVal = 0;
            try
            {
                // Sends dwLen*4 minus PartialDWordOffset bytes, e.g. dwLen 3 with offset 2 sends
                // 10. The arithmetic is unsigned, so the offset must not exceed dwLen*4.
                nRetVal = _managedWrapper.BulkWrite(_podID, endPoint, dwLen*4 - PartialDWordOffset, data, channelNumber, ioIdentifier);
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("WritePodInt() exception!{0}{1}", Environment.NewLine, ex);
                nRetVal = USBErrors.ERR_INTERNAL_ERROR;
            }

            if (nRetVal != 0)
            {
                _LogError("WritePodInt()", nRetVal);
            }

            return (nRetVal == 0);
        }

        /// <summary>
        /// Responsible to derive Usercode version from File name/Location
        /// </summary>
        /// <returns></returns>
        protected uint UsercodeFromFilename(string pathname)
        {
            // Stays 0 whenever no version can be parsed, which is the value callers compare
            // against.
            UInt32 ulFileVersion = 0;

            // Paths of 8 characters or fewer are not examined.
            if (!string.IsNullOrEmpty(pathname) && (pathname.Length > 8))
            {
                string filename;
                int i = -1;
                int j = -1;

                filename = pathname.ToLower();

                // The marker is searched for in the whole lower-cased path, directories included,
                // so upper-case hex digits are accepted as well.
                if (-1 != filename.IndexOf("_fpga_"))
                {
                    // Forward slashes become backslashes, so the last separator of either kind
                    // cuts off the directory.
                    filename = filename.Replace('/', '\\');
                    i = filename.LastIndexOf('\\');

                    if (i != -1)
                    {
                        filename = filename.Substring(i + 1);
                    }

                    // Only the last extension is removed: x_fpga_0000abcd.bin becomes
                    // x_fpga_0000abcd.
                    j = filename.LastIndexOf('.');

                    if (j != -1)
                    {
                        filename = filename.Substring(0, j);
                    }

                    /* Now reverse parse the version from the filename. */
                    string hexBuf = filename.Substring(Math.Max(0, filename.Length - 8));

                    // The last 8 characters of the name are read as hex, most significant digit
                    // first: _fpga_12ab34cd yields 0x12AB34CD. A name shorter than 8 characters
                    // leaves 0.
                    if (hexBuf.Length == 8)
                    {
                        /* Parse the digits, starting with the most significant digit. */
                        while (hexBuf.Length > 0)
                        {
                            /* Make room for the new digit. */
                            ulFileVersion <<= 4;

                            /* Handle the digit. */
                            if (('0' <= hexBuf[0]) && (hexBuf[0] <= '9'))
                            {
                                ulFileVersion += (uint)(hexBuf[0] - '0');
                            }
                            else if (('a' <= hexBuf[0]) && (hexBuf[0] <= 'f'))
                            {
                                // Letters map to 10 through 15, e.g. 'c' gives 0xa + 2 = 12.
                                ulFileVersion += (uint)(0xa + (hexBuf[0] - 'a'));
                            }
                            else
                            {
                                /* It was an invalid character: throw the version number away... */
                                _log.ErrorFormat("UserCodeFromFileName(): invalid digit found in version '{0}': '{1}'",filename,hexBuf[0]);
                                // One bad character discards the digits already read, e.g.
                                // 12ab34cg yields 0.
                                ulFileVersion = 0;
                                break;
                            }

                            /* Chop off the digit we just handled. */
                            hexBuf = hexBuf.Substring(1);
                        }
                    }
                }
                else
                {
                    _log.ErrorFormat("UserCodeFromFileName(): \"_fpga_\" not found in pathname '{0}'", pathname);
                }
            }
            return ulFileVersion;
        }

        /// <summary>
        /// Stores the callbacks in the static fields before touching the wrapper, reloads the
        /// wrapper if Dispose cleared it and returns the wrapper's status unchanged.
        /// </summary>
        public int RegisterDeviceChangeEvent(USBNotifyEvent plugIn, USBNotifyEvent unplug)
        {
            m_plugin = plugIn;
            m_plugout = unplug;
            _InitManagedWrapper();
            
            // Still null when CreateWrapper returned an object that does not implement
            // IUSB_IO_Managed.
            if (_managedWrapper == null)
            {
                throw new USBIOManagedException("The USB_IO_Managed object is not available!");
            }

            return _managedWrapper.RegisterDeviceChangeEvent(plugIn, unplug);
        }


        public int UnRegisterDeviceChangeEvent()
        {
            // Reloads the wrapper if needed before unregistering, just as registration does.
            _InitManagedWrapper();

            if (_managedWrapper == null)
            {
                throw new USBIOManagedException("The USB_IO_Managed object is not available!");
            }

            return _managedWrapper.UnRegisterDeviceChangeEvent();
        }


        #region public methods

            /// <summary>
            /// Responsible to populate the handles against each ports, which are opened
            /// </summary>
            /// <returns></returns>
            public override bool CreateHandle(uint podID)
            {
                _log.DebugFormat("CreateHandle(uint podID = {0}) in", podID);


                // Connects using the podID argument, while every other call here addresses the
                // _podID given to the constructor.
                int retValue = _managedWrapper.CreateConnection(podID);
                if (retValue != 0)
                {
                    StringBuilder sbErrorString = new StringBuilder(512);
                    _managedWrapper.GetErrorMessage(retValue, sbErrorString, sbErrorString.Capacity);
                    _log.ErrorFormat("Failed to create connection to device '{0}': {1}", podID, sbErrorString);
                }

                _log.Debug("CreateHandle() out");

                return (retValue==0);
            }

        public override int RegisterIOScheduledDelegate(IOScheduledDelegate ioScheduledDelegate)
        {
            if (_managedWrapper == null)
            {
                throw new USBIOManagedException("The USB_IO_Managed object is not available!");
            }

            // The caller's delegate is adapted to the wrapper's delegate type through its Invoke
            // method, and this new delegate is the one registered for _podID.
            m_USBIOScheduledDelegate = new USB_IO_Managed_Interface.USBIOScheduledDelegate(ioScheduledDelegate.Invoke);

            return _managedWrapper.RegisterUSBIOScheduledDelegate(_podID, m_USBIOScheduledDelegate);
        }

        public override int UnRegisterIOScheduledDelegate()
        {
            if (_managedWrapper == null)
            {
                throw new USBIOManagedException("The USB_IO_Managed object is not available!");
            }

            return _managedWrapper.UnRegisterUSBIOScheduledDelegate(_podID);
        }


        public virtual bool LoadFPGA(string firmwareFile, bool forceLoad)
        {
            _log.DebugFormat("LoadFPGA(firmwareFile = \"{0}\", forceload = {1}) in", firmwareFile, forceLoad);

            if (_setupDone != null)
            {
                // Reset before anything else, so from here on ReadPod and WritePod block until
                // SetupDone is called, whether the load succeeds or fails.
                _setupDone.Reset();
            }

            bool firmwarecheck = false;
            int ret = IsFirmwareLoaded(firmwareFile, ref firmwarecheck);
            EXDPBoardType eBoardType = EXDPBoardType.EXDP_UNKNOWN;
            _managedWrapper.GetPodType(_podID, ref eBoardType);
            // A failed version read aborts only for EXDP_MDF_EMU. For other types the error is
            // kept, and if no load follows it makes the method return false.
            if ((ret != 0) && (eBoardType == EXDPBoardType.EXDP_MDF_EMU))
            {// if we could not get Firmware user code, board could not be accessed
                _log.DebugFormat("LoadFPGA: Error in reading current firmware version");
                return false;
            }

            // Loads when forced or when the file's version differs from the board's; matching
            // versions with forceLoad false skip the load.
            if (forceLoad || !firmwarecheck)
            {
                // A fresh ClcaXDP reads the whole file and sends it for _podID; a null or empty
                // firmwareFile makes its constructor throw ArgumentNullException.
                ClcaXDP ClcaXDPSampleLoad = new ClcaXDP(firmwareFile, _managedWrapper);
                ret = ClcaXDPSampleLoad.LoadFromFile(_podID);
                if (ret != 0)
                {
                    string context = string.Format("Error while loading FPGA firmware file '{0}'", firmwareFile);
                    _LogError(context, ret);
                }
            }
            _log.Debug("LoadFPGA() out");
            return ret == 0;
        }

            /// <summary>
            /// Responsible to load the FPGA firmware based on user loaded or not
            /// </summary>
            /// <returns></returns>
            public override bool LoadFPGA(string firmwareFile)
            {

                _log.DebugFormat("LoadFPGA(firmwareFile = \"{0}\") in", firmwareFile);

                // Never forces a load, so an image whose version already matches is kept.
                bool retVal = LoadFPGA(firmwareFile, false);

                _log.DebugFormat("LoadFPGA() out, success = {0}", retVal);

                return retVal;

            }

            public override bool GetAssemblyNumber(ref string assemblyNumber)
            {
                _log.Debug("GetAssemblyNumber() in");

                StringBuilder sbAssemblyNumber = new StringBuilder(512);
                // The builder's capacity of 512 is passed as the buffer limit. On failure
                // assemblyNumber keeps its incoming value, which the exit line then logs.
                int retValue = _managedWrapper.GetAssemblyNum(_podID, sbAssemblyNumber, sbAssemblyNumber.Capacity);
                if (retValue == 0)
                {
                    assemblyNumber = sbAssemblyNumber.ToString();
                }
                else
                {
                    _LogError("GetAssemblyNumber()", retValue);
                }

                _log.DebugFormat("GetAssemblyNumber() out, assemblyNumber = {0}", assemblyNumber);

                return (retValue == 0);
            }

            /// <summary>
            /// Responsible to provide Serial number from USB_library calls
            /// </summary>
            /// <param name="serialNumber"></param>
            /// <returns></returns>
            public override bool GetSerialNumber(ref string serialNumber)
            {
                _log.Debug("GetSerialNumber() in");

                StringBuilder sbSerialNumber = new StringBuilder(512);
                // Same pattern as the assembly number: serialNumber is only assigned when the call
                // returns 0.
                int retValue = _managedWrapper.GetSerialNum(_podID, sbSerialNumber, sbSerialNumber.Capacity);
                if (retValue == 0)
                {
                    _log.DebugFormat("GetSerialNumber(): Calling for pod {0}, returned: [{1}]", _podID, sbSerialNumber);
                    serialNumber = sbSerialNumber.ToString();
                }
                else
                {
                    _LogError("GetSerialNumber()", retValue);
                }

                _log.DebugFormat("GetSerialNumber() out, serialNumber = {0}", serialNumber);

                return (retValue == 0);
            }

            public override bool GetDriverVersion(ref uint driverVersion)
            {
                _log.Debug("GetDriverVersion() in");

                // The caller's variable is passed straight to the wrapper, so on failure it holds
                // whatever the wrapper left in it.
                int retValue = _managedWrapper.GetDriverVersion(_podID, ref driverVersion);
                if (retValue == 0)
                {
                    _log.DebugFormat("GetDriverVersion(): Calling for pod {0}, returned: [{1}]", _podID, driverVersion);
                }
                else
                {
                    _LogError("GetDriverVersion()", retValue);
                }

                _log.DebugFormat("GetDriverVersion() out, driverVersion = {0}", driverVersion);

                return (retValue == 0);
            }

            public override bool GetDescriptor(int decriptorType, byte[] Buffer)
            {
                _log.Debug("GetDescriptor() in");

                int retValue = _managedWrapper.GetDescriptor(_podID, decriptorType, Buffer);
                if (retValue == 0)
                {
                    // On success this line reads Buffer[0], so Buffer needs at least one element.
                    _log.DebugFormat("GetDescriptor(): Calling for pod {0}, returned Buffer[0]= {1}", _podID, Buffer[0]);                    
                }
                else
                {
                    _LogError("GetDescriptor()", retValue);
                }

                _log.Debug("GetDescriptor() out");

                return (retValue == 0);
            }

            public override bool IsSim()
            {
                return false;
            }

            public override bool ReadPod(ref uint[] data, byte endPoint, uint offset, ref uint dwordsReturned, uint channelNumber, uint ioIdentifier)
            {
                if (_setupDone != null)
                {
                    // Waits with no timeout until SetupDone has signalled the gate.
                    _setupDone.WaitOne();
                }
                _log.DebugFormat("ReadPod(endPoint = {0}) in", endPoint);

                // ReadPodInt fills the caller's array in place; the caller's reference itself is
                // never replaced.
                bool retVal = this.ReadPodInt(data, endPoint, offset, ref dwordsReturned, channelNumber, ioIdentifier);

                _log.Debug("ReadPod() out");

                return retVal;
            }

            public override bool WritePod(ref uint[] data, byte endPoint, uint offset, uint dwLen, uint channelNumber, uint ioIdentifier, uint PartialDWordOffset)
            {
                if (_setupDone != null)
                {
                    // Blocks on the same gate as ReadPod, so no write starts between LoadFPGA and
                    // SetupDone.
                    _setupDone.WaitOne();
                }
                _log.DebugFormat("WritePod(endPoint = {0}) in", endPoint);

                bool retVal = this.WritePodInt(data, endPoint, offset, dwLen, channelNumber, ioIdentifier, PartialDWordOffset);

                _log.Debug("WritePod() out");



                return retVal;
            }

            public override bool SendVendorRequest(byte direction, byte requestType, byte recepient,
                                        byte request, System.UInt16 value, System.UInt16 index, System.UInt32 nBufferSize, ref byte[] data)
            {
                int nRetVal = 0;
                _log.DebugFormat("SendVendorRequest(direction={0}, requestType={1}, recepient={2}, request={3}, value={4}, index={5}, nBufferSize={6}) in",
                    direction, requestType, recepient, request, value, index, nBufferSize);

                // data is handed to the wrapper as the request buffer, with nBufferSize as its
                // length.
                nRetVal = _managedWrapper.SendVendorRequest(_podID, direction, requestType, recepient, request, value, index, nBufferSize, data);

                if (nRetVal != 0)
                {
                    _LogError("SendVendorRequest()", nRetVal);
                }
                else if (_log.IsDebugEnabled)
                {
                    // Built only when debug logging is on. It prints nBufferSize bytes as
                    // space-separated hex, e.g. 0x0A, 0xFF as 0A FF, so a non-null data must hold
                    // at least nBufferSize bytes.
                    StringBuilder sbBuf = new StringBuilder();
                    if (data != null)
                    {
                        for (uint idx = 0; idx < nBufferSize; ++idx)
                        {
                            if (sbBuf.Length > 0)
                                sbBuf.Append(" ");
                            sbBuf.AppendFormat("{0:X2}", data[idx]);
                        }
                    }
                    _log.DebugFormat("SendVendorRequest(direction={0}, requestType={1}, recepient={2}, request={3}, value={4}, index={5}, nBufferSize={6}, data=[{7}])",
                        direction, requestType, recepient, request, value, index, nBufferSize, sbBuf);
                }

                return (nRetVal == 0);
            }

            /// <summary>
            /// Reset the USB device using USB Reset API.
            /// </summary>
            public override bool Reset()
            {
                // The status from the wrapper's reset decides the result; on failure both the
                // library and OS error text are logged.
                int nRetVal = _managedWrapper.Reset(_podID);

                if (nRetVal == 0)
                {
                    _log.DebugFormat("Reset(): pod {0} has been reset", _podID);
                }
                else
                {
                    string context = string.Format("Reset(): Error resetting pod {0}", _podID);
                    _LogError(context, nRetVal);

                }
                return (nRetVal == 0);
            }

            public override void SetupDone()
            {
                // Releases every waiting ReadPod and WritePod and lets later calls pass until
                // LoadFPGA resets the gate.
                _setupDone.Set();
            }

            /// <summary>
            /// cleanup occurs in this step, so implement here the code to close
            /// opened ports of pod card
            /// </summary>
            public override void Dispose()
            {
                _log.Debug("Dispose(): in");
                // Runs once per connection. Afterwards the wrapper is null, so other calls that
                // use it throw NullReferenceException, though RegisterDeviceChangeEvent would
                // reload it.
                if (_podID != UsbIO.INVALID_podID && _managedWrapper != null)
                {
                    _managedWrapper.DestroyConnection(_podID);
                    _podID = UsbIO.INVALID_podID;

                    _managedWrapper = null;
                }
                // Once the handle is closed, later ReadPod, WritePod, LoadFPGA or SetupDone calls
                // throw ObjectDisposedException.
                _setupDone.Close();

                base.Dispose();

                // Tells the runtime not to run a finalizer for this object, since cleanup has
                // already been done.
                System.GC.SuppressFinalize(this);

                _log.Debug("Dispose(): out");
            }

            public override bool CancelBulkWrite(uint pipeNumber, uint channelNumber)
            {
                _log.DebugFormat("CancelBulkWrite(): Calling _cboard->CancelBulkWrite() ");

                int nRetVal = 0;
                try
                {
                    // Exceptions become ERR_INTERNAL_ERROR, so the caller gets false rather than
                    // an exception; pipe and channel are passed through unchanged.
                    nRetVal = _managedWrapper.CancelBulkWrite(_podID, pipeNumber, channelNumber);
                }
                catch (Exception ex)
                {
                    _log.ErrorFormat("CancelBulkWrite() exception!{0}{1}", Environment.NewLine, ex);
                    nRetVal = USBErrors.ERR_INTERNAL_ERROR;
                }

                if (nRetVal != 0)
                {
                    _LogError("CancelBulkWrite()", nRetVal);
                }

                return (nRetVal == 0);
            }

            public override bool CancelBulkRead(uint pipeNumber, uint channelNumber)
            {
                _log.DebugFormat("CancelBulkRead(): Calling _cboard->CancelBulkRead() ");

                int nRetVal = 0;
                try
                {
                    // Mirrors CancelBulkWrite for the read side, with the same exception-to-code
                    // handling.
                    nRetVal = _managedWrapper.CancelBulkRead(_podID, pipeNumber, channelNumber);
                }
                catch (Exception ex)
                {
                    _log.ErrorFormat("CancelBulkRead() exception!{0}{1}", Environment.NewLine, ex);
                    nRetVal = USBErrors.ERR_INTERNAL_ERROR;
                }

                if (nRetVal != 0)
                {
                    _LogError("CancelBulkRead()", nRetVal);
                }

                return (nRetVal == 0);
            }

        #endregion

    }
}
