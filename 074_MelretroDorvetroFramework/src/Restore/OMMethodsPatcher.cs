using Brabefen.Actions;

namespace Melretro.Dorvetro.Framework.Restore
{
    /// <summary>Holds the source and target nodes of the restore job being set up on this thread for the adapters.</summary>
    public static class OMMethodsPatcher
    {
        [System.ThreadStatic]
        private static IXMLAbleList s_source;

        [System.ThreadStatic]
        private static IXMLAbleList s_target;

        public static IXMLAbleList RestoreSource { get { return s_source; } }

        public static IXMLAbleList RestoreTarget { get { return s_target; } }

        public static void SetUpSourceTargetRestoreList(IXMLAbleList source, IXMLAbleList target)
        {
            s_source = source;
            s_target = target;
        }
    }
}
