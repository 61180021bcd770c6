/*
 * Holds descriptive text for an application group so it can be serialized to XML as a group's text
 * data. Every setter passes its value through RemoveInvalidXmlCharsAndNormalizeEndOfLines before
 * storing it, so each property holds the cleaned form.
 */
using System;
using Oblatix.ManicTime.Shared.Helpers;

namespace ManicTime.Client.ServerActivityUpdating
{
    [Serializable]
    public class ApplicationGroupTextData
    {
        private string _fileName;
        private string _name;
        private string _company;
        private string _fullPath;
        private string _description;

        /// <summary>
        /// Assigning through the properties rather than the fields runs each empty string through
        /// the same cleaning as later values.
        /// </summary>
        public ApplicationGroupTextData()
        {
            FileName = string.Empty;
            Name = string.Empty;
            Company = string.Empty;
            FullPath = string.Empty;
            Description = string.Empty;
        }

        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value.RemoveInvalidXmlCharsAndNormalizeEndOfLines(); }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value.RemoveInvalidXmlCharsAndNormalizeEndOfLines(); }
        }

        public string Company
        {
            get { return _company; }
            set { _company = value.RemoveInvalidXmlCharsAndNormalizeEndOfLines(); }
        }

        public string FullPath
        {
            get { return _fullPath; }
            set { _fullPath = value.RemoveInvalidXmlCharsAndNormalizeEndOfLines(); }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value.RemoveInvalidXmlCharsAndNormalizeEndOfLines(); }
        }
    }
}
