namespace MimeLix.Windows.Services;

/// <summary>
/// Carries a user-facing message and, when a transport or server error caused it, that error as
/// InnerException (UpstreamHealth.IsServerFailure classifies it); no status code is kept.
/// </summary>
public sealed class MimeLixApiException : Exception
{
    public MimeLixApiException(string message) : base(message) { }

    public MimeLixApiException(string message, Exception innerException) : base(message, innerException) { }
}
