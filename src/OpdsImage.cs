/*
 * Remembers one image href per mimetype for a feed and picks a preferred one.
 */
using System.Collections.Generic;

namespace Scriptorium
{
    internal sealed class OpdsImage
    {
        private Dictionary<string, string> linkTypeToImageHref = new Dictionary<string, string>();

        internal void Add(string linkType, string imageHref)
        {
            // A later link with the same type replaces the earlier href.
            this.linkTypeToImageHref[linkType] = imageHref;
        }

        /// <summary>
        /// Preference order is gif, then png, then jpg, then jpeg. Hrefs of any other type are
        /// stored but never returned, and null means none of the four was added.
        /// </summary>
        internal string GetBestHref()
        {
            string result;
            
            if (linkTypeToImageHref.TryGetValue(OpdsLink.typeImageGif, out result))
            {
                return result;
            }

            if (linkTypeToImageHref.TryGetValue(OpdsLink.typeImagePng, out result))
            {
                return result;
            }

            if (linkTypeToImageHref.TryGetValue(OpdsLink.typeImageJpg, out result))
            {
                return result;
            }

            if (linkTypeToImageHref.TryGetValue(OpdsLink.typeImageJpeg, out result))
            {
                return result;
            }

            return null;
        }
    }
}
