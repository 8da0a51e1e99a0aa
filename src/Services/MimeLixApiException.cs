/*
 * An exception that carries only a message and adds no fields.
 */
namespace MimeLix.Windows.Services;

public sealed class MimeLixApiException : Exception
{
    public MimeLixApiException(string message) : base(message) { }
}
