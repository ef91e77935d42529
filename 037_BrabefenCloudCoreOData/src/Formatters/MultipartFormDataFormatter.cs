using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNet.OData;
using System.Web.Script.Serialization;
using Brabefen.Cloud.Core.Web.Providers;

namespace Brabefen.Cloud.Core.OData.Formatters
{
    /// <seealso cref="System.Net.Http.Formatting.MediaTypeFormatter" />
    public class MultipartFormDataFormatter : MediaTypeFormatter
    {
        private const string MultipartMediaType = "multipart/form-data";
        /// <summary>
        /// Initializes a new instance of the <see cref="MultipartFormDataFormatter"/> class.
        /// </summary>
        public MultipartFormDataFormatter()
        {
            SupportedMediaTypes.Add(new MediaTypeHeaderValue(MultipartMediaType));
        }

        /// <summary>
        /// Determines whether this <see cref="T:System.Net.Http.Formatting.MediaTypeFormatter" /> instance can read objects of
        /// the specified <paramref name="type" />.
        /// </summary>
        /// <param name="type">The type of object that will be read.</param>
        /// <returns>
        /// true if objects of this <paramref name="type" /> can be read, otherwise false.
        /// </returns>
        public override bool CanReadType(Type type)
        {
            return !type.IsAbstract && (type.IsValueType || type.GetConstructor(Type.EmptyTypes) != null);
        }

        /// <summary>
        /// Determines whether this <see cref="T:System.Net.Http.Formatting.MediaTypeFormatter" /> instance can write objects
        /// of the specified <paramref name="type" />.
        /// </summary>
        /// <param name="type">The type of object that will be written.</param>
        /// <returns>
        /// true if objects of this <paramref name="type" /> can be written, otherwise false.
        /// </returns>
        public override bool CanWriteType(Type type)
        {
            return false;
        }

        /// <summary>
        /// Reads an object of the specified type from the specified
        /// stream.
        /// </summary>
        /// <param name="type">The type of object to read.</param>
        /// <param name="readStream">The <see cref="T:System.IO.Stream" /> to read.</param>
        /// <param name="content">The <see cref="T:System.Net.Http.HttpContent" /> if available. It may be null.</param>
        /// <param name="formatterLogger">The <see cref="T:System.Net.Http.Formatting.IFormatterLogger" /> to log events to.</param>
        /// <returns>A <see cref="T:System.Threading.Tasks.Task" /> whose result will be an object of the given type.</returns>
        public override async Task<object> ReadFromStreamAsync(Type type, Stream readStream, HttpContent content, IFormatterLogger formatterLogger)
        {
            var provider = await content.ReadAsMultipartAsync(new InMemoryMultipartFormDataStreamProvider()).ConfigureAwait(false);

            object args = Activator.CreateInstance(type);
            var props = args.GetType().GetRuntimeProperties().ToList();

            //If the type requested to be populated is ODataActionParameters -
            //Map off of property name, do not deserialize into this type because it does not contain any properties.
            if (args is ODataActionParameters)
            {
                //we can work with how many ever ODataActionParameters we've got
                ODataActionParameters actionParameters = args as ODataActionParameters;

                //store all incoming form field data into the ODataActionParameters
                foreach (KeyValuePair<string, string> kvp in provider.FormData)
                {
                    actionParameters.Add(kvp.Key, kvp.Value);
                }

                //create another key for the files
                actionParameters.Add("Files", provider.Files);

                //overwrite the args or assign to args
                args = actionParameters;
            }
            //Otherwise continue on as normal
            else
            {
                //Map off of field name, we expect that the param type being passed is an object that holds
                //The same property names as the form data.
                //So long as the param type has properties named like the form fields, we'll map the value off of
                //form field data to that object instance.

                JavaScriptSerializer jsonHandler = new JavaScriptSerializer();
                string jsonObject = jsonHandler.Serialize(provider.FormData);

                args = jsonHandler.Deserialize(jsonObject, type);
            }

            return args;
        }
    }
}
