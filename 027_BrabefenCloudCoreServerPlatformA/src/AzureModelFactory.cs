/*
 * Turns the XML bodies of blob and container listing responses into ContinuableCollection results.
 * FromListBlobsResponse splits Blob elements into snapshots and plain blobs and builds each
 * through CreateSnapshot or CreateBlob, which share PopulateBlobMetadata. It then adds BlobPrefix
 * entries and stamps every result with the container and endpoint attributes of the root element.
 * FromListContainersResponse does the same for Container elements, and both pass the NextMarker
 * text on as the continuation token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    internal static class AzureModelFactory
    {
        public static ContinuableCollection<IBlob> FromListBlobsResponse(XElement input)
        {
            var results = new List<IBlob>();
            // A Blob element with a Snapshot child counts as a snapshot, and the next query takes
            // the rest, so each Blob element lands in exactly one of the two sets.
            var snapshots = input.Element("Blobs").Elements("Blob").Where((b) => b.Element("Snapshot") != null && b.Element("Snapshot").Value != null);
            var blobs = input.Element("Blobs").Elements("Blob").Where((b) => (b.Element("Snapshot") == null || b.Element("Snapshot").Value == null));
            var prefixes = input.Element("Blobs").Elements("BlobPrefix").Select((e) =>
                new BlobPrefix()
                {
                    Name = e.Element("Name").Value
                });

            // Results keep this order: snapshots first, then plain blobs, then prefixes.
            results.AddRange(snapshots.Select((e) => CreateSnapshot(e)));
            results.AddRange(blobs.Select((b) => CreateBlob(b)));
            results.AddRange(prefixes);

            foreach (var r in results)
            {
                // The root attributes are read for each item; a missing ContainerName or
                // ServiceEndpoint attribute throws here rather than leaving the fields empty.
                r.ContainerName = input.Attribute("ContainerName").Value;
                r.StorageAccountEndpoint = input.Attribute("ServiceEndpoint").Value;
            }

            // A missing NextMarker element gives a null token, while an empty one gives an empty
            // string.
            return new ContinuableCollection<IBlob>(results, (input.Element("NextMarker")?.Value));
        }

        public static ContinuableCollection<Container> FromListContainersResponse(XElement input)
        {
            IList<Container> containers = new List<Container>();
            foreach (var c in input.Element("Containers").Elements("Container"))
            {
                var container = new Container();
                container.Name = c.Element("Name").Value;
                container.LastModified = Convert.ToDateTime(c.Element("Properties").Element("Last-Modified").Value);
                foreach (var m in c.Elements("Metadata").Elements())
                {
                    // Metadata keys are the child element names, so a repeated name makes
                    // Dictionary.Add throw.
                    container.Metadata.Add(m.Name.LocalName, m.Value);
                }

                container.StorageAccountEndpoint = input.Attribute("ServiceEndpoint").Value;
                containers.Add(container);
            }

            return new ContinuableCollection<Container>(containers, (input.Element("NextMarker")?.Value));
        }

        private static BlobSnapshot CreateSnapshot(XElement input)
        {
            var snapshot = new BlobSnapshot();
            snapshot.SnapshotId = input.Element("Snapshot").Value;
            // The Snapshot text is kept verbatim as the id and is also parsed as the creation
            // time, keeping its UTC or offset kind.
            snapshot.Created = DateTime.Parse(input.Element("Snapshot").Value, null, DateTimeStyles.RoundtripKind);
            PopulateBlobMetadata(input, snapshot);
            return snapshot;
        }

        private static Blob CreateBlob(XElement input)
        {
            var blob = new Blob();
            PopulateBlobMetadata(input, blob);
            return blob;
        }

        private static void PopulateBlobMetadata(XElement input, Blob blob)
        {
            blob.Name = input.Element("Name").Value;
            var props = input.Element("Properties");
            blob.ContentLength = Convert.ToInt64(props.Element("Content-Length").Value);
            blob.LastModified = Convert.ToDateTime(props.Element("Last-Modified").Value);
            blob.ContentType = props.Element("Content-Type").Value;
            blob.BlobType = ParseBlobType(props.Element("BlobType").Value);
            foreach (var m in input.Elements("Metadata").Elements())
            {
                blob.Metadata.Add(m.Name.LocalName, m.Value);
            }
        }

        private static BlobType ParseBlobType(string blobType)
        {
            var type = BlobType.Unknown;
            // Enum.TryParse is case-sensitive here, so "BlockBlob" maps to BlobType.BlockBlob
            // while "blockblob" fails to parse.
            Enum.TryParse(blobType, out type);
            return type;
        }
    }
}
