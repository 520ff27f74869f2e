/*
 * One allowed value of a schema type, with its labels and a Visible setting.
 */
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Schemas
{
    public class Enumeration
    {
        public string Value { get; set; }
        public LocalizedLabel DefaultLabel { get; set; }
        /// <summary>
        /// Uses only DefaultLabel, with no fallback to Labels, and is null when DefaultLabel is
        /// unset.
        /// </summary>
        public string Label => DefaultLabel?.Label;
        public List<LocalizedLabel> Labels { get; private set; } = new List<LocalizedLabel>();
        public void SetLabels(List<LocalizedLabel> value)
        {
            Labels = value;
        }

        public string Visible { get; set; }
    }
}
