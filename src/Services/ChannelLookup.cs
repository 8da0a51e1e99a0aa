namespace MimeLix.Windows.Services;

/// <summary>Channels by stream id; passed by ref so the caller's lookup is filled in place.</summary>
public struct ChannelLookup
{
    public Dictionary<int, StreamItem> byId = new();

    public ChannelLookup()
    {
    }
}
