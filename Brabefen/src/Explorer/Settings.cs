namespace Brabefen.Explorer
{
    /// <summary>Explorer-wide state: the connections open in this session.</summary>
    public static class Settings
    {
        private static readonly ConnectionCollection s_activeConnections = new ConnectionCollection();

        public static ConnectionCollection ActiveConnections
        {
            get { return s_activeConnections; }
        }

        /// <summary>Drops what the open connections have cached, so that they read their source again.</summary>
        public static void RefreshActiveConnections()
        {
            lock (s_activeConnections)
            {
                Node[] connections = s_activeConnections.ToArray();
                s_activeConnections.Clear();
                foreach (Node connection in connections)
                {
                    System.ICloneable cloneable = connection as System.ICloneable;
                    s_activeConnections.Add(cloneable == null ? connection : (Node)cloneable.Clone());
                }
            }
        }
    }
}
