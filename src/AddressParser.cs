/*
 * Checks a line the player typed and splits it into a host and an optional port, or refuses it.
 * Two shapes are accepted: a bracketed IPv6 literal with an optional ":port", or a name or IPv4
 * address with at most one colon. LabelFor turns the pair back into display text.
 */
namespace Driftwood.Connect
{
    internal static class AddressParser
    {
        // Splits a typed line into host and optional port. host stays null on every refusal.
        internal static bool TryParse(string text, out string host, out int port)
        {
            // Both outputs are set before any early return, so every refusal leaves host null and
            // port 0.
            host = null; port = 0;
            if (string.IsNullOrEmpty(text)) return false;

            text = text.Trim();
            if (text.Length == 0 || text.Length > 260) return false; // a line is never this long

            // An all-digit line is not an address.
            bool allDigits = true;
            // Any whitespace inside the trimmed text refuses it, so "a b" fails here.
            foreach (char c in text)
            {
                if (char.IsWhiteSpace(c)) return false;
                if (c < '0' || c > '9') allDigits = false;
            }
            // A bare number such as "7777" is refused, even though it would pass every check
            // below.
            if (allDigits) return false;

            string hostPart;
            string rest = null;
            if (text[0] == '[')
            {
                int close = text.IndexOf(']');
                // A close of -1 means there is no ']', and 1 means "[]"; both are refused.
                if (close <= 1) return false;
                hostPart = text.Substring(1, close - 1);
                if (hostPart.IndexOf(':') < 0) return false; // "[host]" with nothing IPv6 inside
                string after = text.Substring(close + 1);
                if (after.Length > 0)
                {
                    // After the bracket, only a colon followed by at least one character may come.
                    // "[::1]:" and "[::1]x" are refused, while "[::1]:7777" gives rest "7777".
                    if (after[0] != ':' || after.Length == 1) return false;
                    rest = after.Substring(1);
                }
            }
            else
            {
                int colon = text.LastIndexOf(':');
                // Two or more colons outside brackets are refused, for example "::1" or "a:b:c".
                if (colon >= 0 && text.IndexOf(':') != colon) return false; // unbracketed IPv6 is not an address here
                if (colon >= 0)
                {
                    hostPart = text.Substring(0, colon);
                    rest = text.Substring(colon + 1);
                }
                else hostPart = text;

                if (hostPart.Length == 0 || hostPart[0] == '.' || hostPart[0] == '-') return false;
                bool hasLetterOrDot = false;
                foreach (char c in hostPart)
                {
                    bool letter = c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z';
                    bool digit = c >= '0' && c <= '9';
                    if (!(letter || digit || c == '.' || c == '-')) return false;
                    if (c == '.' || letter) hasLetterOrDot = true; // a dotless leftover cannot resolve
                }
                if (!hasLetterOrDot) return false;
            }

            if (rest != null)
            {
                // NumberStyles.None allows no sign, separator or whitespace: digits only.
                if (!int.TryParse(rest, System.Globalization.NumberStyles.None,
                                  System.Globalization.CultureInfo.InvariantCulture, out int p))
                    return false;
                // Port 0 is refused when it is typed; a port of 0 in the output only ever means no
                // port was given.
                if (p < 1 || p > 65535) return false;
                port = p;
            }

            host = hostPart;
            return true;
        }

        internal static string LabelFor(string host, int port)
        {
            // A port of 0 leaves the host alone, so ("host", 7777) gives "host:7777" and ("host",
            // 0) gives "host".
            return port > 0 ? host + ":" + port : host;
        }
    }
}
