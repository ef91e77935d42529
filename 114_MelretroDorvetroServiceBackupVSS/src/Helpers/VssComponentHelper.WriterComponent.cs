using System;
using Alphaleonis.Win32.Vss;
using Melretro.Dorvetro.Shared.VSS;
using VssComponentType = Melretro.Dorvetro.Shared.VssComponentType;

namespace Melretro.Dorvetro.Service.Backup.VSS.Helpers
{
    internal static partial class VssComponentHelper
    {
        /// <summary>
        /// A farm component from a component a VSS writer reports: named as given, described by the writer's
        /// caption, on the given server (this one when none is given), with its farm category and display name.
        /// </summary>
        private static VssWriterComponent BuildVssWriterComponent(Guid writerId, IVssWMComponent wmComponent, string componentName, string serverName = null)
        {
            var component = new VssWriterComponent(wmComponent.LogicalPath, writerId, componentName, wmComponent.Caption,
                wmComponent.Type == Alphaleonis.Win32.Vss.VssComponentType.Database ? VssComponentType.Database : VssComponentType.ContentDB,
                wmComponent.IsSelectable, wmComponent.IsSelectable);
            component.ServerName = string.IsNullOrEmpty(serverName) ? Environment.MachineName.ToUpper() : serverName;
            component.Category = VssFarmComponentHelper.GetComponentCategory(component);
            component.DisplayName = VssFarmComponentHelper.GetDisplayName(component);
            return component;
        }
    }
}
