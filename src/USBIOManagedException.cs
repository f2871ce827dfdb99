/*
 * Exception type for this USB I/O layer, adding no members; its three constructors pass a message,
 * an inner exception or serialization data straight to the base class.
 */
using System;
using Intel.DAL.Common.BaseException;

namespace USB_IO_Managed
{
    public class USBIOManagedException: ItpIIBaseException
    {
        public USBIOManagedException(string msg)
            : base(msg)
        {
        }

        public USBIOManagedException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }

        protected USBIOManagedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
