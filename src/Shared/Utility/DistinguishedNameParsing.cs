using System.Collections.Generic;
using System.Linq;

namespace Shared.Utility
{
    public static class DistinguishedNameParsing
    {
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

            var pair = "";
            var skipChar = 0;

            var index = 0;
            var pairs = new List<KeyValuePair<string, string>>();
            while (index < input.Length)
            {
                var c = input[index++];

                //check for escape
                if (c == escapeChar)
                {
                    index++;
                    continue;
                }

                if (c == pairSeparator)
                {
                    var start = index - skipChar - 1;
                    pair = input.Substring(skipChar, start).TrimStart();
                    skipChar = index;

                    continue;
                }

                if (c != nameSeparator) continue;

                var curStart = index - skipChar - 1;
                var value = input.Substring(skipChar, curStart);

                pairs.Add(new KeyValuePair<string, string>(pair, value));

                skipChar = index;
            }

            var val = input.Substring(skipChar);

            pairs.Add(new KeyValuePair<string, string>(pair, val));

            return pairs;
        }
    }
}
