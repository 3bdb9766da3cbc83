/*
 * Describes one command-line switch: its long and short names, whether it is required, its
 * default, help text, the list of allowed values and a hidden flag.
 */
using System.Collections.Generic;

namespace Norvinia.Configuration
{
    public class SwitchItem
    {
        public string LongName;
        public string ShortName;
        public string DefaultValue;
        public bool Required;
        public string Description;
        public List<string> values;
        public bool Hidden;
        /// <summary>
        /// The allowed-values list is stored by reference, not copied. Hidden is not assigned here,
        /// so it stays false until set directly.
        /// </summary>
        public SwitchItem(string longName, string shortName, bool isRequired, 
            List<string> allowedValues, string defValue, string description)
        {
            LongName = longName;
            ShortName = shortName;
            Required = isRequired;
            DefaultValue = defValue;
            Description = description;
            values = allowedValues;
        }
    }
}
