/*
 * Collects the numeric HRESULT codes that this namespace compares against native and COM results.
 * Each is stored as a signed int through an unchecked cast, so it equals the int those calls
 * return.
 */
using System.Runtime.CompilerServices;

namespace PostSharp.Platform.NetFramework;

internal static class HResult
{
    public const int S_OK = 0;
    public const int E_FAIL = unchecked((int) 0x80004005U);

    /// <summary>
    /// Assembly name is invalid.
    /// </summary>
    public const int FUSION_E_INVALID_NAME = unchecked((int) 0x80131047U);

    /// <summary>
    /// Insufficient memory to satisfy the request.
    /// </summary>
    public const int E_OUTOFMEMORY = unchecked((int) 0x8007000EU);

    public const int ERROR_BAD_LENGTH = unchecked((int) 0x80070018U);

    public const int COR_E_FILENOTFOUND = unchecked((int) 0x80070002U);

    /// <summary>
    /// Has the same value as COR_E_FILENOTFOUND, so a check against either name matches the same
    /// result.
    /// </summary>
    public const int ERROR_FILE_NOT_FOUND = unchecked((int) 0x80070002);

    public const int ERROR_SHARING_VIOLATION = unchecked((int) 0x80070020U);

    public const int COR_E_SYSTEM = unchecked((int) 0x80131501U);

    public const int CORSEC_E_CONTAINER_NOT_FOUND = unchecked((int) 0x8013141CU);
}
