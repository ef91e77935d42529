/*
 * Holds one object tree in GZip form together with a Guid, and turns it back into a
 * PBSerializedObject on demand. UncompressObject reads through a GZip stream over the stored bytes
 * and converts that stream with SharedHelper.Convert. For a non-empty user name, it then clears
 * SelectedAllowed on the top-level site or web when BackupSetPBObjectHelper reports that the user
 * is not its admin.
 */
using System;
using System.IO;
using System.IO.Compression;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Shared.Partial;

using Melretro.Dorvetro.Shared.Helpers;

namespace Melretro.Dorvetro.Shared.Partial
{
    /// <summary>
    /// Represents an object that has been compressed
    /// </summary>
    [Serializable]
    public sealed class PBCompressedObject
    {
        #region Properties
        /// <summary>
        /// Set once in the constructor and never changed afterwards.
        /// </summary>
        private readonly Guid objectId;
        /// <summary>
        /// Gets a <see cref="Guid"/> that uniquely identifies this <see cref="PBCompressedObject"/> in a backup set
        /// </summary>
        public Guid ObjectId
        {
            get
            {
                return objectId;
            }
        }

        /// <summary>
        /// The array is returned as is, not copied, so callers share the stored bytes and can
        /// change them.
        /// </summary>
        private readonly byte[] compressedObject;
        /// <summary>
        /// Gets the underlying byte array of the compressed object
        /// </summary>
        public byte[] CompressedObject
        {
            get
            {
                return compressedObject;
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Instantiates a new instance of <see cref="PBCompressedObject"/>
        /// </summary>
        /// <param name="objectId">A <see cref="Guid"/> that uniquely identifies this <see cref="PBCompressedObject"/> in a backup set</param>
        /// <param name="compressedObject">The compressed object as a byte array</param>
        public PBCompressedObject(Guid objectId, byte[] compressedObject)
        {
            this.objectId = objectId;
            // The byte array is stored by reference, not copied.
            this.compressedObject = compressedObject;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Uncompress the underlying <see cref="CompressedObject"/>.
        /// </summary>
        /// <returns>The uncompressed <see cref="PBSerializedObject"/></returns>
        public PBSerializedObject UncompressObject(string username)
        {
            // The tree is fully read out of the stream before the using blocks dispose it.
            using(MemoryStream compressed = new MemoryStream(compressedObject))
            {
                // Passing false means that disposing the GZip stream also disposes the memory
                // stream beneath it.
                using(GZipStream gzip = new GZipStream(compressed, CompressionMode.Decompress, false))
                {
                    PBSerializedObject createObject = SharedHelper.Convert<PBSerializedObject>(gzip);

                    // Visibility of objects depends on the user
                    if (string.IsNullOrEmpty(username) == false)
                    {
                        // A null or empty user name skips this step, leaving every SelectedAllowed
                        // value as it was stored.
                        MarkObjectsNotVisibleToUser(createObject, username);
                    }

                    return createObject;
                }
            }
        }

        /// <summary>
        /// Marks objects not visible to the user
        /// </summary>
        /// <param name="topLevelObject">The object to evaluate</param>
        /// <param name="username">The user to use for the evaluation</param>
        private static void MarkObjectsNotVisibleToUser(PBSerializedObject topLevelObject, string username)
        {
            // Check if it's a site collection
            BackupSetPBSite site = topLevelObject as BackupSetPBSite;

            if(site != null)
            {
                // Only the top-level site's own flag can change; its webs are not visited here.
                if (BackupSetPBObjectHelper.IsUserSiteAdmin(site, username) == false)
                {
                    site.SelectedAllowed = false;
                }
            }

            // Check if it's a web
            BackupSetPBWeb web = topLevelObject as BackupSetPBWeb;

            if (web != null)
            {
                // A web at the top of the tree is handed to the web check.
                MarkWebsNotVisibleToUser(web, username);
            }
        }

        /// <summary>
        /// Marks web objects not visible to the user
        /// </summary>
        /// <param name="pbWeb">The parent web</param>
        /// <param name="username">The username</param>
        private static void MarkWebsNotVisibleToUser(BackupSetPBWeb pbWeb, string username)
        {
            // Only this one web is checked; its subwebs keep their stored SelectedAllowed values.
            if (BackupSetPBObjectHelper.IsUserWebAdmin(pbWeb, username) == false)
            {
                pbWeb.SelectedAllowed = false;
            }
        }
        #endregion
    }
}
