using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Velderix.OfficeAddin.Helpers {
    /// <summary>
    /// What marks the start of the quoted message in an Outlook reply or forward.
    /// </summary>
    [Flags]
    public enum DocumentEndSearchType {
        None = 0,

        /// <summary>
        /// A "-----Original Message-----" line.
        /// </summary>
        SeparatorLine = 1,

        /// <summary>
        /// A "From:" line followed by a "Sent:" or "Date:" line.
        /// </summary>
        HeaderBlock = 2,

        Any = SeparatorLine | HeaderBlock
    }

    public static class DocumentHelper {
        private static readonly Regex SeparatorLine = new Regex(@"^-{2,}\s*(Original Message|Forwarded message)\s*-{2,}$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Where the quoted message of a reply or forward starts: the position of its first
        /// paragraph, or null when there is none. The reply's own text ends there.
        /// </summary>
        public static int? FindReplyEmailDivisionLine(NetOffice.WordApi.Paragraphs paragraphs, DocumentEndSearchType searchType) {
            var list = paragraphs.ToList();
            string[] Lines(int index) => (list[index].Range.Text ?? "").Split('\v', '\r').Select(x => x.Trim()).ToArray();
            bool IsDateLine(string line) => line.StartsWith("Sent:", StringComparison.OrdinalIgnoreCase) || line.StartsWith("Date:", StringComparison.OrdinalIgnoreCase);

            for (int i = 0; i < list.Count; i++) {
                var lines = Lines(i);
                if (searchType.HasFlag(DocumentEndSearchType.SeparatorLine) && SeparatorLine.IsMatch(lines[0])) {
                    return list[i].Range.Start;
                }
                // The header's lines are soft line breaks of one paragraph, or paragraphs of their own.
                if (searchType.HasFlag(DocumentEndSearchType.HeaderBlock) && lines[0].StartsWith("From:", StringComparison.OrdinalIgnoreCase) &&
                    lines.Skip(1).Concat(Enumerable.Range(i + 1, Math.Min(3, list.Count - i - 1)).Select(n => Lines(n)[0])).Any(IsDateLine)) {
                    return list[i].Range.Start;
                }
            }
            return null;
        }
    }
}
