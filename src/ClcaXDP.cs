/*
 * Reads a firmware image file into memory and passes it to the wrapper's ConfigLCA call for one
 * connection. LoadFromFile runs _ParseFile first and calls _WriteImage only if parsing returned 0.
 * The two steps share _fileSize and _fileDataBuffer, so _WriteImage depends on _ParseFile having
 * filled them. Failures come back as USBErrors codes rather than exceptions, and each is logged
 * with the wrapper's text for that code.
 */
using System;
using System.Text;
using System.IO;
using log4net;
using USB_IO_Managed_Interface;

namespace USB_IO_Managed
{
    class ClcaXDP
    {
        #region Members
        ILog                    _log = LogManager.GetLogger(typeof(ClcaXDP));
        string                  _inputFilename;
        /// <summary>
        /// Byte length of the file, set by _ParseFile and passed to ConfigLCA as the image size.
        /// </summary>
        long                    _fileSize;
        /// <summary>
        /// Whole file contents, allocated only when the size is positive and a multiple of 4.
        /// </summary>
        byte[]                  _fileDataBuffer;
        IUSB_IO_Managed         _managedWrapper = null;
        #endregion

        /// <summary>
        /// Throws ArgumentNullException for a null or empty path; the file itself is not opened
        /// until LoadFromFile.
        /// </summary>
        public ClcaXDP(string inputFilename, IUSB_IO_Managed managedWrapper)
        {
            _managedWrapper = managedWrapper;
            if (String.IsNullOrEmpty(inputFilename))
            {
                throw new ArgumentNullException("inputFilename", "Path to FPGA file cannot be null or empty.");
            }

            _inputFilename = inputFilename;
        }

        /// <summary>
        /// Returns 0 on success, otherwise the first non-zero code: a parse error such as
        /// ERR_FPGA_FILE_OPEN_FAILED is returned without calling the device.
        /// </summary>
        public int LoadFromFile(uint connection)
        {
            int nRet = 0;

            nRet = _ParseFile();
            if (nRet == 0)
            {
                nRet = _WriteImage(connection);
            }

            return nRet;
        }

        /// <summary>
        /// Responsible to read the file content and 
        /// fill the buffer, which later will be used 
        /// to pass to USB driver
        /// </summary>
        /// <returns></returns>
        private int _ParseFile()
        {
            int nRet = 0;
            FileStream lcafs = null;
            BinaryReader lcabr = null;
            // Cleared first, so an open failure leaves a size of 0 rather than one from an earlier
            // call.
            _fileSize = 0;
            try
            {
                lcafs = File.OpenRead(_inputFilename);
                lcabr = new BinaryReader(lcafs);
                _fileSize = lcabr.BaseStream.Length;

                // A 10-byte file gives 10 % 4 = 2 and returns ERR_FPGA_LINE_TRANSLATION, while a
                // 12-byte file passes and is read into a 12-byte buffer.
                if (_fileSize <= 0)
                {
                    // The zero-length case.
                    nRet = USBErrors.ERR_FPGA_FILE_PROBLEM;
                }
                else if (0 != _fileSize % 4)
                {
                    // The file size is not a multiple of 4.
                    nRet = USBErrors.ERR_FPGA_LINE_TRANSLATION;
                }
                else
                {
                    _fileDataBuffer = new byte[_fileSize];
                    // One Read call must return the full length; a short read is reported with the
                    // same code as a bad size.
                    if (lcabr.Read(_fileDataBuffer, 0, (int)_fileSize) != _fileSize)
                    {
                        // We expected to read _fileSize byte, but did not read all of it.
                        nRet = USBErrors.ERR_FPGA_LINE_TRANSLATION;
                    }
                }

                // Only errors from the size checks or a short read are logged here; exceptions are
                // logged in the catch blocks below.
                if (nRet != 0)
                {
                    StringBuilder sbErrorString = new StringBuilder(512);

                    _managedWrapper.GetErrorMessage(nRet, sbErrorString, sbErrorString.Capacity);
                    _log.ErrorFormat ("_ParseFile(): Problem Parsing or reading FPGA Bin File with error {0}: {1}", nRet, sbErrorString);
                }
            }
            catch (System.IO.FileNotFoundException fnfe)
            {
                // Each exception becomes a return code, so callers only ever see an int: missing
                // file, load failure, out of memory and anything else each map to their own code.
                _log.ErrorFormat("_ParseFile() -- {0}: {1}", fnfe.GetType().Name, fnfe.Message);
                nRet = USBErrors.ERR_FPGA_FILE_OPEN_FAILED;
            }
            catch (System.IO.FileLoadException fle)
            {
                _log.ErrorFormat("_ParseFile() -- {0}: {1}", fle.GetType().Name, fle.Message);
                nRet = USBErrors.ERR_FPGA_FILE_PROBLEM;
            }
            catch (System.OutOfMemoryException oom)
            {
                _log.ErrorFormat("_ParseFile() -- {0}: {1}", oom.GetType().Name, oom.Message);
                nRet = USBErrors.ERR_NO_MEMORY;
            }
            catch (Exception ex)
            {
                _log.ErrorFormat ("_ParseFile() -- {0}: {1}", ex.GetType().Name, ex.Message);
                nRet = USBErrors.ERR_INTERNAL_ERROR;
            }
            finally
            {
                // Closing the reader also closes its stream, so the stream is closed directly only
                // when the reader was never created.
                if (lcabr != null)
                    lcabr.Close();
                else if(lcafs != null)
                    lcafs.Close();
            }

            return nRet;

        }

        /// <summary>
        /// Responsible to write raw dataBuffer to the USB driver via
        /// ConfigLCA(...) call
        /// </summary>
        /// <returns></returns>
        private int _WriteImage(uint connection)
        {
            int nRet = 0;

            uint dataRead = 0;
            // The byte count comes from _ParseFile; dataRead is passed by reference but its value
            // is not examined here.
            nRet = _managedWrapper.ConfigLCA(connection, 0, 0, (uint)_fileSize, _fileDataBuffer, ref dataRead);
            if (nRet != 0)
            {
                StringBuilder sbErrorString = new StringBuilder(512);
                _managedWrapper.GetErrorMessage(nRet, sbErrorString, sbErrorString.Capacity);
                _log.ErrorFormat ("_WriteImage(): FPGA Load Failed!  ConfigLCA() returned error {0}: {1}.", nRet, sbErrorString);
            }

            return nRet;
        }

    }        // End class ClcaXDP
}
