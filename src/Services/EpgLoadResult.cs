/*
 * Immutable totals of sources, programs, aliases and failed sources from an EPG load.
 */
namespace MimeLix.Windows.Services;

public sealed record EpgLoadResult(int SourceCount, int ProgramCount, int AliasCount, int FailedSourceCount);
