// Part of the stand-in for Aspose.Words, which cannot be had here: reads RTF into the node tree
// (paragraphs, text with its size, tabs and breaks, sections with their page size and margins, and
// PNG or JPEG pictures), so that the RTF the stand-in writes for .doc and .dot opens again.
using System.Globalization;
using System.Text;
using Aspose.Words.Drawing;

namespace Aspose.Words
{
    /// <summary>
    /// Reads RTF one character at a time into sections, paragraphs, runs and inline pictures. Each
    /// opening brace saves the current State and works on a copy of it, and each closing brace
    /// restores the parent's State, adding a picture if a \pict group just ended. Control words go
    /// through the Word switch, and text joins the paragraph's last run when that run has the same
    /// size.
    /// </summary>
    internal static class RtfReader
    {
        /// <summary>Groups whose content is not document text.</summary>
        private static readonly HashSet<string> Destinations = new()
        {
            "fonttbl", "colortbl", "stylesheet", "info", "listtable", "listoverridetable", "revtbl", "rsidtbl",
            "generator", "header", "headerl", "headerr", "headerf", "footer", "footerl", "footerr", "footerf",
            "footnote", "fldinst", "nonshppict", "themedata", "colorschememapping", "latentstyles", "datastore", "xmlnstbl"
        };

        /// <summary>The state a group inherits from its parent and drops when it ends.</summary>
        private sealed class State
        {
            public bool Skip;
            public int UnicodeSkip = 1;
            public double Size = 12;
            public bool Picture;
            public StringBuilder Hex;
            public double PictureWidth, PictureHeight;

            public State Copy() => (State)MemberwiseClone();
        }

        public static void Read(Document doc, string rtf)
        {
            var defaults = new PageSetup();
            var section = doc.AddSection();
            var paragraph = section.Body.AppendChild(new Paragraph(doc));
            var groups = new Stack<State>();
            var state = new State();
            int toSkip = 0;      // characters still to drop after a \uN
            bool starred = false; // a \* was read: the group is skipped unless it is a picture

            void Text(string s)
            {
                if (toSkip > 0) { toSkip--; return; }
                if (state.Skip) return;
                if (state.Picture) { state.Hex.Append(s); return; }
                if (paragraph.Children.LastOrDefault() is Run run && run.Size == state.Size)
                    run.Text += s;
                else
                    paragraph.AppendChild(new Run(doc, s) { Size = state.Size });
            }

            void NewSection()
            {
                section = doc.AddSection();
                section.PageSetup = defaults.Copy();
                paragraph = section.Body.AppendChild(new Paragraph(doc));
            }

            void PageBreak()
            {
                // A page break between paragraphs ends the previous paragraph's page.
                var previous = section.Body.Children.OfType<Paragraph>().Reverse().Skip(1).FirstOrDefault();
                if (paragraph.Children.Count == 0 && previous != null)
                    previous.AppendChild(new Run(doc, "\f") { Size = state.Size });
                else
                    Text("\f");
            }

            void Setup(Action<PageSetup> set, bool forDocument)
            {
                set(section.PageSetup);
                if (forDocument)
                    set(defaults);
            }

            void Word(string word, int? param, ref int at)
            {
                if (starred)
                {
                    starred = false;
                    if (word != "shppict")
                        state.Skip = true;
                }
                double twips = (param ?? 0) / 20.0;
                // Control words that are not listed here, such as \b, \i or \f, are ignored, so
                // bold, italic, fonts and colours are lost. Aspose.Words keeps them as run
                // formatting.
                switch (word)
                {
                    case "par": paragraph = section.Body.AppendChild(new Paragraph(doc)); break;
                    case "line": Text("\v"); break;
                    case "tab": Text("\t"); break;
                    case "page": PageBreak(); break;
                    case "sect": DropEmptyLast(section); NewSection(); break;
                    case "fs": state.Size = (param ?? 24) / 2.0; break;
                    case "plain": state.Size = 12; break;
                    case "uc": state.UnicodeSkip = param ?? 1; break;
                    case "u": Text(((char)((param ?? '?') & 0xFFFF)).ToString()); toSkip = state.UnicodeSkip; break;
                    case "emdash": Text("\u2014"); break;
                    case "endash": Text("\u2013"); break;
                    case "bullet": Text("\u2022"); break;
                    case "lquote": Text("\u2018"); break;
                    case "rquote": Text("\u2019"); break;
                    case "ldblquote": Text("\u201C"); break;
                    case "rdblquote": Text("\u201D"); break;
                    case "paperw": Setup(p => p.PageWidth = twips, true); break;
                    case "paperh": Setup(p => p.PageHeight = twips, true); break;
                    case "margl": Setup(p => p.LeftMargin = twips, true); break;
                    case "margr": Setup(p => p.RightMargin = twips, true); break;
                    case "margt": Setup(p => p.TopMargin = twips, true); break;
                    case "margb": Setup(p => p.BottomMargin = twips, true); break;
                    case "pgwsxn": Setup(p => p.PageWidth = twips, false); break;
                    case "pghsxn": Setup(p => p.PageHeight = twips, false); break;
                    case "marglsxn": Setup(p => p.LeftMargin = twips, false); break;
                    case "margrsxn": Setup(p => p.RightMargin = twips, false); break;
                    case "margtsxn": Setup(p => p.TopMargin = twips, false); break;
                    case "margbsxn": Setup(p => p.BottomMargin = twips, false); break;
                    case "pict": state.Picture = true; state.Hex = new StringBuilder(); state.PictureWidth = state.PictureHeight = 0; break;
                    case "picwgoal": state.PictureWidth = twips; break;
                    case "pichgoal": state.PictureHeight = twips; break;
                    case "bin": at += param ?? 0; break;
                    default:
                        // Headers, footers and footnotes are dropped here. Aspose.Words loads them
                        // into the document as header, footer and footnote nodes.
                        if (Destinations.Contains(word))
                            state.Skip = true;
                        break;
                }
            }

            for (int i = 0; i < rtf.Length; i++)
            {
                char c = rtf[i];
                if (c == '{')
                {
                    groups.Push(state);
                    state = state.Copy();
                }
                else if (c == '}')
                {
                    if (groups.Count == 0)
                        break;
                    var parent = groups.Pop();
                    if (state.Picture && !parent.Picture && !state.Skip)
                        AddPicture(doc, paragraph, state);
                    state = parent;
                }
                else if (c == '\\' && i + 1 < rtf.Length)
                {
                    char d = rtf[++i];
                    if (char.IsAsciiLetter(d))
                    {
                        int start = i;
                        while (i < rtf.Length && char.IsAsciiLetter(rtf[i])) i++;
                        string word = rtf[start..i];
                        int numberStart = i;
                        if (i < rtf.Length && (rtf[i] == '-' || char.IsAsciiDigit(rtf[i]))) i++;
                        while (i < rtf.Length && char.IsAsciiDigit(rtf[i])) i++;
                        int? param = int.TryParse(rtf[numberStart..i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) ? n : null;
                        // A space ends the control word and belongs to it; anything else is read next.
                        if (i >= rtf.Length || rtf[i] != ' ')
                            i--;
                        Word(word, param, ref i);
                    }
                    else if (d == '\'' && i + 2 < rtf.Length)
                    {
                        Text(Encoding.Latin1.GetString(new[] { Convert.ToByte(rtf.Substring(i + 1, 2), 16) }));
                        i += 2;
                    }
                    else if (d == '*')
                        starred = true;
                    else if (d is '\r' or '\n')
                        Word("par", null, ref i);
                    else if (d == '~')
                        Text("\u00A0");
                    else if (d == '_')
                        Text("-");
                    else if (d != '-')
                        Text(d.ToString());
                }
                else if (c is not ('\r' or '\n'))
                    Text(c.ToString());
            }
            foreach (var s in doc.Sections)
                DropEmptyLast(s);
        }

        /// <summary>Drops the empty paragraph a closing \par leaves, unless it is the section's only one.</summary>
        private static void DropEmptyLast(Section section)
        {
            var paragraphs = section.Body.Children;
            if (paragraphs.Count > 1 && paragraphs[^1] is Paragraph { Children.Count: 0 } last)
            {
                paragraphs.Remove(last);
                last.ParentNode = null;
            }
        }

        /// <summary>An inline picture from a \pict group's hex data, at its goal size (else its pixel size at 96 dpi).</summary>
        private static void AddPicture(Document doc, Paragraph paragraph, State state)
        {
            var hex = new string(state.Hex.ToString().Where(char.IsAsciiHexDigit).ToArray());
            var shape = new Shape(doc, ShapeType.Image) { Width = state.PictureWidth, Height = state.PictureHeight };
            try
            {
                shape.ImageData.SetImage(Convert.FromHexString(hex.Length % 2 == 0 ? hex : hex[..^1]));
            }
            catch (Exception)
            {
                return;
            }
            paragraph.AppendChild(shape);
        }
    }
}
