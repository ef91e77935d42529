namespace Brabefen.Explorer
{
    public delegate void NodeChildrenChangedHandler();

    /// <summary>A node's place in the explorer: the '/'-separated names from its connection down.</summary>
    public class Location
    {
        public Location(string path)
        {
            Path = path ?? "";
        }

        public string Path { get; private set; }

        public override bool Equals(object obj)
        {
            Location other = obj as Location;
            return other != null && string.Equals(other.Path, Path, System.StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return Path.ToLowerInvariant().GetHashCode();
        }

        public override string ToString()
        {
            return Path;
        }
    }
}
