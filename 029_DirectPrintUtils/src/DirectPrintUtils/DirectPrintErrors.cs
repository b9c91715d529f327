namespace DirectPrintUtils
{
    /// <summary>
    /// Codes that the handler puts in its messages, so a reported failure names where it came from.
    /// </summary>
    public static class DirectPrintErrors
    {
        public enum ErrorCodes
        {
            DETECT_API_FAILED_NOT_FOUND = 1001,
            DETECT_API_FAILED_UNKNOWN,
            GET_SETTINGS_FAILED,
            GET_VERSION_NOT_FOUND,
            INVALID_API_RESPONSE,
            INVALID_API_RESPONSE2,
            INVALID_API_RESPONSE3,
            INVALID_API_RESPONSE4,
            INVALID_API_RESPONSE5,
            INVALID_API_RESPONSE6,
            UNAUTHORIZED,
            UNAUTHORIZED2,
            UPDATE_PRINTERS_FAILED
        }
    }
}
