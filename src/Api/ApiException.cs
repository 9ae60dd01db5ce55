namespace ElbeZo.Windows.Api;

/// <summary>
/// A non-success answer from the backend. ErrorCode is the body's "error" field, else
/// "http_&lt;status&gt;". Network failures stay HttpRequestException.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(int statusCode, string errorCode)
        : base($"The backend answered HTTP {statusCode}: {errorCode}.")
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }

    public int StatusCode { get; }
    public string ErrorCode { get; }
}
