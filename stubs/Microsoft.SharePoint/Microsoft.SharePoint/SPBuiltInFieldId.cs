// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>Ids of SharePoint's built-in columns.</summary>
    public static class SPBuiltInFieldId
    {
        public static readonly Guid ID = new Guid("1d22ea11-1e32-424e-89ab-9fedbadb6ce1");
        public static readonly Guid Title = new Guid("fa564e0f-0c70-4ab9-b863-0177e6ddd247");
        public static readonly Guid Author = new Guid("1df5e554-ec7e-46a6-901d-d85a3881cb18");
        public static readonly Guid Editor = new Guid("d31655d1-1d5b-4511-95a1-7a09e9b75bf2");
        public static readonly Guid Created = new Guid("8c06beca-0777-48f7-91c7-6da68bc07b69");
        public static readonly Guid Modified = new Guid("28cf69c5-fa48-462a-b5cd-27b6f9d2bd5f");
        public static readonly Guid ContentType = new Guid("c042a256-787d-4a6f-8a8a-cf6ab767f12d");
        public static readonly Guid ContentTypeId = new Guid("03e45e84-1992-4d42-9116-26f756012634");
        public static readonly Guid FileLeafRef = new Guid("8553196d-ec8d-4564-9861-3dbe931050c8");
        public static readonly Guid FileRef = new Guid("94f89715-e097-4e8b-ba79-ea02aa8b7adb");
        public static readonly Guid UniqueId = new Guid("4b7403de-8d94-43e8-9f0f-137a3e298126");
        public static readonly Guid MetaInfo = new Guid("687c7f94-686a-42d3-9b67-2782eac4b4f8");
        public static readonly Guid InstanceID = new Guid("50a54da4-1528-4e67-954a-e2d24f1e9efb");
        public static readonly Guid DiscussionLastUpdated = new Guid("59956c56-30dd-4cb1-bf12-ef693b42679c");
        public static readonly Guid WorkflowListId = new Guid("1bfee788-69b7-4765-b109-d4d9c31d1ac1");
        public static readonly Guid WorkflowInstanceID = new Guid("de21c770-a12b-4f88-af4b-aeebd897c8c2");
        public static readonly Guid WorkflowName = new Guid("e506d6ca-c2da-4164-b858-306f1c41c9ec");
        public static readonly Guid WorkflowItemId = new Guid("8e234c69-02b0-42d9-8046-d5f49bf0174f");
        public static readonly Guid TaskStatus = new Guid("c15b34c3-ce7d-490a-b133-3f4de8801b76");
        public static readonly Guid PercentComplete = new Guid("d2311440-1ed6-46ea-b46d-daa643dc3886");
        public static readonly Guid Completed = new Guid("35363960-d998-4aad-b7e8-058dfe2c669e");
        public static readonly Guid FormData = new Guid("78eae64a-f5f2-49af-b416-3247b76f46a1");
        public static readonly Guid Occurred = new Guid("5602dc33-a60a-4dec-bd23-d18dfcef861d");
        public static readonly Guid User = new Guid("5928ff1f-daa1-406c-b4a9-190485a448cb");
    }
}
