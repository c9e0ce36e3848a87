namespace PostSharp.VisualStudio
{
    public static class ErrorCodes
    {
        /// <summary>
        /// Successful operation, but some contractual condition was not met, for example IPersistPropertyBag.Save was called
        /// on an object for which IsDirty() returns false (i.e. doesn't need to be saved).
        /// </summary>
        public const int S_FALSE = 0x00000001;

        /// <summary>
        /// Successful operation.
        /// </summary>
        public const int S_OK = 0x00000000;

        /// <summary>
        /// Unspecified error, a fail of last result.
        /// </summary>
        public const int E_FAIL = unchecked((int)0x80004005);

        public const int E_NOTIMPL = unchecked((int)0x80000001);

        public const int RPC_E_SYS_CALL_FAILED = unchecked((int)0x80010100);

        public static bool Succeeded( int hr )
        {
            return hr >= 0;
        }
    }
}
