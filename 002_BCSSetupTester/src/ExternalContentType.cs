namespace BCSSetupTester
{
    /// <summary>An external content type of the BDC catalog, named by namespace and name.</summary>
    public class ExternalContentType
    {
        public ExternalContentType(string ns, string name)
        {
            Namespace = ns;
            Name = name;
        }

        public string Namespace { get; private set; }
        public string Name { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} ({1})", Name, Namespace);
        }
    }
}
