/*
 * Reads an object back from a stream holding deflate-compressed binary XML, the layout ToStream
 * writes. XElement, XDocument, XmlDocument and XmlElement are loaded straight from the binary XML
 * reader. Any other type goes through a DataContractSerializer. Decompression is opened with
 * leaveOpen, so the source stream stays open and remains the caller's to dispose.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace Brabefen.Cloud.Core.Server.Models.Mappers
{
    public class FromStream<T>
        : IMapper<Stream, T>
        where T : class
    {
        /// <summary>
        /// Default factory used by the one-argument MapFrom; the constructor rejects null through
        /// Guard.
        /// </summary>
        private Func<T> _creator;
        public FromStream(Func<T> creator)
        {
            Guard.ArgumentNotNull(creator, "creator");
            _creator = creator;
        }

        public virtual T MapFrom(Stream source)
        {
            return MapFrom(source, _creator);
        }
        public virtual T MapFrom(Stream source, Func<T> creator)
        {
            var instance = creator.Invoke();

            // Dispatch uses the declared type T; nothing here reads a type marker from the stream.
            Type type = typeof(T);
            Microsoft.Practices.Unity.Utility.Guard.ArgumentNotNull(source, "source");

            if (type == typeof(XElement)) return DeserializeXml<T>(source, reader => XElement.Load(reader) as T);
            if (type == typeof(XDocument)) return DeserializeXml<T>(source, reader => XDocument.Load(reader) as T);
            if (type == typeof(XmlDocument))
            {
                return DeserializeXml<T>(source, (reader) =>
                 {
                     var doc = new XmlDocument();
                     doc.Load(reader);
                     return doc as T;
                 });
            };
            if (type == typeof(XmlElement))
            {
                return DeserializeXml<T>(source, (reader) =>
                {
                    var doc = new XmlDocument();
                    doc.Load(reader);
                    // For XmlElement, the whole document is loaded and its root element is
                    // returned.
                    return doc.DocumentElement as T;
                });
            }


            var serializer = GetXmlSerializer(type);
            // XmlDictionaryReaderQuotas.Max lifts the reader's size limits, so large payloads are
            // not stopped by default quotas.
            using (var deflateStream = new DeflateStream(source, CompressionMode.Decompress, true))
            using (var reader = XmlDictionaryReader.CreateBinaryReader(deflateStream, XmlDictionaryReaderQuotas.Max))
            {
                // The as-cast yields null instead of throwing if the deserialized object is of
                // another type.
                return serializer.ReadObject(reader) as T;
            }
        }

        private XmlObjectSerializer GetXmlSerializer(Type type)
        {
            if (Attribute.GetCustomAttribute(type, typeof(DataContractAttribute)) != null)
            {
                return new DataContractSerializer(type);
            }
            else
            {
                return new DataContractSerializer(type);
            }
        }

        private U DeserializeXml<U>(Stream source, Func<XmlReader, U> deserializeAction)
        {
            // Wraps the source in the same decompress-then-binary-XML pipeline as the general path
            // and hands the reader to the type-specific loader. Both wrappers are disposed
            // afterwards, while the source stays open.
            using (var deflateStream = new DeflateStream(source, CompressionMode.Decompress, true))
            using (var reader = XmlDictionaryReader.CreateBinaryReader(deflateStream, XmlDictionaryReaderQuotas.Max))
            {
                return deserializeAction(reader);
            }
        }
    }
}
