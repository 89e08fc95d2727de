using System;
using System.Globalization;
using System.Text;
using System.Windows.Data;

namespace Simple.Workflow.UI
{
    /// <summary>
    /// Converts a string value into a short, ellipsized summary suitable for display
    /// in confined UI space (e.g. card summaries, drop-down rows, status bars).
    /// </summary>
    /// <remarks>
    /// Words are counted by whitespace boundaries. An optional converter parameter
    /// overrides the default word budget (12) by passing an integer value.
    /// </remarks>
    public sealed class WordSummaryConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Allow callers to override the word budget via a converter parameter.
            int maxWords;
            // A parameter that is missing or does not parse as an invariant-culture integer falls
            // back to 12 words; "0" or a negative value parses and is then raised to 1 by
            // Summarize.
            if (parameter == null || !int.TryParse(System.Convert.ToString(parameter, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out maxWords))
            {
                maxWords = 12;
            }

            return TextSummary.Summarize(value as string, maxWords);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: a summary cannot be converted back to its source text.
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Builds a short, ellipsized preview of a string based on a whitespace word budget.
    /// </summary>
    internal static class TextSummary
    {
        /// <summary>
        /// Returns the first <paramref name="maxWords"/> words of <paramref name="text"/>,
        /// re-joined with single spaces, with an ellipsis appended when the text is longer.
        /// </summary>
        public static string Summarize(string text, int maxWords = 12)
        {
            // Null, empty and all-whitespace text all summarize to an empty string, with no
            // ellipsis.
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // A budget below one still shows the first word, so a non-blank value never renders as
            // nothing.
            if (maxWords < 1)
            {
                maxWords = 1;
            }

            var builder = new StringBuilder();
            int wordCount = 0;
            int i = 0;
            int length = text.Length;

            // Runs of spaces, tabs and line breaks collapse to single spaces, so "a\n\n  b" with a
            // budget of 2 becomes "a b".
            while (i < length && wordCount < maxWords)
            {
                // Skip any leading whitespace before the next word.
                while (i < length && char.IsWhiteSpace(text[i]))
                {
                    i++;
                }

                // Reached only when trailing whitespace follows the last word; breaking here keeps
                // a separator from being appended with no word after it.
                if (i >= length)
                {
                    break;
                }

                // Capture the word between this whitespace run and the next.
                int start = i;
                while (i < length && !char.IsWhiteSpace(text[i]))
                {
                    i++;
                }

                // The space goes in before every word but the first, so the result never starts or
                // ends with a space.
                if (wordCount > 0)
                {
                    builder.Append(' ');
                }

                builder.Append(text, start, i - start);
                wordCount++;
            }

            // If any non-whitespace remains after the collected words, mark it as truncated.
            while (i < length && char.IsWhiteSpace(text[i]))
            {
                i++;
            }

            // The ellipsis appears only when another word remains: "one two three" with a budget
            // of 2 gives "one two…", and "one two   " gives "one two".
            if (i < length)
            {
                builder.Append('\u2026');
            }

            return builder.ToString();
        }
    }
}
