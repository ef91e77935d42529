namespace Brabefen.Actions
{
    /// <summary>The source and target selections of one action run.</summary>
    public class ActionContext
    {
        public ActionContext(IXMLAbleList source, IXMLAbleList target)
        {
            Source = source;
            Target = target;
        }

        public IXMLAbleList Source { get; private set; }
        public IXMLAbleList Target { get; private set; }

        public IXMLAbleList Sources
        {
            get { return Source; }
            set { Source = value; }
        }

        public IXMLAbleList Targets
        {
            get { return Target; }
            set { Target = value; }
        }
    }
}
