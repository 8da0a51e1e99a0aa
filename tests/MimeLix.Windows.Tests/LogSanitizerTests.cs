/*
 * LogSanitizer.Sanitize must remove credential values from URL query strings and from "key=value"
 * or "key: value" fields while keeping the host. It must also remove line breaks, so one message
 * cannot become several log lines.
 */
using MimeLix.Windows.Services;

namespace MimeLix.Windows.Tests;

public class LogSanitizerTests
{
    [Fact]
    public void CredentialsInUrlsAndFieldsNeverReachTheLog()
    {
        var text = LogSanitizer.Sanitize(
            "login url=http://tv.local:8080/player_api.php?username=maria&password=segredo123 password=outro token: abc");

        Assert.DoesNotContain("segredo123", text);
        Assert.DoesNotContain("outro", text);
        Assert.DoesNotContain("maria", text);
        Assert.Contains("tv.local", text);
        Assert.DoesNotContain("\n", LogSanitizer.Sanitize("linha\nquebrada"));
    }
}
