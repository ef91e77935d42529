using System;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
using Microsoft.SharePoint.Navigation;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    public sealed class InternalPBNavigationNode : InternalPBSerializedObject
    {
        /// <summary>
        ///     ID del Nodo
        /// </summary>
        public int NodeId { get; private set; }

        /// <summary>
        ///     El título del nodo
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        ///     La URL del nodo
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        ///     La URL relativa al sitio del nodo
        /// </summary>
        public string RelativeUrl { get; private set; }

        /// <summary>
        ///     Indica si el enlace es a un sitio externo
        /// </summary>
        public bool IsExternal { get; private set; }

        /// <summary>
        ///     Indica si el nodo es visible
        /// </summary>
        public bool? IsVisible { get; private set; }

        /// <summary>
        ///     Contiene los nodos descendientes
        /// </summary>
        public InternalPBNavigationNodeCollection Children { get; private set; }

        /// <summary>
        ///     Construye un InternalPBNavigationNode a partir de un
        ///     <see cref="UpgradeInternalPBNavigationNode" />
        /// </summary>
        /// <param name="node">El nodo de navegación</param>
        internal InternalPBNavigationNode(UpgradeInternalPBNavigationNode node)
            : base(node.Id)
        {
            NodeId = node.NodeId;
            Title = node.Title;
            Url = node.Url;
            IsExternal = node.IsExternal;
            if (!string.IsNullOrEmpty(node.RelativeUrl))
                RelativeUrl = node.RelativeUrl;
            try
            {
                IsVisible = node.IsVisible;
            }
            catch
            {
            }
            Children = new InternalPBNavigationNodeCollection(node.Children.Count);
            foreach (UpgradeInternalPBNavigationNode child in node.Children)
                Children.Add(new InternalPBNavigationNode(child));
        }

        /// <summary>
        ///     Construye un InternalPBNavigationNode a partir de un <see cref="SPNavigationNode" />
        /// </summary>
        /// <param name="node">El nodo de navegación</param>
        internal InternalPBNavigationNode(SPNavigationNode node)
            : base(Guid.NewGuid())
        {
            NodeId = node.Id;
            Title = node.Title;
            Url = node.Url;
            IsExternal = node.IsExternal;
            if (!IsExternal && node.Url.StartsWith(node.Navigation.Web.ServerRelativeUrl))
                RelativeUrl = node.Url.Substring(node.Navigation.Web.ServerRelativeUrl.Length);
            try
            {
                IsVisible = node.IsVisible;
            }
            catch
            {
            }
            Children = new InternalPBNavigationNodeCollection(node.Children.Count);
            foreach (SPNavigationNode child in node.Children)
                Children.Add(new InternalPBNavigationNode(child));
        }
    }
}
