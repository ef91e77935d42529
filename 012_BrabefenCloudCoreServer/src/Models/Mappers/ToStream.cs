/*
 * Writes an object into a stream as deflate-compressed binary XML and returns that stream rewound
 * to its start, ready for FromStream. XElement, XDocument, XmlDocument and XmlElement are written
 * through their own save methods. Other objects use DataContractSerializer when the type carries
 * DataContractAttribute and NetDataContractSerializer otherwise. The target comes from the creator
 * or is a new MemoryStream, and it stays open after the compressing wrappers are disposed.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Microsoft.Practices.Unity.Utility;
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace Brabefen.Cloud.Core.Server.Models.Mappers
{
    public class ToStream<T>
        : IMapper<T, Stream>
    {
        public ToStream()
        { }
        public virtual Stream MapFrom(T instance)
        {
            return MapFrom(instance, null);
        }

        public virtual Stream MapFrom(T instance, Func<Stream> creator)
        {
            // A creator is optional, but any stream it returns must be writable and seekable,
            // since the method writes to it and then seeks to the start.
            var target = creator != null ? creator() : new MemoryStream();
            Guard.ArgumentNotNull(instance, "instance");
            Guard.ArgumentNotNull(target, "target");

            XDocument xdoc;
            XElement xel;
            XmlDocument doc;
            XmlElement el;

            if ((xel = instance as XElement) != null)
            {
                SerializeXml(xel, target, (xml, writer) => xml.Save(writer));
            }
            else if ((xdoc = instance as XDocument) != null)
            {
                SerializeXml(xdoc, target, (xml, writer) => xml.Save(writer));
            }
            else if ((doc = instance as XmlDocument) != null)
            {
                SerializeXml(doc, target, (xml, writer) => xml.Save(writer));
            }
            else if ((el = instance as XmlElement) != null)
            {
                // XmlElement has no Save method, so WriteTo writes the element itself rather than
                // a whole document.
                SerializeXml(el, target, (xml, writer) => xml.WriteTo(writer));
            }
            else
            {
                var serializer = GetXmlSerializer(instance.GetType());
                // leaveOpen keeps the target usable. Disposing the deflate stream at the end of
                // the using block writes its final compressed block, so the Seek below must come
                // after it.
                using (var deflateStream = new DeflateStream(target, CompressionMode.Compress, true))
                using (var writer = XmlDictionaryWriter.CreateBinaryWriter(deflateStream))
                {
                    serializer.WriteObject(writer, instance);
                }
            }

            // Rewinds the stream so the caller can read it from the start without seeking first.
            target.Seek(0, SeekOrigin.Begin);
            return target;
        }

        private XmlObjectSerializer GetXmlSerializer(Type type)
        {
            if (Attribute.GetCustomAttribute(type, typeof(DataContractAttribute)) != null)
            {
                return new DataContractSerializer(type);
            }
            else
            {
                return new NetDataContractSerializer();
            }
        }

        private void SerializeXml<U>(U instance, Stream target, Action<U, XmlWriter> serializeAction)
        {
            // Same pipeline as the general path. The explicit flushes push the binary writer's
            // buffered output into the deflate stream before disposal completes the compressed
            // data.
            using (var deflateStream = new DeflateStream(target, CompressionMode.Compress, true))
            using (var writer = XmlDictionaryWriter.CreateBinaryWriter(deflateStream))
            {
                serializeAction(instance, writer);
                writer.Flush();
                deflateStream.Flush();
            }
        }
    }
}
