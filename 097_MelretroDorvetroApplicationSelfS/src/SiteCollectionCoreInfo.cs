/*
 * Describes a site collection by its URL and decides whether other URLs belong to it. The
 * constructor derives BaseUri, which is the path without query or trailing file name, and counts
 * its segments. The Equals overloads compare BaseUri, and CompareTo orders instances by segment
 * count and then by IsSelected. IsBaseMatch checks whether a URL lies at or below BaseUri, segment
 * by segment. All state sits in readonly fields set once by the constructor.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;

namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    [Serializable]
    public class SiteCollectionCoreInfo : System.IComparable, IEquatable<Guid>, IEquatable<SiteCollectionCoreInfo>, IEquatable<String>, IEquatable<System.Uri>
    {

        private SiteCollectionCoreInfo() { }
        /// <summary>
        /// IsBaseMatch uses this to wrap a URL under test. Such an instance has Guid.Empty and all
        /// flags false.
        /// </summary>
        private SiteCollectionCoreInfo(string fullUrl) : this(Guid.Empty, fullUrl, false, false, false) { }

        public SiteCollectionCoreInfo(Guid id, string fullUrl, bool isHostHeaderSiteCollection, bool isManagedPathPlaceholder, bool isSelected)
        {
            ID = id;
            IsHostHeaderSiteCollection = isHostHeaderSiteCollection;
            IsManagedPathPlaceholder = isManagedPathPlaceholder;
            IsSelected = isSelected;
            // An empty URL gives SegmentCount 0, so CompareTo sorts such an instance before any
            // real URL, since every URL has at least the "/" segment.
            if (String.IsNullOrEmpty(fullUrl))
            {
                BaseUri = null;
                FullUri = null;
                SegmentCount = 0;
            }
            else
            {
                // Get the Full Uri and the absolute segment count
                FullUri = new System.Uri(fullUrl);
                SegmentCount = FullUri.Segments.Length;
                if (FullUri.Segments[SegmentCount - 1].Contains('.'))
                {
                    // Last segment is a filename - strip it off
                    string fullPath = FullUri.GetLeftPart(System.UriPartial.Path);
                    BaseUri = new System.Uri(fullPath.Substring(0, fullPath.LastIndexOf('/')));
                    SegmentCount = BaseUri.Segments.Length;
                }
                else
                {
                    // Site Collection URI is always the full path
                    BaseUri = new System.Uri(FullUri.GetLeftPart(System.UriPartial.Path));
                }
            }
        }

        public readonly System.Uri BaseUri;
        public readonly System.Uri FullUri;
        public readonly Guid ID;
        public readonly bool IsHostHeaderSiteCollection;
        public readonly bool IsManagedPathPlaceholder;
        public readonly bool IsSelected;
        public readonly int SegmentCount;

        #region System.IComparable
        /// <summary>
        /// Only depth and selection matter: more segments sort later, and at equal depth a selected
        /// instance sorts after an unselected one. Equal depth and selection give 0 even for
        /// different URLs. A null or foreign argument throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            int returnVal = 0;
            if (obj is SiteCollectionCoreInfo)
            {
                // From the point of view of this object
                int thisSegments = this.SegmentCount;
                int objSegments = ((SiteCollectionCoreInfo)obj).SegmentCount;
                if (thisSegments > objSegments)
                    returnVal = 1; // greater than obj
                else if (thisSegments < objSegments)
                    returnVal = -1; // less than obj
                else if (this.IsSelected && !((SiteCollectionCoreInfo)obj).IsSelected)
                    returnVal = 1; // This has the same number of segments as obj, but is selected while obj isn't
                else if (!this.IsSelected && ((SiteCollectionCoreInfo)obj).IsSelected)
                    returnVal = -1; // This has the same number of segments as obj, but obj is selected while this isn't
            }
            else
            {
                throw new ArgumentException();
            }
            return returnVal;
        }
        #endregion

        #region IEquatable<Guid>
        public bool Equals(Guid other)
        {
            return this.ID == other;
        }
        #endregion

        #region IEquatable<String>
        public bool Equals(string other)
        {
            bool equal = false;
            if (other != null)
            {
                equal = (String.Compare(this.BaseUri.ToString(), other, true) == 0);
            }
            return equal;
        }
        #endregion

        #region IEquatable<SiteCollectionCoreInfo>
        public bool Equals(SiteCollectionCoreInfo other)
        {
            bool equal = false;
            if (other != null)
            {
                equal = (System.Uri.Compare(this.BaseUri, other.BaseUri, System.UriComponents.HttpRequestUrl, System.UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0);
            }
            return equal;
        }
        #endregion

        #region IEquatable<Uri>
        public bool Equals(System.Uri other)
        {
            bool equal = false;
            if (other != null)
            {
                // The argument's query is not stripped, so a Uri with a query never equals the
                // query-free BaseUri.
                equal = (System.Uri.Compare(this.BaseUri, other, System.UriComponents.HttpRequestUrl, System.UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0);
            }
            return equal;
        }
        #endregion

        public bool IsBaseMatch(string testUrl)
        {
            bool isBaseMatch = false;
            SiteCollectionCoreInfo testInfo = new SiteCollectionCoreInfo(testUrl);
            if (this.Equals(testInfo))
            {
                return true;
            }
            if (testInfo.SegmentCount > this.SegmentCount
                && System.Uri.Compare(this.BaseUri, testInfo.BaseUri, UriComponents.SchemeAndServer,
                    UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
            {
                string[] baseSegments = this.BaseUri.Segments;
                string[] testSegments = testInfo.BaseUri.Segments;
                isBaseMatch = true;
                // SegmentCount always equals BaseUri.Segments.Length, so the depth check keeps
                // testSegments longer and index i in range.
                for (int i = 0; i < baseSegments.Length; i++)
                {
                    if (String.Compare(baseSegments[i].Trim("/".ToCharArray()), testSegments[i].Trim("/".ToCharArray()), true) != 0)
                    {
                        isBaseMatch = false;
                        break;
                    }
                }
            }
            return isBaseMatch;
        }

    }
}
