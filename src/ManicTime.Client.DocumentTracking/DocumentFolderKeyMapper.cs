/*
 * Maps a group type name to the matching document type constant, ignoring case, and returns null
 * for any other value. For example, a differently cased website name comes back in the constant's
 * own casing.
 */
using System;
using Oblatix.ManicTime.Shared.DocumentTracking;

namespace ManicTime.Client.DocumentTracking
{
    public static class DocumentFolderKeyMapper
    {
        public static string Get(string groupType)
        {
            return string.Equals(groupType, DocumentTypes.WebSite, StringComparison.OrdinalIgnoreCase) ? DocumentTypes.WebSite
                : string.Equals(groupType, DocumentTypes.File, StringComparison.OrdinalIgnoreCase) ? DocumentTypes.File
                : null;
        }
    }
}
