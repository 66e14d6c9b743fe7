using System.Globalization;
using System.Text;

namespace Driftwood.Connect
{
    // The rules the claim call is built and judged by, kept out of the Unity half so a test
    // run can check them without a game to start: which Steam ids are claimable at all, how
    // the status port is worked out from the game port, the request bytes, and what counts
    // as a reply that says "recorded".
    internal static class ClaimRules
    {
        internal const string Route = "/api/v1/identity";

        // Individual Steam accounts only.
        internal const ulong FirstRealSteamId = 76561197960265729UL; // 0x0110000100000001
        internal const ulong LastRealSteamId  = 76561202255233023UL; // 0x01100001FFFFFFFF

        // The longest name that is sent.
        internal const int MaxNameLength = 64;

        internal static bool IsClaimableSteamId(ulong steamId)
        {
            // Both ends of the range are inclusive.
            return steamId >= FirstRealSteamId && steamId <= LastRealSteamId;
        }

        // The status port is the game port plus one; 0 when there is no usable game port.
        internal static int StatusPortFor(int gamePort)
        {
            // Example: 7777 gives 7778. 65535 gives 0 because 65536 is not a port.
            return gamePort <= 0 || gamePort >= 65535 ? 0 : gamePort + 1;
        }

        // Ids travel as strings, so a 64-bit Steam id never passes through a JSON number.
        internal static string BuildBody(int clientId, ulong steamId, string name)
        {
            var sb = new StringBuilder(128);
            sb.Append("{\"clientId\":\"").Append(clientId.ToString(CultureInfo.InvariantCulture)).Append('"');
            sb.Append(",\"steamId\":\"").Append(steamId.ToString(CultureInfo.InvariantCulture)).Append('"');
            string clean = CleanName(name);
            if (clean != null)
                sb.Append(",\"name\":\"").Append(EscapeJson(clean)).Append('"');
            sb.Append('}');
            return sb.ToString();
        }

        // One-shot HTTP/1.1 with Connection: close.
        internal static string BuildRequest(string host, int statusPort, string body)
        {
            // Content-Length counts UTF-8 bytes, not chars. A name with non-ASCII letters makes
            // the two differ.
            int len = Encoding.UTF8.GetByteCount(body);
            // A host holding a colon is an IPv6 literal and gets its brackets back, e.g.
            // "[::1]:7778".
            string hostHeader = host.IndexOf(':') >= 0 ? "[" + host + "]" : host;
            return "POST " + Route + " HTTP/1.1\r\n"
                 + "Host: " + hostHeader + ":" + statusPort.ToString(CultureInfo.InvariantCulture) + "\r\n"
                 + "Content-Type: application/json\r\n"
                 + "Content-Length: " + len.ToString(CultureInfo.InvariantCulture) + "\r\n"
                 + "Connection: close\r\n"
                 + "\r\n"
                 + body;
        }

        // Only a 200 on an HTTP/1.x status line means the claim was recorded.
        internal static bool IsOkStatusLine(string line)
        {
            if (string.IsNullOrEmpty(line) || !line.StartsWith("HTTP/1.", System.StringComparison.Ordinal)) return false;
            string[] parts = line.Split(' ');
            // Parts are split on single spaces. "HTTP/1.1 200 OK" passes, while "HTTP/1.1 204 No
            // Content" and "HTTP/2 200" fail.
            return parts.Length >= 2 && parts[1] == "200";
        }

        // Keeps pathological strings (huge pastes, raw control bytes) off the wire.
        internal static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var sb = new StringBuilder(System.Math.Min(name.Length, MaxNameLength));
            foreach (char c in name)
            {
                // Control characters are dropped before counting, so the 64 applies to kept
                // characters only.
                if (char.IsControl(c)) continue;
                sb.Append(c);
                if (sb.Length >= MaxNameLength) break;
            }
            // Trimming happens after the cut, so the result can be shorter than 64.
            string trimmed = sb.ToString().Trim();
            // A name of only spaces or control characters becomes null, and BuildBody then leaves
            // the name field out.
            return trimmed.Length == 0 ? null : trimmed;
        }

        // JSON needs both quote and backslash escaped, plus the control bytes JSON itself
        // does not allow raw.
        internal static string EscapeJson(string text)
        {
            var sb = new StringBuilder(text.Length + 8);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    default:
                        if (c < 0x20 || c == 0x2028 || c == 0x2029)
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
