// Part of the stand-in for Aspose.Pdf, which cannot be had here: gathers the text of pages.
namespace Aspose.Pdf.Text
{
    public sealed class TextAbsorber
    {
        private readonly List<string> lines = new();

        /// <summary>Adds the page's lines, read top to bottom and left to right, to <see cref="Text"/>.</summary>
        public void Visit(Page page) => lines.AddRange(page.Content.Lines());

        /// <summary>The lines of every visited page, one per text line.</summary>
        public string Text => string.Join(Environment.NewLine, lines);
    }
}
