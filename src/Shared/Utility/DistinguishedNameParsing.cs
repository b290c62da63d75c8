/*
 * Splits a distinguished name into ordered key/value pairs and lets callers pick out every CN
 * value. The parser walks the characters once: '=' ends a key, ',' ends a value, and a backslash
 * makes the next character be skipped so it cannot act as a separator. Escape sequences stay in
 * the text as written and are not decoded.
 */
using System.Collections.Generic;
using System.Linq;

namespace Shared.Utility
{
    public static class DistinguishedNameParsing
    {
        /// <summary>
        /// CN values come back in input order; the key match is case-sensitive, so "cn" is not
        /// picked up.
        /// </summary>
        public static List<string> GetCns(string dn)
        {
            return ParseDistinguishedName(dn)
                .Where(pair => pair.Key == "CN")
                .Select(pair => pair.Value)
                .ToList();
        }

        public static List<KeyValuePair<string, string>> ParseDistinguishedName(string input)
        {
            // A parser/decoder  for DistinguishedNames

            if (string.IsNullOrEmpty(input)) return new List<KeyValuePair<string, string>>();

            const char escapeChar = '\\';

            const char pairSeparator = '=';
            const char nameSeparator = ',';

            var key = "";
            var tokenStart = 0;

            var index = 0;
            var pairs = new List<KeyValuePair<string, string>>();
            while (index < input.Length)
            {
                var c = input[index++];

                //check for escape
                if (c == escapeChar)
                {
                    // Steps over the escaped character so an escaped '=' or ',' stays part of the
                    // current token.
                    index++;
                    continue;
                }

                if (c == pairSeparator)
                {
                    var keyLength = index - tokenStart - 1;
                    // Leading spaces are trimmed from keys, e.g. the key in ", O=b" becomes "O";
                    // values keep their spaces.
                    key = input.Substring(tokenStart, keyLength).TrimStart();
                    tokenStart = index;

                    continue;
                }

                if (c != nameSeparator) continue;

                // The minus one drops the separator itself. For "CN=a,O=b" the comma is read with
                // index 5 and tokenStart 3, giving length 1 and value "a".
                var valueLength = index - tokenStart - 1;
                var value = input.Substring(tokenStart, valueLength);

                pairs.Add(new KeyValuePair<string, string>(key, value));

                tokenStart = index;
            }

            // The text after the last separator is always added as a final pair, so "CN=a,O=b"
            // yields (CN,a) and (O,b); a segment without '=' reuses the previous key.
            var lastValue = input.Substring(tokenStart);

            pairs.Add(new KeyValuePair<string, string>(key, lastValue));

            return pairs;
        }
    }
}
