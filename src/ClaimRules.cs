using System.Text;
using System.Globalization;

namespace Driftwood.Connect
{
    // The server's verdict on a claim, as ClaimRules.ReadAnswer reads it.
    internal enum ClaimAnswer { Unknown, Accepted, Refused }

    // The parts of the handshake that need neither the game, a Steam client nor a server:
    // what counts as a real id, how the two ports line up, and what the request says on
    // the wire.
    internal static class ClaimRules
    {
        internal const string Route = "/api/v1/identity";

        // Steam64 ids for player accounts sit between these two points; anything else is
        // refused before it is written down.
        internal const ulong FirstRealSteamId = 76561197960265729UL;
        /// <summary>
        /// Both ends are inclusive. Zero and every value outside the range are refused.
        /// </summary>
        internal const ulong LastRealSteamId = 76561202255233023UL;
        internal const int MaxNameLength = 64;

        // The identity the web-API ticket is requested for.
        internal const string TicketIdentity = "driftwood";
        // Upper bound on the ticket's hex length.
        internal const int MaxTicketHexLength = 3000;

        internal static bool IsClaimableSteamId(ulong steamId)
        {
            return steamId >= FirstRealSteamId && steamId <= LastRealSteamId;
        }

        // One above the game port; off the top of the range there is no status port.
        internal static int StatusPortFor(int gamePort)
        {
            // 7777 gives 7778. 65535, 0 and negatives give 0, which callers read as "no claim".
            return gamePort <= 0 || gamePort >= 65535 ? 0 : gamePort + 1;
        }

        // The JSON body of the claim; numbers are written with the invariant culture.
        internal static string BuildBody(int clientId, ulong steamId, string name,
                                         string ticketHex = null)
        {
            var b = new StringBuilder(128 + (ticketHex?.Length ?? 0));
            // Ids go out as JSON strings because a Steam64 id exceeds 2^53, past what a
            // double-based JSON reader holds exactly.
            b.Append("{\"clientId\":\"").Append(clientId.ToString(CultureInfo.InvariantCulture)).Append('"');
            b.Append(",\"steamId\":\"").Append(steamId.ToString(CultureInfo.InvariantCulture)).Append('"');
            var clean = CleanName(name);
            // A name that cleans down to nothing leaves the field out entirely.
            if (clean != null) b.Append(",\"name\":\"").Append(EscapeJson(clean)).Append('"');
            // The ticket travels with the claim only when it has the expected shape.
            if (IsSendableTicket(ticketHex)) b.Append(",\"ticket\":\"").Append(ticketHex).Append('"');
            b.Append('}');
            return b.ToString();
        }

        // An even number of lower-case hex digits, within the bounds above.
        internal static bool IsSendableTicket(string hex)
        {
            // 32 to 3000 hex digits means a ticket of 16 to 1500 bytes. Since only hex digits
            // pass, the ticket needs no JSON escaping.
            if (string.IsNullOrEmpty(hex) || hex.Length < 32 ||
                hex.Length > MaxTicketHexLength || hex.Length % 2 != 0) return false;
            foreach (char c in hex)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        // Lower-case hex, two digits per byte, nothing between them.
        internal static string ToHex(byte[] bytes, int count)
        {
            // A count below 1 or past the array gives null, which IsSendableTicket refuses.
            if (bytes == null || count <= 0 || count > bytes.Length) return null;
            var chars = new char[count * 2];
            for (int i = 0; i < count; i++)
            {
                // A byte of 0x3F becomes "3f".
                chars[i * 2] = "0123456789abcdef"[bytes[i] >> 4];
                chars[i * 2 + 1] = "0123456789abcdef"[bytes[i] & 0x0f];
            }
            return new string(chars);
        }

        internal static string BuildRequest(string host, int statusPort, string body)
        {
            // Content-Length counts UTF-8 bytes, the encoding the request is sent in. A name with
            // "é" adds two bytes for one char.
            int length = Encoding.UTF8.GetByteCount(body);
            // Brackets around an IPv6 host.
            string hostHeader = host.IndexOf(':') >= 0 ? "[" + host + "]" : host;
            // With Connection: close the server ends the stream after its answer, which is where
            // the body read stops.
            return "POST " + Route + " HTTP/1.1\r\n"
                 + "Host: " + hostHeader + ":" + statusPort.ToString(CultureInfo.InvariantCulture) + "\r\n"
                 + "Content-Type: application/json\r\n"
                 + "Content-Length: " + length.ToString(CultureInfo.InvariantCulture) + "\r\n"
                 + "Connection: close\r\n\r\n" + body;
        }

        // An HTTP/1.x status line with status 200.
        internal static bool IsOkStatusLine(string line)
        {
            if (string.IsNullOrEmpty(line) || !line.StartsWith("HTTP/1.", System.StringComparison.Ordinal)) return false;
            var parts = line.Split(' ');
            // "HTTP/1.1 200 OK" passes. Every other status, 204 included, counts as a failed
            // claim.
            return parts.Length >= 2 && parts[1] == "200";
        }

        // The "claim" field of the server's answer: Accepted/Refused when the body says one
        // in so many words, Unknown otherwise. An unanchored scan; the verdict only feeds a
        // log line.
        internal static ClaimAnswer ReadAnswer(string body)
        {
            if (string.IsNullOrEmpty(body)) return ClaimAnswer.Unknown;
            int key = body.IndexOf("\"claim\"", System.StringComparison.Ordinal);
            if (key < 0) return ClaimAnswer.Unknown;
            int colon = body.IndexOf(':', key);
            if (colon < 0) return ClaimAnswer.Unknown;
            string rest = body.Substring(colon + 1).TrimStart();
            // Matching is ordinal and case-sensitive: "claim": "accepted" gives Accepted, while
            // "Accepted" gives Unknown.
            if (rest.StartsWith("\"accepted\"", System.StringComparison.Ordinal)) return ClaimAnswer.Accepted;
            if (rest.StartsWith("\"refused\"", System.StringComparison.Ordinal)) return ClaimAnswer.Refused;
            return ClaimAnswer.Unknown;
        }

        /// <summary>
        /// Control characters are dropped, then at most 64 chars are kept and trimmed, so the
        /// result can be shorter. Returns null when nothing is left.
        /// </summary>
        internal static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var sb = new StringBuilder(name.Length < MaxNameLength ? name.Length : MaxNameLength);
            foreach (char c in name)
            {
                if (char.IsControl(c)) continue;
                sb.Append(c);
                if (sb.Length >= MaxNameLength) break;
            }
            string trimmed = sb.ToString().Trim();
            return trimmed.Length > 0 ? trimmed : null;
        }

        /// <summary>
        /// Text must not be null. U+2028 and U+2029 are escaped too, because they end a line inside
        /// older JavaScript string literals.
        /// </summary>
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
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
