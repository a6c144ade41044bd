// Stand-in for NetOffice, the .NET wrapper of Office's object model (Word, PowerPoint), which is not
// served here: a plain in-memory model with only the members the Office add-in control and its
// helpers call. Word documents are text with live ranges; PowerPoint presentations are slides of
// shapes with text frames and tables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace NetOffice
{
    public class COMObject : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }

    public class COMObjectCollection<T> : COMObject, IEnumerable<T>
    {
        internal readonly List<T> items;

        internal COMObjectCollection(IEnumerable<T> items)
        {
            this.items = items.ToList();
        }

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Where a live range's position goes when [start, end) is replaced by text of the given length:
    /// a position before the edit stays, one after it moves by the change in length, and one inside
    /// it goes to the edit's start (a range's start) or to the end of the new text (a range's end).
    /// </summary>
    internal static class Edits
    {
        public static int Map(int position, bool isStart, int start, int end, int length) =>
            position <= start ? position : position >= end ? position + length - (end - start) : isStart ? start : start + length;
    }

    /// <summary>
    /// Sentences and words of a text, as Office splits them: a sentence ends after . ! or ? and
    /// the spaces that follow, or after a paragraph mark; a word is a run of letters or digits with
    /// its trailing spaces, and each other character is a word of its own.
    /// </summary>
    internal static class TextUnits
    {
        private static bool IsSpace(char c) => c == ' ' || c == '\t' || c == '\u00A0';

        private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '\'';

        public static IEnumerable<Tuple<int, int>> Sentences(string text)
        {
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                int end = -1;
                if (text[i] == '\r')
                {
                    end = i + 1;
                }
                else if (".!?".IndexOf(text[i]) >= 0)
                {
                    int j = i + 1;
                    while (j < text.Length && ".!?\"')".IndexOf(text[j]) >= 0) j++;
                    if (j == text.Length || IsSpace(text[j]))
                    {
                        while (j < text.Length && IsSpace(text[j])) j++;
                        end = j;
                    }
                }
                if (end > 0)
                {
                    yield return Tuple.Create(start, end);
                    start = end;
                    i = end - 1;
                }
            }
            if (start < text.Length)
            {
                yield return Tuple.Create(start, text.Length);
            }
        }

        public static IEnumerable<Tuple<int, int>> Paragraphs(string text)
        {
            for (int start = 0; start < text.Length;)
            {
                var end = text.IndexOf('\r', start) + 1;
                end = end == 0 ? text.Length : end;
                yield return Tuple.Create(start, end);
                start = end;
            }
        }

        public static IEnumerable<Tuple<int, int>> Words(string text)
        {
            for (int i = 0; i < text.Length;)
            {
                int start = i;
                if (IsWordChar(text[i]))
                {
                    while (i < text.Length && IsWordChar(text[i])) i++;
                }
                else
                {
                    i++;
                }
                while (i < text.Length && IsSpace(text[i])) i++;
                yield return Tuple.Create(start, i);
            }
        }
    }
}

namespace NetOffice.Exceptions
{
    public class PropertyGetCOMException : COMException
    {
        public PropertyGetCOMException(string message) : base(message)
        {
        }
    }
}

namespace NetOffice.OfficeApi.Enums
{
    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0
    }
}
