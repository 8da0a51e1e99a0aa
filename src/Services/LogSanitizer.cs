/*
 * Produces log-safe text. Sanitize caps the input, collapses control characters to single spaces,
 * then runs regex passes in a fixed order: URLs, secret fields, Bearer/Basic values, user fields,
 * name/title/item fields, email addresses and Windows profile paths. Long output is cut and
 * marked. HashIdentifier supplies short SHA-256 fingerprints, so redacted values can still be
 * correlated across log lines. DescribeUrl applies the same hashing to a single URL outside
 * Sanitize.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MimeLix.Windows.Services;

/// <summary>
/// Removes confidential material before diagnostic data leaves memory. URL
/// redaction is deliberately evaluated before secret/user fields so a password
/// embedded as a URL query value is protected during field-aware processing.
/// </summary>
public static partial class LogSanitizer
{
    private const int MaximumInputLength = 32 * 1024;
    private const int MaximumMessageLength = 8 * 1024;

    public static string Sanitize(string? message)
    {
        if (string.IsNullOrEmpty(message)) return string.Empty;

        // Characters past 32 KiB are dropped before any regex runs, so later passes never see
        // them.
        string normalized = message.Length <= MaximumInputLength ? message : message[..MaximumInputLength];
        normalized = ReplaceControlCharacters(normalized);

        string redacted = UrlRegex().Replace(normalized, RedactUrl);
        // The value runs lazily until the next "word:" or "word=" token or the end of the text.
        // For example, "password: a b user=x" becomes "password=[redacted] user=x".
        redacted = SecretFieldRegex().Replace(redacted, match => match.Groups["key"].Value + "=[redacted]");
        redacted = AuthorizationValueRegex().Replace(redacted, match => match.Groups["scheme"].Value + " [redacted]");
        // This pass runs before EmailRegex, so an email=... field is hashed whole as userHash
        // rather than emailHash. The key name is not kept.
        redacted = UserFieldRegex().Replace(redacted, match => "userHash=" + HashIdentifier(match.Groups["value"].Value));
        redacted = TitleFieldRegex().Replace(redacted, RedactTitleField);
        redacted = EmailRegex().Replace(redacted, match => "emailHash=" + HashIdentifier(match.Value));
        redacted = UserProfilePathRegex().Replace(redacted, "%USERPROFILE%");

        // Truncation happens after every redaction, so the cut only ever shortens already-redacted
        // text.
        return redacted.Length <= MaximumMessageLength
            ? redacted
            : redacted[..MaximumMessageLength] + " [truncated]";
    }

    public static string HashIdentifier(string value)
    {
        string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        // Only the first 6 digest bytes are kept, giving 12 lowercase hex characters. Values that
        // differ only in case or surrounding whitespace hash the same.
        return Convert.ToHexString(digest.AsSpan(0, 6)).ToLowerInvariant();
    }

    public static string DescribeUrl(string? value)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            // The host is kept in IDN (punycode) form, and the whole original string is hashed, so
            // path and query never appear.
            return uri.IdnHost + "[urlHash=" + HashIdentifier(value!) + "]";
        }

        return "[urlHash=" + HashIdentifier(value ?? string.Empty) + "]";
    }

    private static string ReplaceControlCharacters(string message)
    {
        var builder = new StringBuilder(message.Length);
        bool previousWasSpace = false;
        foreach (char value in message)
        {
            char normalized = char.IsControl(value) || value == '\u2028' || value == '\u2029' ? ' ' : value;
            // Runs of control characters and spaces collapse to one space: "a\r\n b" becomes "a
            // b".
            if (normalized == ' ' && previousWasSpace) continue;
            builder.Append(normalized);
            previousWasSpace = normalized == ' ';
        }

        return builder.ToString().Trim();
    }

    private static string RedactUrl(Match match)
    {
        string raw = match.Value;
        string trailing = string.Empty;
        while (raw.Length > 0 && raw[^1] is ')' or ',' or '.' or ';' or ']' or '}')
        {
            trailing = raw[^1] + trailing;
            raw = raw[..^1];
        }

        if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri? uri))
        {
            // A match that does not parse as a URL keeps none of its text, only its hash.
            return "[url-redacted:" + HashIdentifier(raw) + "]" + trailing;
        }

        string authority = uri.IdnHost;
        // A port is shown only when it is not the scheme default, e.g. ":8080". Userinfo, path and
        // query are all dropped.
        string port = uri.IsDefaultPort ? string.Empty : ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
        string hash = HashIdentifier(raw);

        // Media endpoints are tokenized by every IPTV provider. Redact the
        // entire path instead of trying to enumerate provider-specific hierarchy.
        return $"{uri.Scheme}://{authority}{port}/...[urlHash={hash}]{trailing}";
    }

    private static string RedactTitleField(Match match)
    {
        string keyName = match.Groups["key"].Value;
        string value = match.Groups["value"].Value.Trim();
        // Integer values such as "item=42" stay readable. Any other value, e.g. "title=News",
        // becomes "titleHash=" plus 12 hex characters, with the key's casing as matched.
        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
            ? keyName + "=" + value
            : keyName + "Hash=" + HashIdentifier(value);
    }

    [GeneratedRegex(@"(?i)\bhttps?://[^\s<>""']+", RegexOptions.CultureInvariant)]
    private static partial Regex UrlRegex();

    [GeneratedRegex(@"(?ix)\b(?<key>password|passwd|pwd|pass|token|access_token|refresh_token|authorization|cookie|set-cookie|api_key|apikey|secret)\s*[:=]\s*(?<value>.*?)(?=\s+[A-Za-z][A-Za-z0-9_.-]*\s*[:=]|$)", RegexOptions.CultureInvariant)]
    private static partial Regex SecretFieldRegex();

    [GeneratedRegex(@"(?i)\b(?<scheme>Bearer|Basic)\s+[A-Za-z0-9._~+/=-]+", RegexOptions.CultureInvariant)]
    private static partial Regex AuthorizationValueRegex();

    [GeneratedRegex(@"(?ix)\b(?:user(?:name)?|email|contact)\s*=\s*(?<value>.*?)(?=\s+[A-Za-z][A-Za-z0-9_.-]*\s*=|$)", RegexOptions.CultureInvariant)]
    private static partial Regex UserFieldRegex();

    [GeneratedRegex(@"(?ix)\b(?<key>name|title|item)\s*=\s*(?<value>.*?)(?=\s+[A-Za-z][A-Za-z0-9_.-]*\s*=|$)", RegexOptions.CultureInvariant)]
    private static partial Regex TitleFieldRegex();

    [GeneratedRegex(@"(?i)\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", RegexOptions.CultureInvariant)]
    private static partial Regex EmailRegex();

    /// <summary>
    /// The match stops at the next backslash or whitespace, so only the "X:\Users\&lt;name&gt;"
    /// prefix is replaced.
    /// </summary>
    [GeneratedRegex(@"(?i)\b[A-Z]:\\Users\\[^\\\s]+", RegexOptions.CultureInvariant)]
    private static partial Regex UserProfilePathRegex();
}
