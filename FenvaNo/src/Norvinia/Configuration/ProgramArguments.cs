using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Norvinia.Configuration
{
    public class SwitchItem
    {

        /********************************************************************/
        /* Members                                                          */
        /********************************************************************/

        // Command name
        public string LongName;

        // Short name for command (must be only one character)
        public string ShortName;

        // Default value if not typed
        public string DefaultValue;

        // Command must be typed                 
        public bool Required;

        // Description of usage
        public string Description;

        // Possible values in selecteable items
        public List<string> values;

        // Let item be not listed on PrintHelp output
        public bool Hidden;

        /********************************************************************/
        /* Constructor                                                      */
        /********************************************************************/

        public SwitchItem(string longName, string shortName, bool isRequired, List<string> allowedValues, string defValue, string description)
        {
            LongName = longName;
            ShortName = shortName;
            Required = isRequired;
            DefaultValue = defValue;
            Description = description;
            values = allowedValues;
        }
    }


    public class ArgumentHandler
    {

        /********************************************************************/
        /* Static members                                                   */
        /********************************************************************/

        // Defined switches
        private static List<SwitchItem> switches = new List<SwitchItem>();

        // Used short names
        private static List<string> shortNames = new List<string>();

        // Info callback interface
        private static InfoHandler infoCallback = null;

        // Parsing Regex
        private static Regex matchFull = new Regex(@"^--([a-zA-Z][a-zA-Z0-9_-]*)(=[\x20-\xFF]+)?$");
        private static Regex matchShort = new Regex(@"^-([a-zA-Z])([\x20-\xFF]+)?$");
          
        /********************************************************************/
        /* Constructor                                                      */
        /********************************************************************/
         
        static ArgumentHandler()
        {
            // Default help
            SwitchItem helpItem = new SwitchItem("help", "h", false, null, "", "Print this help.");
            AddSwitch(helpItem);

            // Default version
            helpItem = new SwitchItem("version", "v", false, null, "", "Print application version number.");
            AddSwitch(helpItem);
        }

        public static FlexSettings SimpleHandleArgs(string[] args)
        {
            FlexSettings cfg = new FlexSettings();
            NameValueCollection nvc = ArgumentHandler.Parse(args);
            cfg.SetFirstNvc(nvc);
            return cfg;
        }

        public static FlexSettings SimpleHandleArgs(string nonDefaultConfigFilePath, string[] args)
        {
            FlexSettings cfg = new FlexSettings(nonDefaultConfigFilePath);
            NameValueCollection nvc = ArgumentHandler.Parse(args);
            cfg.SetFirstNvc(nvc);
            return cfg;
        }

        public static FlexSettings SimpleHandleArgs()
        {
            FlexSettings cfg = new FlexSettings();
            NameValueCollection nvc = new NameValueCollection();
            cfg.SetFirstNvc(nvc);
            return cfg;
        }

        public static void SetGetInfoCallBack(InfoHandler handler)
        {
            infoCallback = handler;
        }

        public static void AddSwitch(SwitchItem parameter)
        {
            // Short name can be only one character
            if (parameter.ShortName.Length > 1)
            {
                throw new ArgumentException("Short name length can be maximum one character.");
            }

            // Short names needs to be unique
            if (shortNames.Contains(parameter.ShortName))
            {
                throw new ArgumentException("Short name '" + parameter.ShortName + "' has been defined multiple times.");
            }

            // Save shortnames for reference
            shortNames.Add(parameter.ShortName);

            // Add parameter
            switches.Add(parameter);
        }

        public static string GetDefault(string name)
        {
            foreach (SwitchItem switchItem in switches)
            {
                if (String.Compare(switchItem.LongName, name) == 0)
                {
                    return switchItem.DefaultValue;
                }
            }

            return String.Empty;
        }

        public static bool ProcessArguments(string[] arguments, out FlexSettings settings)
        {
            return ProcessArguments(null, arguments, out settings);
        }

        public static bool ProcessArguments(string nonDefaultConfigFile, string[] arguments, out FlexSettings settings)
        {
            NameValueCollection switchValues = Parse(arguments);

            // Clean and sort result
            foreach (string key in switchValues.AllKeys)
            {
                foreach (SwitchItem switchItem in switches)
                {
                    if (String.Compare(key, switchItem.ShortName) == 0)
                    {
                        string argument = switchValues[key];
                        switchValues.Add(switchItem.LongName, argument);
                        switchValues.Remove(switchItem.ShortName);
                        break;
                    }
                }
            }

            // First NVC have been parsed, pass to settings class which will join to config vars
            settings = new FlexSettings(nonDefaultConfigFile);
            settings.SetFirstNvc(switchValues);
            // Go to settings for possible com line overrides
            switchValues = settings.SettingCollection;

            // Hopefully these no need to have any settings config , they could be useful w/o communications working because of errors
            // Handle help request
            if (switchValues["help"] != null)
            {
                PrintHelp(false);
                return false;
            }

            // Handle full help request
            if (switchValues["help_h"] != null)
            {
                PrintHelp(true);
                return false;
            }

            // Handle version request
            if (switchValues["version"] != null)
            {
                PrintVersion();
                return false;
            }

            // Handle info request
            if (switchValues["info"] != null &&
                infoCallback != null)
            {
                infoCallback(switchValues["info"]);
                return false;
            }

            // Check for missing required arguments and
            // missing values for arguments that need them.
            foreach (SwitchItem switchItem in switches)
            {
                // Required item has not been defined
                if (switchItem.Required && switchValues[switchItem.LongName] == null)
                {
                    throw new ArgumentException("Required argument '" + switchItem.LongName + "' missing.");
                }

                string argument = String.Empty;

                // If there are allowed values
                if (switchItem.values != null)
                {
                    if (switchValues[switchItem.LongName] != null)
                        argument = switchValues[switchItem.LongName];

                    // Value is mandatory but there is no value
                    // or value is not in list of allowed values
                    if (!String.IsNullOrEmpty(argument) &&
                        !switchItem.values.Contains(argument))
                    {
                        throw new ArgumentException("Switch '" + switchItem.LongName + "' does not accept value '" + argument + "'.");
                    }
                }
            }

            return true;
        }

        public static void PrintVersion()
        {
            Console.WriteLine("LCE version " + Assembly.GetExecutingAssembly().GetName().Version.ToString(4));
        }

        public static void PrintHelp(bool showHidden)
        {
            Console.WriteLine("Usage switches:");

            foreach (SwitchItem switchItem in switches)
            {
                // Print item if it is not hidden, or if hidden items are requested
                if (showHidden || (!showHidden && !switchItem.Hidden))
                {
                    // Print arguments
                    Console.Write("--{0}, -{1}", switchItem.LongName, switchItem.ShortName);

                    // Print value if there is any
                    if (switchItem.values != null)
                    {
                        int i = 0;
                        foreach (string value in switchItem.values)
                        {
                            // If first print seperator
                            if (i == 0)
                            {
                                Console.Write(" (");
                            }
                            Console.Write("{0}", value);
                            i++;

                            // If last
                            if (i == switchItem.values.Count)
                            {
                                Console.Write(")");
                            }
                            else
                            {
                                Console.Write("|");
                            }
                        }
                    }

                    // Print required
                    if (switchItem.Required)
                    {
                        Console.WriteLine("");
                        Console.Write("Required");
                    }

                    // End line
                    Console.WriteLine("");

                    // Descriptioj
                    Console.WriteLine("  " + switchItem.Description);

                    // Default if there is any
                    if (!String.IsNullOrEmpty(switchItem.DefaultValue)) {
                        Console.WriteLine("  Default value is '{0}'.", switchItem.DefaultValue);
                    }

                    // Separator
                    Console.WriteLine("");
                } // Hidden check end
            } // End item  enum -foreach 
        }

        // C-sharp Parser for simple parameters - for LCE MAIN
        public static NameValueCollection Parse(string[] args)
        {
            List<string> list = new List<string>(args);
            return Parse(list);
        }

        // Simple parse loop, no argument comboing
        public static NameValueCollection ParseOld(List<string> values)
        {
            NameValueCollection switchValues = new NameValueCollection();

            for (int i = 0; i < values.Count; i++)
            {
                string arg = String.Empty;
                string argvalue = String.Empty;

                // Check if current match full '--arg[=val]' or short '-a[ val]' match
                Match matchArgFull = matchFull.Match(values[i]);
                Match matchArgShort = matchShort.Match(values[i]);

                // Detect arg, ai..
                if (matchArgFull.Success)
                    arg = matchArgFull.Groups["arg"].Value;
                else if (matchArgShort.Success)
                    arg = matchArgShort.Groups["arg"].Value;

                // Handle it -> value can exist even with single "--boolvar" , generates empty as value, value exist = true logic..
                if (!String.IsNullOrEmpty(arg))
                {
                    // Check how we have parsed the value, if known ass value pairs
                    if (i + 1 < values.Count)
                    {
                        matchArgFull = matchFull.Match(values[i + 1]);
                        matchArgShort = matchShort.Match(values[i + 1]);

                        // Detect new parameter , NOT short or Full switch
                        if (!matchArgFull.Success && !matchArgShort.Success)
                        {
                            argvalue = values[i+1]; 
                            i++;
                            // Next = previous switch + 1
                        }
                    }
                    // Argument and possible value found, store
                    switchValues.Add(arg, argvalue);
                } // End if arg. wo switches , like  '--args' has been found
            } // End of For loop
            
            // Result , go away..
            return switchValues;
        }

        // AddOrReplaceKV
        public static void AddOrReplaceKV(NameValueCollection opts, string keyname, string datavalue)
        {
            if( opts[keyname] != null)
            {
                opts[keyname] =  datavalue;
            }
            else { opts.Add(keyname,  datavalue); }
        }

        // adds like  '--mask 9FF8025C-2B71'  mask + 9FF8025C + "," + 2B71
        public static void AddOrReplaceCSVKV(NameValueCollection opts, string prevWord,string keyname, string datavalue)
        {
            if (opts[keyname] != null)
            {
                opts[keyname] = opts[keyname]  +  "," + datavalue;
            }
            else { opts.Add(keyname, datavalue);  }
        }

        // Extended parser, allows combinations like 'cmd param1' as kv, may have multiple lines
        // if error, return empty collection
        public static NameValueCollection Parse(List<string> values)
        {
            NameValueCollection switchValues = new NameValueCollection();
            String prevWord = string.Empty;
            String currWord = string.Empty;

            foreach (String val in values)
            {
                currWord = val;

                if (currWord == null)
                {
                    currWord = string.Empty;
                }

                // Some CLIs uses '/' style switches
                if (currWord == "/")
                {
                    currWord = "--";
                }
                if (currWord == "//")
                {
                    currWord = "-/";
                }

                // Store current command as a key, these commands MAY be written one after another without values - > boolean results becomes..
                // store also VALUE - key pair if the next item is a value instead of a command
                // like "--verbose manual=1 mask 123, mask 345"  - > each command written needs to be store if the next item is a value instead of command , CSV values needs to be handled
                if (currWord.StartsWith("-/") || currWord.StartsWith("--"))
                {
                    AddOrReplaceKV(switchValues, currWord.Substring(2), "1");
                    prevWord = string.Empty; // don't handle as kv anymore after storing curerntw to kv
                }
                else
                if (currWord.StartsWith("---"))
                {
                    AddOrReplaceCSVKV(switchValues, prevWord, prevWord.Substring(4).ToLower(), "1");
                    prevWord = string.Empty;
                }
                else
                if (currWord.StartsWith("-"))
                {
                    AddOrReplaceKV(switchValues, val.Substring(1), "1");
                    currWord = string.Empty;
                    prevWord = string.Empty;
                }
                // Parse KV & check CSV for keys with many values
                if (prevWord.StartsWith("-/"))
                {
                    AddOrReplaceCSVKV(switchValues, prevWord, prevWord.Substring(2).ToLower(), val);
                }
                else
                if (prevWord.StartsWith("--"))
                {
                    AddOrReplaceKV(switchValues, prevWord.Substring(2).ToLower(), currWord);
                }
                else
                if (prevWord.StartsWith("/"))
                {
                    AddOrReplaceKV(switchValues, prevWord.Substring(1).ToLower(), currWord);
                }
                else
                if (prevWord.StartsWith(".."))
                {
                    AddOrReplaceKV(switchValues, prevWord.Substring(2), currWord);
                }
                
                prevWord = currWord;                            
            }

            // result
            return switchValues;
        }
    }
}
