namespace USB_IO_Managed
{
    /// <summary>
    /// These codes must match the values the native wrapper returns. Only the codes this layer
    /// tests or produces are listed.
    /// </summary>
    static class USBErrors
    {
           /** Successful completion return code. */
        public const int ErrNo_OK	= 0;

        /**Internal error. */
        public const int ERR_INTERNAL_ERROR						= 0X00000001;

        /**Internal error: Memory allocation failure. */
        public const int ERR_NO_MEMORY							= 0X00000006;


        /** Semaphore timeout */
        public const int ERR_SEM_TIMEOUT = 0X00000008;
        /** Operation was aborted */
        public const int ERR_OPERATION_ABORTED = 0X00000009;


        /** FPGA file open error */
        public const int ERR_FPGA_FILE_OPEN_FAILED				= 0X00003F01;

        /** FPGA file problem */
        public const int ERR_FPGA_FILE_PROBLEM					= 0X00003F34;

        /** FPGA file translation error */
        public const int ERR_FPGA_LINE_TRANSLATION				= 0X00003F37;

    }
}
