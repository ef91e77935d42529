namespace Brabefen.Metabase
{
    /// <summary>A value whose text is kept by reference.</summary>
    public interface ITextMoniker
    {
        string Text { get; }
    }

    /// <summary>A text value kept by reference (such as a page's content stored beside the workspace); its Text is the content.</summary>
    public class TextMoniker : ITextMoniker
    {
        public TextMoniker(string text)
        {
            Text = text;
        }

        public virtual string Text { get; set; }

        /// <summary>The whole stored text.</summary>
        public virtual string GetFullText()
        {
            return Text;
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
