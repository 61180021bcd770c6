/*
 * Holds a document group's path for XML serialization, cleaning each assigned path of invalid XML
 * characters and normalizing its line ends.
 */
using System;
using Oblatix.ManicTime.Shared.Helpers;

namespace ManicTime.Client.ServerActivityUpdating
{
    [Serializable]
    public class DocumentGroupTextData
    {
        private string _path;

        public DocumentGroupTextData()
        {
            Path = string.Empty;
        }

        public string Path
        {
            get { return _path; }
            set { _path = value.RemoveInvalidXmlCharsAndNormalizeEndOfLines(); }
        }
    }
}
