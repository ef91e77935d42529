/*
 * Immutable holders for lookup and URL property values. Each one requires its main value and
 * leaves the label optional.
 */
using System;

namespace Brabefen.Cloud.Platform.Metadata
{
    public class LookupPropertyValue
    {
        public LookupPropertyValue(string id, string title = null)
        {
            // Only null is rejected; an empty id is accepted. Title defaults to null.
            if (id == null) throw new ArgumentNullException("id");
            Id = id;
            Title = title;
        }

        public string Id { get; private set; }

        public string Title { get; private set; }
    }

    public class UrlPropertyValue
    {
        public UrlPropertyValue(string url, string description = null)
        {
            if (url == null) throw new ArgumentException("url");
            Url = url;
            Description = description;
        }

        public string Url { get; private set; }
        public string Description { get; private set; }
    }
}
