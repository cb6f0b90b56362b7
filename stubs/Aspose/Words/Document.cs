// Part of the stand-in for Aspose.Words, which cannot be had here: the document (loading a Word
// package or RTF, page count, saving), load options, font settings and the warning callback types.
using System.Text;
using Aspose.Core;
using Aspose.Words.Fonts;
using Aspose.Words.Loading;
using Aspose.Words.Saving;

namespace Aspose.Words
{
    public sealed class Document : CompositeNode
    {
        /// <summary>A blank document: one section (Letter, one-inch margins) holding one empty paragraph.</summary>
        public Document() : base(null)
        {
            AddSection().Body.AppendChild(new Paragraph(this));
        }

        public Document(string fileName) : this(fileName, null)
        {
        }

        public Document(string fileName, LoadOptions loadOptions) : base(null)
        {
            using var stream = File.OpenRead(fileName);
            Load(stream, loadOptions);
        }

        public Document(Stream stream) : this(stream, null)
        {
        }

        public Document(Stream stream, LoadOptions loadOptions) : base(null)
        {
            Load(stream, loadOptions);
        }

        public override NodeType NodeType => NodeType.Document;

        public SectionCollection Sections => new(this);

        public Section FirstSection => Children.OfType<Section>().FirstOrDefault();

        /// <summary>Stored only: the stand-in draws every text with one typeface.</summary>
        public FontSettings FontSettings { get; set; }

        /// <summary>Stored only: the stand-in raises no warnings.</summary>
        public IWarningCallback WarningCallback { get; set; }

        /// <summary>The number of pages of the plain layout (see PlainLayout).</summary>
        public int PageCount => new PlainLayout(this).Pages.Count;

        /// <summary>Does nothing: the layout is computed afresh whenever it is asked for.</summary>
        public void UpdatePageLayout()
        {
        }

        /// <summary>Does nothing: the stand-in keeps no fields.</summary>
        public void UpdateFields()
        {
        }

        /// <summary>Saves in the format the file name's extension names.</summary>
        public void Save(string fileName) => Save(fileName, WordsWriter.FormatOf(fileName));

        public void Save(string fileName, SaveFormat saveFormat) => SaveFile(fileName, output => Save(output, saveFormat));

        public void Save(string fileName, SaveOptions saveOptions) => SaveFile(fileName, output => Save(output, saveOptions));

        public void Save(Stream stream, SaveFormat saveFormat) => WordsWriter.Write(this, saveFormat, null, stream);

        public void Save(Stream stream, SaveOptions saveOptions) => WordsWriter.Write(this, saveOptions.SaveFormat, saveOptions, stream);

        /// <summary>Writes the whole output first, so a failed save leaves no file behind.</summary>
        private static void SaveFile(string fileName, Action<Stream> save)
        {
            using var buffer = new MemoryStream();
            save(buffer);
            File.WriteAllBytes(fileName, buffer.ToArray());
        }

        internal Section AddSection()
        {
            var section = AppendChild(new Section(this));
            section.AppendChild(new Body(this));
            return section;
        }

        /// <summary>Reads a Word package (docx, docm, dotx, dotm) or RTF, told apart by the first bytes.</summary>
        private void Load(Stream input, LoadOptions loadOptions)
        {
            var bytes = ContentLoader.Bytes(input);
            var data = new MemoryStream(bytes);
            if (bytes.Length >= 2 && bytes[0] == 'P' && bytes[1] == 'K')
                DocxReader.Read(this, data);
            else if (bytes.Length >= 5 && Encoding.ASCII.GetString(bytes, 0, 5) == @"{\rtf")
                RtfReader.Read(this, Encoding.Latin1.GetString(bytes));
            else if (bytes.Length >= 4 && bytes[0] == 0xD0 && bytes[1] == 0xCF && bytes[2] == 0x11 && bytes[3] == 0xE0)
                throw new NotSupportedException("Encrypted documents and binary Word files cannot be read by this stand-in.");
            else
                throw new InvalidDataException("The file is neither a Word package nor RTF.");
            if (FirstSection == null)
                AddSection().Body.AppendChild(new Paragraph(this));
        }
    }

    public interface IWarningCallback
    {
        void Warning(WarningInfo info);
    }

    public enum WarningType
    {
        FontSubstitution
    }

    public sealed class WarningInfo
    {
        internal WarningInfo(WarningType warningType) => WarningType = warningType;

        public WarningType WarningType { get; }
    }
}

namespace Aspose.Words.Loading
{
    public class LoadOptions
    {
        /// <summary>Stored only: encrypted documents are not supported.</summary>
        public string Password { get; set; }
    }
}

namespace Aspose.Words.Fonts
{
    /// <summary>Font folders and substitution rules; stored only, as the stand-in draws with one typeface.</summary>
    public sealed class FontSettings
    {
        internal string[] Folders = Array.Empty<string>();
        internal bool Recursive;

        public FontSubstitutionSettings SubstitutionSettings { get; } = new();

        public void SetFontsFolders(string[] fontsFolders, bool recursive)
        {
            Folders = fontsFolders?.ToArray() ?? Array.Empty<string>();
            Recursive = recursive;
        }
    }

    public sealed class FontSubstitutionSettings
    {
        internal FontSubstitutionSettings()
        {
        }

        public DefaultFontSubstitutionRule DefaultFontSubstitution { get; } = new();

        public FontInfoSubstitutionRule FontInfoSubstitution { get; } = new();
    }

    public abstract class FontSubstitutionRule
    {
        public bool Enabled { get; set; } = true;
    }

    public sealed class DefaultFontSubstitutionRule : FontSubstitutionRule
    {
        internal DefaultFontSubstitutionRule()
        {
        }

        public string DefaultFontName { get; set; }
    }

    public sealed class FontInfoSubstitutionRule : FontSubstitutionRule
    {
        internal FontInfoSubstitutionRule()
        {
        }
    }
}
