/*
 * Immutable EPG programme with title, description, and start and stop times.
 */
namespace MimeLix.Windows.Services;

public sealed record EpgProgram(string Title, string Description, DateTimeOffset Start, DateTimeOffset Stop);
