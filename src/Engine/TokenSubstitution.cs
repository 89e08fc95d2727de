/*
 * Fills %Name% placeholders from a dictionary. Apply and ApplyToXml share one scanner, Replace,
 * which pairs each '%' with the next '%' and looks up the name between them. Whether that lookup
 * ignores case depends on the dictionary passed in. ApplyToXml also escapes each inserted value
 * with EscapeXml. FindUnresolvedTokens scans the same way and lists the names that are still
 * present.
 */
using System.Collections.Generic;
using System.Text;

namespace Simple.Workflow.Engine
{
    /// <summary>
    /// Replaces <c>%TokenName%</c> placeholders with values from the dictionary.
    /// Unknown tokens are left as-is so they can be debugged.
    /// </summary>
    public static class TokenSubstitution
    {
        /// <summary>
        /// Replaces tokens in plain text such as a path (no XML escaping).
        /// </summary>
        public static string Apply(string template, IReadOnlyDictionary<string, string> tokens)
        {
            return Replace(template, tokens, escapeForXml: false);
        }

        /// <summary>
        /// Replaces tokens inside a QBXML XML template. Values are escaped so names
        /// containing <c>&amp;</c> do not produce invalid XML.
        /// </summary>
        public static string ApplyToXml(string template, IReadOnlyDictionary<string, string> tokens)
        {
            return Replace(template, tokens, escapeForXml: true);
        }

        private static string Replace(string template, IReadOnlyDictionary<string, string> tokens,
            bool escapeForXml)
        {
            // A null template gives an empty string. A null or empty token set returns the
            // template unchanged.
            if (template == null || tokens == null || tokens.Count == 0)
                return template ?? string.Empty;

            StringBuilder sb = new StringBuilder(template.Length);
            int i = 0;
            while (i < template.Length)
            {
                if (template[i] != '%')
                {
                    sb.Append(template[i]);
                    i++;
                    continue;
                }

                int close = template.IndexOf('%', i + 1);
                if (close < 0)
                {
                    sb.Append(template[i]);
                    i++;
                    continue;
                }

                // For "%A%B%" with only B known, A misses, so one '%' and 'A' are copied. The
                // middle '%' then pairs with the last one, and the result is "%A" followed by B's
                // value.
                string name = template.Substring(i + 1, close - (i + 1));
                string value;
                if (!string.IsNullOrEmpty(name) && tokens.TryGetValue(name, out value))
                {
                    sb.Append(escapeForXml ? EscapeXml(value ?? string.Empty) : (value ?? string.Empty));
                    // Scanning resumes after the closing '%', so a '%' inside a substituted value
                    // is never expanded again.
                    i = close + 1;
                }
                else
                {
                    // On an unknown or empty name (as in "%%"), only the opening '%' is copied.
                    // The closing '%' can still start the next token.
                    sb.Append(template[i]);
                    i++;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Replaces the five XML special characters with entities; null or empty input gives an
        /// empty string. For example, "A&amp;B" becomes "A&amp;amp;B".
        /// </summary>
        public static string EscapeXml(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            StringBuilder sb = new StringBuilder(value.Length + 8);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '&':
                        sb.Append("&amp;");
                        break;
                    case '<':
                        sb.Append("&lt;");
                        break;
                    case '>':
                        sb.Append("&gt;");
                        break;
                    case '"':
                        sb.Append("&quot;");
                        break;
                    case '\'':
                        sb.Append("&apos;");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Finds <c>%Name%</c> tokens still present after substitution (for bind error messages).
        /// </summary>
        public static List<string> FindUnresolvedTokens(string text)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(text))
                return result;

            int i = 0;
            while (i < text.Length)
            {
                if (text[i] != '%')
                {
                    i++;
                    continue;
                }

                int close = text.IndexOf('%', i + 1);
                // Without a later '%', nothing more can pair, so the scan ends.
                if (close < 0)
                    break;

                string name = text.Substring(i + 1, close - (i + 1));
                // Candidates with whitespace or angle brackets are skipped. In "50% off 20%", the
                // candidate " off 20" holds spaces, so nothing is reported.
                if (name.Length > 0 && name.IndexOfAny(new[] { ' ', '\t', '\r', '\n', '<', '>' }) < 0)
                {
                    // Each name is listed once, in order of first appearance.
                    if (!result.Contains(name))
                        result.Add(name);
                    i = close + 1;
                }
                else
                {
                    i++;
                }
            }

            return result;
        }
    }
}
