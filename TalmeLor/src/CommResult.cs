/*
 * Outcome codes returned by the ICommDevice and IStreamProtocol send and receive methods.
 */
namespace TalmeLor
{
    public enum CommResult
    {
        None,
        NotSpecified,
        Success,
        Failed,
        Timeout,
        TimeoutRead,
        InvalidResponse,
        InvalidCommand,
        BadChecksum,
        CommError
    }
}
