// Stand-in for the debug host's base exception, which USBIOManagedException derives from.
using System;
using System.Runtime.Serialization;

namespace Intel.DAL.Common.BaseException
{
    public class ItpIIBaseException : Exception
    {
        public ItpIIBaseException(string msg)
            : base(msg)
        {
        }

        public ItpIIBaseException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }

        protected ItpIIBaseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
