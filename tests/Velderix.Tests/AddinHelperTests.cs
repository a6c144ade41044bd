/*
 * Checks two add-in helpers against the Office stubs. The first test splits a PowerPoint shape's
 * text into sentences, ties each sentence to its shape, tests which one holds the caret and writes
 * one back. The second finds where the quoted message starts in a Word reply.
 */
using System.Linq;
using NetOffice.PowerPointApi;
using Velderix.OfficeAddin.Helpers;
using Xunit;
using Word = NetOffice.WordApi;

namespace Velderix.Tests
{
    public class AddinHelperTests
    {
        [Fact]
        public void PowerPointSentencesBelongToTheirShape()
        {
            var title = new Shape("Hello there. Bye.\rAgain.");
            var other = new Shape("Another box.");
            var presentation = new Presentation(new Slide(title, other));

            // Each sentence of the title's text is wrapped in an XRange, which carries the text,
            // its shape and the selection test used below.
            var sentences = title.TextFrame.TextRange.Sentences().Cast<TextRange>().Select(x => new XRange(x)).ToList();
            Assert.Equal(new[] { "Hello there.", "Bye.", "Again." }, sentences.Select(x => x.Text));
            Assert.Same(title, sentences[1].Shape);

            // PowerPoint's Characters is 1-based, so start 14 with length 0 puts a caret at index
            // 13, before the B of "Bye." after "Hello there. ", inside the second sentence only.
            title.TextFrame.TextRange.Characters(14, 0).Select();
            var cursor = new XRange(presentation.Application.ActiveWindow.Selection.TextRange);
            Assert.True(sentences[1].InSelection(cursor));
            Assert.False(sentences[0].InSelection(cursor));
            Assert.False(new XRange(other.TextFrame.TextRange).InSelection(cursor));

            // The new sentence goes through RestoreTextFormatting before ApplyChanges; the
            // assertion shows only that sentence changed, while the first sentence and the "\r"
            // before "Again." stay.
            sentences[1].TextRange.Text = sentences[1].RestoreTextFormatting("Goodbye.");
            sentences[1].ApplyChanges();
            Assert.Equal("Hello there. Goodbye.\rAgain.", title.TextFrame.TextRange.Text);
        }

        /// <summary>
        /// Expected offsets: "Thanks, see below.\r" is 19 characters and the empty paragraph takes
        /// index 19, so the header paragraph, with lines split by "\v", starts at 20; "Thanks.\r"
        /// is 8, so the separator line starts at 8; a line that merely begins "From:" gives null.
        /// </summary>
        [Theory]
        [InlineData("Thanks, see below.\r\rFrom: Ann\vSent: Monday\vTo: Bob\rOriginal text.", 20)]
        [InlineData("Thanks.\r-----Original Message-----\rFrom: Ann\rSent: Monday\rOriginal text.", 8)]
        [InlineData("Thanks.\rFrom: the desk of Ann\rOriginal text.", null)]
        public void ReplyDivisionLineIsFoundWhereTheQuotedMessageStarts(string text, int? position)
        {
            var document = new Word.Document(text);

            Assert.Equal(position, DocumentHelper.FindReplyEmailDivisionLine(document.Paragraphs, DocumentEndSearchType.Any));
        }
    }
}
