using System.Linq;
using NetOffice.PowerPointApi;
using Velderix.OfficeAddin.Helpers;
using Xunit;
using Word = NetOffice.WordApi;

namespace Velderix.Tests
{
    public class AddinHelperTests
    {
        private static XRange SecondSentence(Word.Document document) =>
            new XRange(document.Paragraphs[1].Range.Sentences[2]);

        [Fact]
        public void WordSentenceHasItsTextAndAnId()
        {
            var document = new Word.Document("First sentence. Second one here.\rNext paragraph.");

            var first = new XRange(document.Paragraphs[1].Range.Sentences[1]);
            var second = SecondSentence(document);

            Assert.Equal("First sentence.", first.Text);
            Assert.Equal("Second one here.", second.Text);
            Assert.Equal("Second one here.\r", second.RawText);
            Assert.NotEqual(first.Id, second.Id);
            Assert.Equal("Second one here.", second.GetRangeTextOnly.Range.Text);
        }

        [Fact]
        public void EditUnderASentenceIsAChangeAndRemovingItIsADeletion()
        {
            var document = new Word.Document("First sentence. Second one here.\rNext paragraph.");
            var second = SecondSentence(document);
            var next = new XRange(document.Paragraphs[2].Range);

            document.Range(0, 6).Text = "1st";
            Assert.False(second.HasChanges);
            Assert.Equal(13, second.Start);

            document.Range(second.Start + 7, second.Start + 10).Text = "two";
            Assert.True(second.HasChanges);
            Assert.False(second.Deleted);

            document.Range(second.Start, second.End).Text = "";
            Assert.True(second.Deleted);
            Assert.False(second.HasChanges);
            Assert.False(next.HasChanges);
        }

        [Fact]
        public void AppliedReplacementIsTheSentencesNewText()
        {
            var document = new Word.Document("First sentence. Second one here.\rNext paragraph.");
            var second = SecondSentence(document);

            var range = second.Range.Duplicate;
            var find = range.Find;
            find.Text = second.Text;
            find.MatchCase = true;
            Assert.True(find.Execute());
            range.Text = "The second sentence.";
            second.ApplyChanges();

            Assert.Equal("The second sentence.", second.Text);
            Assert.False(second.HasChanges);
            Assert.Equal("The second sentence.", second.GetRangeTextOnly.Range.Text);
            Assert.Equal("First sentence. The second sentence.\rNext paragraph.\r", document.Content.Text);
        }

        [Fact]
        public void PowerPointSentencesBelongToTheirShape()
        {
            var title = new Shape("Hello there. Bye.\rAgain.");
            var other = new Shape("Another box.");
            var presentation = new Presentation(new Slide(title, other));

            var sentences = title.TextFrame.TextRange.Sentences().Cast<TextRange>().Select(x => new XRange(x)).ToList();
            Assert.Equal(new[] { "Hello there.", "Bye.", "Again." }, sentences.Select(x => x.Text));
            Assert.Same(title, sentences[1].Shape);

            title.TextFrame.TextRange.Characters(14, 0).Select();
            var cursor = new XRange(presentation.Application.ActiveWindow.Selection.TextRange);
            Assert.True(sentences[1].InSelection(cursor));
            Assert.False(sentences[0].InSelection(cursor));
            Assert.False(new XRange(other.TextFrame.TextRange).InSelection(cursor));

            sentences[1].TextRange.Text = sentences[1].RestoreTextFormatting("Goodbye.");
            sentences[1].ApplyChanges();
            Assert.Equal("Hello there. Goodbye.\rAgain.", title.TextFrame.TextRange.Text);
        }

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
