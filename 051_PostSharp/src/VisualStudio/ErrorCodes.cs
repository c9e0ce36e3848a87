/*
 * Holds HRESULT constants and a success test. Any non-negative code counts as success, so S_FALSE
 * (1) passes and E_FAIL, which is negative as an int, fails.
 */
namespace PostSharp.VisualStudio
{
    public static class ErrorCodes
    {
        public const int S_FALSE = 1;
        public const int S_OK = 0;
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_NOTIMPL = unchecked((int)0x80000001);

        public static bool Succeeded( int hr )
        {
            return hr >= 0;
        }

    }
}
