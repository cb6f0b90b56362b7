// Part of the stand-in for Aspose.Words, which cannot be had here: the document's node tree
// (sections, bodies, paragraphs, runs; shapes are in Drawing.cs) and the importer that copies
// nodes from one document into another.
using System.Collections;

namespace Aspose.Words
{
    /// <summary>The kinds of node the stand-in's tree holds.</summary>
    public enum NodeType
    {
        Document,
        Section,
        Body,
        Paragraph,
        Run,
        Shape
    }

    public abstract class Node
    {
        private Document owner;

        protected Node(Document doc)
        {
            owner = doc;
        }

        public abstract NodeType NodeType { get; }

        public CompositeNode ParentNode { get; internal set; }

        /// <summary>The document the node belongs to, whether or not it is in its tree yet (a document's is itself).</summary>
        public Document Document => owner ?? this as Document;

        /// <summary>A detached copy owned by <paramref name="doc"/>; composites copy their children when deep.</summary>
        internal virtual Node CloneTo(Document doc, bool deep)
        {
            var copy = (Node)MemberwiseClone();
            copy.owner = doc;
            copy.ParentNode = null;
            return copy;
        }
    }

    public abstract class CompositeNode : Node
    {
        internal List<Node> Children = new();

        protected CompositeNode(Document doc) : base(doc)
        {
        }

        /// <summary>Adds the node as the last child, taking it from its former parent.</summary>
        public T AppendChild<T>(T newChild) where T : Node
        {
            if (newChild.Document != Document)
                throw new ArgumentException("The node belongs to another document; import it with a NodeImporter first.");
            newChild.ParentNode?.Children.Remove(newChild);
            newChild.ParentNode = this;
            Children.Add(newChild);
            return newChild;
        }

        public void RemoveAllChildren()
        {
            foreach (var child in Children)
                child.ParentNode = null;
            Children.Clear();
        }

        /// <summary>The children (or, when deep, all descendants in document order) of the given type.</summary>
        public NodeCollection GetChildNodes(NodeType nodeType, bool isDeep) =>
            new(Descendants(isDeep).Where(n => n.NodeType == nodeType));

        internal IEnumerable<Node> Descendants(bool deep)
        {
            foreach (var child in Children)
            {
                yield return child;
                if (deep && child is CompositeNode composite)
                    foreach (var node in composite.Descendants(true))
                        yield return node;
            }
        }

        internal override Node CloneTo(Document doc, bool deep)
        {
            var copy = (CompositeNode)base.CloneTo(doc, deep);
            copy.Children = new();
            if (deep)
                foreach (var child in Children)
                    copy.AppendChild(child.CloneTo(doc, true));
            return copy;
        }
    }

    /// <summary>Nodes found by <see cref="CompositeNode.GetChildNodes"/>: the ones there when it was made.</summary>
    public sealed class NodeCollection : IEnumerable<Node>
    {
        private readonly List<Node> nodes;

        internal NodeCollection(IEnumerable<Node> nodes)
        {
            this.nodes = nodes.ToList();
        }

        public int Count => nodes.Count;

        public Node this[int index] => nodes[index];

        public IEnumerator<Node> GetEnumerator() => nodes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The document's sections as they stand now.</summary>
    public sealed class SectionCollection : IEnumerable<Section>
    {
        private readonly Document doc;

        internal SectionCollection(Document doc)
        {
            this.doc = doc;
        }

        public int Count => Enumerable.Count(this);

        public Section this[int index] => this.ElementAt(index);

        public IEnumerator<Section> GetEnumerator() => doc.Children.OfType<Section>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A part of the document that starts on a new page of its own size.</summary>
    public sealed class Section : CompositeNode
    {
        public Section(Document doc) : base(doc)
        {
        }

        public override NodeType NodeType => NodeType.Section;

        public PageSetup PageSetup { get; internal set; } = new();

        public Body Body => Children.OfType<Body>().FirstOrDefault();

        internal override Node CloneTo(Document doc, bool deep)
        {
            var copy = (Section)base.CloneTo(doc, deep);
            copy.PageSetup = PageSetup.Copy();
            return copy;
        }
    }

    /// <summary>A section's page: sizes in points, Letter with one-inch margins unless told otherwise.</summary>
    public sealed class PageSetup
    {
        internal PageSetup()
        {
        }

        public double PageWidth { get; set; } = 612;
        public double PageHeight { get; set; } = 792;
        public double TopMargin { get; set; } = 72;
        public double BottomMargin { get; set; } = 72;
        public double LeftMargin { get; set; } = 72;
        public double RightMargin { get; set; } = 72;

        internal PageSetup Copy() => (PageSetup)MemberwiseClone();
    }

    /// <summary>The main text of a section: its paragraphs.</summary>
    public sealed class Body : CompositeNode
    {
        public Body(Document doc) : base(doc)
        {
        }

        public override NodeType NodeType => NodeType.Body;

        public Paragraph FirstParagraph => Children.OfType<Paragraph>().FirstOrDefault();
    }

    /// <summary>A paragraph: runs of text and shapes.</summary>
    public sealed class Paragraph : CompositeNode
    {
        public Paragraph(Document doc) : base(doc)
        {
        }

        public override NodeType NodeType => NodeType.Paragraph;
    }

    /// <summary>
    /// A run of text of one size. Besides letters the text may hold '\t' (tab), '\v' (line break) and
    /// '\f' (page break).
    /// </summary>
    public sealed class Run : Node
    {
        public Run(Document doc, string text) : base(doc)
        {
            Text = text ?? "";
        }

        public override NodeType NodeType => NodeType.Run;

        public string Text { get; set; }

        /// <summary>Font size in points.</summary>
        internal double Size = 12;
    }

    public enum ImportFormatMode
    {
        KeepSourceFormatting
    }

    /// <summary>Copies nodes into a target document (the stand-in keeps no styles, so every mode copies alike).</summary>
    public sealed class NodeImporter
    {
        private readonly Document destination;

        public NodeImporter(Document srcDoc, Document dstDoc, ImportFormatMode importFormatMode)
        {
            destination = dstDoc;
        }

        /// <summary>A copy of the node owned by the target document, with its descendants when asked.</summary>
        public Node ImportNode(Node srcNode, bool isImportChildren) => srcNode.CloneTo(destination, isImportChildren);
    }
}
