/*
 * Holds serializable notes and labels for a tag activity, where the billable flag is stored as the
 * label "billable" rather than as its own field. Notes are cleaned on every assignment, and labels
 * stay null until a label is first added. SetBillable goes through SetLabel or RemoveLabel, and
 * both rebuild the array on each change.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;

namespace ManicTime.Client.ServerActivityUpdating
{
    [Serializable]
    public class TagActivityTextData
    {
        private string _notes;
        private string[] _labels;

        public TagActivityTextData()
        {
            Notes = string.Empty;
            _labels = null;
        }

        public string Notes
        {
            get { return _notes; }
            // Cleaning happens in the setter, so the constructor's empty string and every later
            // value pass through it.
            set { _notes = value.RemoveInvalidXmlCharsAndNormalizeEndOfLines(); }
        }

        public string[] Labels
        {
            get { return _labels; }
            set { _labels = value; }
        }

        public bool IsBillable()
        {
            return _labels != null && _labels.Contains("billable");
        }

        public void SetBillable(bool value)
        {
            if (value)
            {
                SetLabel("billable");
            }
            else
            {
                RemoveLabel("billable");
            }
        }

        private void SetLabel(string label)
        {
            if (Labels == null)
            {
                Labels = new[] { label };
            }
            else
            {
                // Removing first keeps a single copy and moves the label to the end, for example
                // ["billable","a"] becomes ["a","billable"].
                RemoveLabel(label);
                var labelsList = Labels.ToList();
                labelsList.Add(label);
                Labels = labelsList.ToArray();
            }
        }

        private void RemoveLabel(string label)
        {
            if (Labels == null)
            {
                return;
            }

            var labelsList = Labels.ToList();
            if (labelsList.Contains(label))
            {
                // List.Remove drops only the first occurrence, so duplicates in an assigned array
                // survive.
                labelsList.Remove(label);
            }

            // Removing the last label leaves an empty array, not null; IsBillable returns false
            // either way.
            Labels = labelsList.ToArray();
        }
    }
}
