/*
 * Represents an HTTP method by its name. Shared instances for eight standard verbs are created
 * once in the static constructor, and any other non-empty name can be wrapped through the public
 * constructor.
 */
using System;

namespace Brabefen.Cloud.Client
{
    public class RequestMethod
    {
        private readonly string _method;

        public RequestMethod(string method)
        {
            if (method == null) throw new ArgumentNullException("method");
            // Null and empty are told apart, so callers get ArgumentNullException or
            // ArgumentException; a whitespace-only name such as " " passes both checks.
            if (string.IsNullOrEmpty(method)) throw new ArgumentException("Method couldn't be an empty string", "method");

            _method = method;
        }

        /// <summary>
        /// Runs once before the type is first used, so each static property returns the same
        /// instance on every read, and the private setters keep code outside the class from
        /// replacing it.
        /// </summary>
        static RequestMethod()
        {
            Delete = new RequestMethod("DELETE");
            Get = new RequestMethod("GET");
            Head = new RequestMethod("HEAD");
            Options = new RequestMethod("OPTIONS");
            Put = new RequestMethod("PUT");
            Post = new RequestMethod("POST");
            Trace = new RequestMethod("TRACE");
            Patch = new RequestMethod("PATCH");
        }

        public static RequestMethod Delete { get; private set; }
        public static RequestMethod Get { get; private set; }
        public static RequestMethod Head { get; private set; }
        public static RequestMethod Options { get; private set; }
        public static RequestMethod Post { get; private set; }
        public static RequestMethod Put { get; private set; }
        public static RequestMethod Trace { get; private set; }
        public static RequestMethod Patch { get; private set; }

        public string Name
        {
            get { return _method; }
        }
    }
}
