/*
 * Loads key/value settings into a NameValueCollection, either from an in-memory collection or from
 * a JSON or XML file, follows redirect and next-location keys to further files, and answers typed
 * lookups with environment-variable overrides and placeholder substitution. SetFirstNvc or
 * SetFirstNvcFromFileSystem records the source and runs LoadSettingsFinal. LoadSettingsFinal
 * follows redirects through the collection overload of LoadSettings, chains further sources
 * through CheckNextSettingOrigin, and merges them by the take-first-occurrence rule. The file
 * overload of LoadSettings does the reading and picks a default file when no name is given.
 * Readers reload lazily whenever flagSettingsRefreshed is false, and loaded keys are paired with
 * entries in settingsLocationsNvc naming the file, or a RAM marker, they came from.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Norvinia.Conversions;
namespace Norvinia.Configuration
{
    /// <summary>
    /// Flexible settings library.
    /// Settings are loaded from JSON or XML config files or from an in-memory NameValueCollection,
    /// a setting source can point to further setting sources (hierarchic inheritance) and every
    /// setting can be overridden with an environment variable.
    /// Setting values are processed for common escapes and run-time path replacements.
    /// </summary>
    public class FlexSettings
    {
        private const string _stdConfigSection = "appSettings";
        private const string _cFlexSettingsRedirect = "__FlexSettingsRedirect";
        private const string _cFlexSettingsNextLocation = "__FlexSettingsNextLocation";
        private const string _cFlexSettingsTakeFirstOccurrence = "__FlexSettingsTakeFirstOccurrence";

        //lookupdepth
        private const int _iFlexSettingsLookupDepth = 3;

        private const string JsonConfigFileEndingSubstr = "buildinfo.json";
        /// <summary>
        /// Set by SetFirstNvc when the help key is merely present, whatever its value. SetInRAM
        /// sets it only when the value lowercases to the true marker. Neither flag is ever cleared.
        /// </summary>
        private bool _wasHelpRequested = false;
        private bool _wasVersionRequested = false;
        private const string _stdEnvironmentPrefix = "env_";

        /// <summary>
        /// Records where the current settings came from, so that Refresh knows whether to reprocess
        /// the stored input collection or to reread the file.
        /// </summary>
        private enum FlexSettingSource
        {
            nvc,
            file
        }
        /// <summary>
        /// Default configuration class constructor
        /// </summary>
        public FlexSettings()
        {
        }

        /// <summary>
        /// Default constructor FlexSettings with possiblility to load settings immediately
        /// </summary>
        /// <param name="loadImmediately"></param>
        public FlexSettings(bool loadImmediately)
        {
            // Loads at once with an empty path. The file overload of LoadSettings treats an empty
            // path as "no file given" and searches for a default config file, because no override
            // file can be set yet at this point.
            if (loadImmediately)
            {
                // Runs the full load, including redirects and next locations, with the default
                // section description and the default take-first-occurrence rule.
                SetFirstNvcFromFileSystem(string.Empty);
            }
        }

        /// <summary>
        /// Constructor with possibility to specify custom config file
        /// </summary>
        /// <param name="customConfigFile">Config file</param>
        public FlexSettings(string customConfigFile)
        {
            // Only stores the name and loads nothing. The first read finds flagSettingsRefreshed
            // false and cds set to file, so Refresh loads an empty path, which the file loader
            // replaces with this override file.
            OverrideConfigFile = customConfigFile;
        }


        /// <summary>
        /// Backing store for OverrideConfigFile
        /// </summary>
        private string strOverrideConfigFileName = string.Empty;

        /// <summary>
        /// Gets or sets the override config file.
        /// </summary>
        /// <value>The override config file.</value>
        public string OverrideConfigFile
        {
          set
            {
                // Assigning this does not clear the refresh flag. The new name is used the next
                // time a load is given an empty path, for example by Refresh after something else
                // has cleared the flag.
                strOverrideConfigFileName = value;
            }
          get { return strOverrideConfigFileName; }
        }

        /// <summary>
        /// TakeFirstOccurrence property backing store
        /// </summary>
        private bool bTakeFirstOccurrence = true;
        /// <summary>
        /// Decides the merge rule in LoadSettingsFinal: true keeps the value from the earliest
        /// source, false lets later next sources overwrite it. CheckSettings can change the backing
        /// field from a reserved key inside loaded settings.
        /// </summary>
        public bool TakeFirstOccurrence
        {
            set
            {
                // Clears the refresh flag only when the value really changes, so the next read
                // reloads and re-merges under the new rule. Assigning the same value costs
                // nothing.
                if (value != bTakeFirstOccurrence) { bTakeFirstOccurrence = value; flagSettingsRefreshed = false; }
            }
            get { return bTakeFirstOccurrence; }
        }

        /// <summary>
        /// SettingsXMLStruct of config element descriptor
        /// </summary>
        private SettingsXMLStruct _settingsXMLStructSpecDescr = new SettingsXMLStruct();
         
        /// <summary>
        /// Names the XML section, key attribute and value attribute used when XML files are parsed.
        /// The JSON branch ignores it.
        /// </summary>
        public SettingsXMLStruct SectionDescription
        {
          set
            {
                _settingsXMLStructSpecDescr = value;
                // A new description can select different entries from the same file, so the cached
                // settings are marked stale and the next read reloads.
                flagSettingsRefreshed = false;
            }
            get { return _settingsXMLStructSpecDescr; }
        }

        /// <summary>
        /// Returns a fresh copy of the raw merged settings, so edits to the result do not reach the
        /// instance. It does not trigger a refresh, and it applies neither environment overrides
        /// nor escape processing. Before any load it returns an empty collection.
        /// </summary>
        public NameValueCollection SettingCollection {
            get {
                var returnNvs = new NameValueCollection();
                if(settingsNvc != null) returnNvs.Add(settingsNvc);
                return returnNvs;
            }
        }
        /// <summary>
        /// Copy of the key-to-source map. Values are file names, or the RAM marker for keys that
        /// came from an in-memory collection. It is empty before any load.
        /// </summary>
        public NameValueCollection SettingLocationCollection {
            get {
                var returnNvs = new NameValueCollection();
                if(settingsLocationsNvc != null) returnNvs.Add(settingsLocationsNvc);
                return returnNvs;
            }
        }

        /// <summary>
        /// Reports whether the help key appeared in an in-memory source or was set through SetInRAM
        /// with a true value.
        /// </summary>
        public bool WasHelpRequested() {
            return _wasHelpRequested;
        }

        public bool WasVersionRequested() {
            return _wasVersionRequested;
        }

        /// <summary>
        /// Setting source to be used.
        /// If takeFirstOccurrence = false then the last occurence of a setting from a hierarchic inheritance of 
        /// settings is used, otherwise the first occurence of a setting is taken.
        /// </summary>
        public void SetFirstNvc(NameValueCollection settings, SettingsXMLStruct settingsDescr, bool takeFirstOccurrence)
        {
            // Keeping the input here lets the JSON loader read the section-selector key from it
            // when files are loaded later in the chain.
            settingsRuntimeNvc = settings;
            bTakeFirstOccurrence = takeFirstOccurrence;
            _settingsXMLStructSpecDescr = settingsDescr;
            // With cds set to nvc, Refresh reprocesses this same collection object instead of
            // reading a file. Later changes the caller makes to the collection therefore show up
            // after the next refresh.
            cds = FlexSettingSource.nvc;
            settings_source_nvc_in = settings;
            // Builds the location map before LoadSettingsFinal runs. A redirect inside the
            // collection can replace this map with the locations of the redirected file.
            settingsLocationsNvc = new NameValueCollection();
            //clone all-sources nvc with destination locations
            foreach (string settingName in settings.AllKeys)
            {
                // Help and version count as requested when the key is only present, whatever its
                // value, unlike in SetInRAM.
                if (settingName == Definitions.help) _wasHelpRequested = true;
                if (settingName == Definitions.version) _wasVersionRequested = true;
                // Every in-memory key is tagged with the RAM marker, so GetSettingLocation can
                // tell it apart from keys read from files.
                settingsLocationsNvc.Add(settingName, Definitions.locationTypeMarkerRam);
            }
            //refresh settings
            LoadSettingsFinal();
        }

        /// <summary>
        /// Keeps the current section description and sets only the merge rule.
        /// </summary>
        public void SetFirstNvc(NameValueCollection settings, bool takeFirstOccurrence)
        {
            SetFirstNvc(settings, _settingsXMLStructSpecDescr, takeFirstOccurrence);
        }

        /// <summary>
        /// Uses the current TakeFirstOccurrence value, which an earlier load may have changed
        /// through the reserved key.
        /// </summary>
        public void SetFirstNvc(NameValueCollection settings, SettingsXMLStruct settingsDescr)
        {
            SetFirstNvc(settings, settingsDescr, TakeFirstOccurrence);
        }

        public void SetFirstNvc(NameValueCollection settings)
        {
            SetFirstNvc(settings, _settingsXMLStructSpecDescr, TakeFirstOccurrence);
        }

        /// <summary>
        /// Setting source to be used, loaded from the given config file.
        /// If takeFirstOccurrence = false then the last occurence of a setting from a hierarchic inheritance of 
        /// settings is used, otherwise the first occurence of a setting is taken.
        /// Optionaly you can specify custom settings description (section, key and value names).
        /// </summary>
        public void SetFirstNvcFromFileSystem(string pathToConfigFile, SettingsXMLStruct settingsDescr, bool takeFirstOccurrence)
        {
            // Sets the fields directly, not through the properties, so the refresh flag is not
            // touched. LoadSettingsFinal sets it to true at the end anyway.
            bTakeFirstOccurrence = takeFirstOccurrence;
            _settingsXMLStructSpecDescr = settingsDescr;
            // Stored so that Refresh can repeat this load. Refresh calls the one-argument
            // overload, so it reuses whatever description and merge rule are current at that time.
            settings_source_file = pathToConfigFile;
            cds = FlexSettingSource.file;
            // Reads the first file, possibly the default one when the path is empty, and fills
            // settingsLocationsNvc through the out parameter. A missing or unreadable file gives
            // null input, and LoadSettingsFinal then leaves settingsNvc null.
            settings_source_nvc_in = LoadSettings(settingsDescr, pathToConfigFile, out settingsLocationsNvc);
            LoadSettingsFinal();
        }

        public void SetFirstNvcFromFileSystem(string pathToConfigFile, bool takeFirstOccurrence)
        {
            SetFirstNvcFromFileSystem(pathToConfigFile, _settingsXMLStructSpecDescr, takeFirstOccurrence);
        }

        public void SetFirstNvcFromFileSystem(string pathToConfigFile, SettingsXMLStruct settingsDescr)
        {
            SetFirstNvcFromFileSystem(pathToConfigFile, settingsDescr, TakeFirstOccurrence);
        }

        /// <summary>
        /// An empty path here means default-file discovery, or the override file when one is set.
        /// </summary>
        public void SetFirstNvcFromFileSystem(string pathToConfigFile)
        {
            SetFirstNvcFromFileSystem(pathToConfigFile, _settingsXMLStructSpecDescr, TakeFirstOccurrence);
        }
     
        #region helper_functions
        
        /// <summary>
        /// Is setting defined in the loaded settings or in the environment?
        /// </summary>
        /// <param name="strKey">Keyword</param>
        /// <returns>Retrurns false, if keword is not found in settings</returns>
        public bool IsSettingDefined(string strKey)
        {
            return IsDefined(strKey);
        }
        /// <summary>
        /// Splits the comma-separated names, trims each one and reports whether at least one is
        /// defined. For example "port, host" checks "port" and then "host". The loop checks every
        /// name even after a match.
        /// </summary>
        public bool IsSomeSettingDefined(string strCsvKeys)
        {
            bool bFound = false;
            string[] setsToFind = strCsvKeys.Split(',');
            foreach (string st in setsToFind)
            {
                if (IsDefined(st.Trim())) bFound = true;
            }
            return bFound;
        }
        /// <summary>
        /// Core method for IsSettingDefined(). Defined refreshing settings first
        /// </summary>
        /// <param name="strKey">Key</param>
        /// <returns>True, if key is defined</returns>
        public bool IsDefined(string strKey)
        {
            // Each query first brings the cache up to date, so a key set by SetInRAM is lost if
            // this refresh actually runs.
            if (flagSettingsRefreshed == false) RefreshSettings();
            // The environment is consulted only after a load has produced a collection. Before
            // that every key reports false, even one that has an environment variable.
            if (settingsNvc != null)
            {
                // A variable named with the standard prefix followed by the key counts as a
                // definition, even when the key is missing from the loaded settings.
                string strExploreValue = Environment.GetEnvironmentVariable(Definitions.StandardFlexSettingsEnvironmentalPrefix + strKey);
                if (strExploreValue != null) return true;
                if (settingsNvc[strKey] != null) return true;
            }
            return false;
        }


        /// <summary>
        /// Replace common escape sequences and predefined run-time values
        /// (common program folders, executable folder and name, current directory, application data folder)
        /// in a setting value.
        /// </summary>
        /// <returns>Replaced string</returns>
        public string CommonEscapes(string settingData)
        {
            // The replacements run one after another, each on the output of the previous one. Text
            // produced by an earlier replacement can therefore be matched by a later pattern, so
            // the order must be kept when entries are added or moved.
            settingData = settingData.Replace(Definitions.escFlexSettingsNextSetting, Definitions.repeatFlexSettingsNextSetting);
            settingData = settingData.Replace(Definitions.escFlexSettingsNextSettingBackslash, Definitions.repeatFlexSettingsNextSetting);
            settingData = settingData.Replace(Definitions.escFlexSettingsNextSettingBackslashHTMLUrl, Definitions.repeatFlexSettingsNextSetting);

            settingData = settingData.Replace(Definitions.escFlexSettingsBackslash, Definitions.repeat_template_backslash);
            settingData = settingData.Replace(Definitions.escFlexSettingsBackslashHTMLUrl, Definitions.repeat_template_backslash);
            settingData = settingData.Replace(Definitions.escFlexSettingsBackslashHTMLUrl_alt, Definitions.repeat_template_backslash);

            settingData = settingData.Replace(Definitions.esc_FlexSettingsForwardslash, Definitions.repeatFlexSettingsForwardSlash);
            settingData = settingData.Replace(Definitions.escFlexSettingsForwardslashHTMLUrl, Definitions.repeatFlexSettingsForwardSlash);
            settingData = settingData.Replace(Definitions.escFlexSettingsForwardslashHTMLUrl_alt, Definitions.repeatFlexSettingsForwardSlash);

            settingData = settingData.Replace(Definitions.escFlexSettingsTPMarkAlt, Definitions.repeatFlexSettingsTPMark);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLQuot, Definitions.repeatFlexSettingsHTMLQuot);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLAndTab, Definitions.repeatFlexSettingsHTMLAnd);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLAnd, Definitions.repeatFlexSettingsHTMLAnd);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLPipe, Definitions.escFlexSettingsTPMark);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLGT, Definitions.repeatFlexSettingsHTMLGt);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLMilleu, Definitions.repeatFlexSettingsHTMLMilleu);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLADSI, Definitions.repeatFlexSettingsHTMLADSI);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLADSI2, Definitions.repeatFlexSettingsHTMLADSI2);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLAplus, Definitions.repeatFlexSettingsHTMLAplus);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLAlegsymbol, Definitions.repeatFlexSettingsHTMLAlegsymbol);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLYUM, Definitions.repeatFlexSettingsHTMLYum);

            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLute, Definitions.repeatFlexSettingsHTMLute);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLuteEnv, Definitions.repeatFlexSettingsHTMLute);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLuteEnv2, Definitions.repeatFlexSettingsHTMLute);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLuteEnvz, Definitions.repeatFlexSettingsHTMLute);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLSpace, Definitions.repeatFlexSettingsHTMLSpace);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLSpaceSpace, Definitions.repeatFlexSettingsHTMLSpace);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLSpaceEnv, Definitions.repeatFlexSettingsHTMLSpace);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLSpaceEnv2, Definitions.repeatFlexSettingsHTMLSpace);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLutez, Definitions.repeatFlexSettingsHTMLute);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLSpacez, Definitions.repeatFlexSettingsHTMLSpace);

            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLPercent, Definitions.repeatFlexSettingsHTMLPercent);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLBreakLine, Definitions.repeatFlexSettingsHTMLBreakLine);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLTab, Definitions.repeatFlexSettingsHTMLTab);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLVerticalTab, Definitions.repeatFlexSettingsHTMLVerticalTab);
            settingData = settingData.Replace(Definitions.escFlexSettingsHTMLCarriageReturn, Definitions.repeatFlexSettingsHTMLCarriageReturn);

            // Folder lookups, reading settings and inspecting the process can throw. Any exception
            // ends this block and returns the value with the substitutions done so far.
            try
            {
                string appdata_common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string programs_common = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                string programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                settingData = settingData.Replace(Definitions.escFlexSettingsCommandVar1, programs_common);
                settingData = settingData.Replace(Definitions.escFlexSettingsCommandVarEnv1, programs_common);
                settingData = settingData.Replace(Definitions.escFlexSettingsCommandVar2, appdata_common);
                settingData = settingData.Replace(Definitions.escFlexSettingsCommandVarEnv2, appdata_common);
                settingData = settingData.Replace(Definitions.escFlexSettingsCommandVar3, programs);
                settingData = settingData.Replace(Definitions.escFlexSettingsCommandVarEnv3, programs);
                // Read through the non-escaping getter because GetSetting would run CommonEscapes
                // on the value again.
                string exe_folder_path = GetNonEscapedSetting(Definitions.escFlexSettingsRunTimeExeFolderSetting, string.Empty);
                string exeUppParam = Environment.GetEnvironmentVariable(Definitions.escFlexSettingsRunTimeExeFolderEnvName);
                // A non-empty environment variable takes precedence over the stored
                // executable-folder setting.
                if (exeUppParam != null && exeUppParam.Length > 0) exe_folder_path = exeUppParam;
                //current dir
                if (settingData.IndexOf(Definitions.escFlexSettingsVariableDirSpec) > -1)
                {
                    // GetSetting runs CommonEscapes on the current-directory value, so this method
                    // re-enters itself for that value before substituting it.
                    string currdir = GetSetting(Definitions.escFlexSettingsRunTimeCurrentDirectorySetting, Definitions.escFlexSettingsCurrentDirectoryDefault);
                    settingData = settingData.Replace(Definitions.escFlexSettingsVariableDirSpec, currdir);
                }
                //executable file name, folder and path
                if (exe_folder_path.Length > 0 && settingData.IndexOf(Definitions.escFlexSettingsRunTimeExeFolderTag) >= 0)
                {
                    // With a value such as "tool_x64", the file-name placeholder becomes "tool",
                    // the text before the first underscore. A value that has no underscore, or
                    // that begins with one, leaves that placeholder in place.
                    if (exe_folder_path.IndexOf('_') > 0) settingData = settingData.Replace(Definitions.esc_FlexSettingsRunTimeFileName, exe_folder_path.Split('_')[0]);
                    // Strips the executable extension text from the known value to fill the
                    // name-without-extension placeholder.
                    settingData = settingData.Replace(Definitions.escFlexSettingsRunTimeFileNameWithoutExe, exe_folder_path.Replace(Definitions.escFlexSettingsRunTimeExeFolderExeExt, string.Empty));
                    settingData = settingData.Replace(Definitions.escFlexSettingsRunTimeExeFolderPathFileTag, exe_folder_path);
                }
                if (settingData.IndexOf(Definitions.escFlexSettingsRunTimeExeFolderCommandVarEnv) >= 0 && exe_folder_path.Length > 0)
                {
                    settingData = settingData.Replace(Definitions.escFlexSettingsRunTimeExeFolderCommandVarEnv, exe_folder_path);
                }
                //executable folder path
                if (settingData.IndexOf(Definitions.escFlexSettingsRunTimeExeFolderEnv) >= 0)
                {
                    // Takes the folder of the running process's main module file. Path.Combine
                    // with an empty first part returns the folder unchanged.
                    string folder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                    folder = Path.Combine(string.Empty, folder);

                    if (folder.Length > 0)
                    {
                        settingData = settingData.Replace(Definitions.escFlexSettingsRunTimeExeFolderEnv, folder);
                    }
                }

                //executable path
                if (settingData.IndexOf(Definitions.escFlexSettingsRunTimeCurrentDirectoryEnv) >= 0)
                {
                    string currDir = string.Empty;
                    // The replacement is chosen in order: the executable-path setting, then the
                    // executable-file setting, then the process's current directory.
                    currDir = GetSetting(Definitions.escFlexSettingsRunTimeExePathEnv, string.Empty);
                    if (currDir.Length == 0) currDir = GetSetting(Definitions.escFlexSettingsRunTimeExefileEnv, string.Empty);
                    // The setting value has its path separators adjusted to the running OS before
                    // the empty check, so an empty value stays empty and falls through to the
                    // current directory.
                    currDir = OSExpert.AutoReplacePathCharsToRunningOS(currDir);
                    if (currDir.Length == 0)
                    {
                        currDir = Directory.GetCurrentDirectory();
                    }

                    if (currDir.Length > 0)
                    {
                        settingData = settingData.Replace(Definitions.escFlexSettingsRunTimeCurrentDirectoryEnv, currDir);
                        // Separator adjustment is applied to the whole value after the
                        // substitution, not only to the inserted directory.
                        settingData = OSExpert.AutoReplacePathCharsToRunningOS(settingData); //automatic quick fix for folders
                    }
                }
            }
            catch (Exception) { }

            // A separate try, so the per-user application-data placeholder is still replaced when
            // the block above fails part way.
            try
            {
                //appdata folder each-user
                string appdata = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                settingData = settingData.Replace(Definitions.escFlexSettingsRunTimeApplicationDir, appdata);
            }
            catch (Exception) { }

            return settingData;
        }

        /// <summary>
        /// Set setting in ram nvc collection structure......
        /// </summary>
        /// <param name="strKey">Setting key</param>
        /// <param name="strValue">Value</param>
        /// <returns>True, if settings are loaded</returns>
        public bool SetSettingInRAM(string strKey, string strValue)
        {
            return SetInRAM(strKey, strValue);
        }
        /// <summary>
        /// Set setting in ram nvc collection structure......
        /// </summary>
        /// <param name="strKey">Setting key</param>
        /// <param name="strValue">Value</param>
        /// <returns>True, if settings are loaded</returns>
        public bool SetInRAM(string strKey, string strValue)
        {
            // Returns false and stores nothing until a load has produced a collection. The value
            // goes only into the merged cache, not into the stored source, so any later refresh
            // drops it, and no location entry is recorded for it.
            if (settingsNvc != null)
            {
                // Unlike SetFirstNvc, the help and version flags are raised only for a value that
                // lowercases to the true marker.
                if (strKey == Definitions.help && strValue.ToLower() == Definitions.stvTrue)
                {
                    _wasHelpRequested = true;
                }
                if (strKey == Definitions.version && strValue.ToLower() == Definitions.stvTrue)
                {
                    _wasVersionRequested = true;
                }
                // IsSettingDefined can refresh first, and settingsNvc is read after it, so the
                // value lands in the refreshed collection. Both branches leave the key with this
                // single value, because the indexer replaces every earlier value for the key.
                if (IsSettingDefined(strKey) == false) settingsNvc.Add(strKey, strValue); else settingsNvc[strKey] = strValue;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Get setting without string replacements default control keyword, and run-time replacement
        /// </summary>
        /// <param name="strKey">Key value to look for in the key pair value property table</param>
        /// <param name="strDefaultValue">Default value, if the key is not found in a property table</param>
        /// <returns>Key value</returns>
        public string GetNonEscapedSetting(string strKey, string strDefaultValue)
        {
            return GetNonEscaped(strKey, strDefaultValue);
        }
        /// <summary>
        /// Get setting without string replacements default control keyword, and run-time replacement
        /// </summary>
        /// <param name="strKey">Key value to look for in the key pair value property table</param>
        /// <param name="strDefaultValue">Default value, if the key is not found in a property table</param>
        /// <returns></returns>
        public string GetNonEscaped(string strKey, string strDefaultValue)
        {
            // The precedence here is the reverse of Get: a stored value wins and the prefixed
            // environment variable is used only when the key is absent. No escape processing or
            // file lookup is applied.
            if (IsDefined(strKey) && settingsNvc != null)
            {
                return settingsNvc[strKey] ?? Environment.GetEnvironmentVariable(Definitions.StandardFlexSettingsEnvironmentalPrefix + strKey);
            }
            else return strDefaultValue;
        }
        /// <summary>
        /// Get setting string value. If setting is not found variable is replaced with default value.
        /// </summary>
        /// <param name="strKeyIn">Key to search</param>
        /// <param name="strDefaultValue">Default value if key is missing</param>
        /// <returns>Value</returns>
        public string GetSetting(string strKeyIn, string strDefaultValue)
        {
            return Get(strKeyIn, strDefaultValue);
        }
        /// <summary>
        /// Get setting string value. If setting is not found variable is replaced with default value.
        /// </summary>        
        /// Same as GetSettings, this is for the short notation of the same functionality
        /// <param name="strKeyIn">Key to search</param>
        /// <param name="strDefaultValue">Default value if key is missing</param>
        /// <returns>Value</returns>
        public string Get(string strKeyIn, string strDefaultValue)
        {
            string strKey = strKeyIn;
            #region SettingsSelectorsSupport
            // Refreshing first lets a changed merge rule or description take effect before the key
            // is resolved.
            if (flagSettingsRefreshed == false) RefreshSettings();

            // A key containing the selector mark is a list of alternatives split on '|'. The first
            // alternative that IsSettingDefined accepts becomes the key, whether from settings or
            // from the environment. With "db_main|db_backup" and only db_backup defined,
            // db_backup's value is returned.
            if(strKey.IndexOf(Definitions.escFlexSettingsTPMark) >= 0)
            {
                bool solved = false;
                string[] names = strKey.Split('|');
                for (int i = 0; i < names.Length && solved == false;i++)
                {
                    //selection
                    if (IsSettingDefined(names[i]) &&
                        solved == false)
                    {
                        solved = true;
                        strKey = names[i];
                    }
                }
                if (solved == false) strKeyIn = names[0];
            }
            #endregion

            //Setting direct
            string returnValue = strDefaultValue;

            // The stored value is escaped, and then the prefixed environment variable, if set,
            // replaces it completely.
            if (settingsNvc!=null)
            {
                string settingValue = settingsNvc[strKey];
                if (settingValue != null)
                {
                    returnValue = CommonEscapes(settingValue); ;
                }
                string strExploreValue = Environment.GetEnvironmentVariable(Definitions.StandardFlexSettingsEnvironmentalPrefix + strKey);
                if (strExploreValue != null)
                {
                    returnValue = strExploreValue;
                }
            }
            // The chosen value, including the default and any environment value, is escaped here.
            // A stored value therefore passes through CommonEscapes twice.
            returnValue = CommonEscapes(returnValue);
            // A value that begins with the file-lookup marker is treated as a path starting at
            // index 2. If that file exists, its full text is returned without further escaping;
            // otherwise the value itself is returned, marker included.
            if (returnValue.IndexOf(Definitions.FlEscFileLookUp) == 0)
               if (File.Exists(returnValue.Substring(2))) returnValue = File.ReadAllText(returnValue.Substring(2));
            return returnValue;

        }
        /// <summary>
        /// Get setting string value, or null if setting is not defined.
        /// </summary>
        /// <param name="strKey">Key to search</param>
        /// <returns>Value or null</returns>
        public string GetSettingNoDefault(string strKey)
        {
            // Distinguishes a missing key (null) from one whose value is empty, which GetSetting
            // alone cannot do because it takes a default.
            if (IsSettingDefined(strKey) == false) return null;
            return GetSetting(strKey, string.Empty);
        }
        /// <summary>
        /// Retrives a complete list of keys of currently loaded settings
        /// </summary>        
        /// <returns>List of all keys of currently loaded settings</returns>
        public List<string> GetKeywordList()
        {
            List<string> returnValue = new List<string>();
            // Enumerating a NameValueCollection yields its keys. No refresh runs, and keys defined
            // only through environment variables are not listed.
            if (settingsNvc != null)
                foreach (string sett in settingsNvc) { returnValue.Add(sett); }
            return returnValue;
        }

        /// <summary>
        /// Get setting boolean value. If setting is not found variable is replaced with default value.
        /// </summary>
        /// <param name="strKey">Key to search</param>
        /// <param name="defaultValue">Default value if key is missing</param>
        /// <returns>Retruns TRUE or FALSE</returns>
        public bool GetBooleanSetting(string strKey, bool defaultValue)
        {
            return GetBool(strKey, defaultValue);
        }
        /// <summary>
        /// Get setting boolean value. If setting is not found variable is replaced with default value.
        /// </summary>
        /// <param name="strKey">Key to search</param>
        /// <param name="defaultValue">Default value if key is missing</param>
        /// <returns>Retruns TRUE or FALSE</returns>
        public bool GetBool(string strKey, bool defaultValue)
        {
            bool returnValue = defaultValue;
            // The default is turned into text so that a missing key flows through the same parse.
            // Any value the parser rejects, including one read from a lookup file, gives the
            // default.
            string settingValue = Get(strKey, defaultValue.ToString());
            if (TypeConverter.TryParseBoolean(settingValue, out returnValue))
            {
                return returnValue;
            }
            else return defaultValue;
        }
        /// <summary>
        /// Call IfTrue(string strKey, string defValue, string newValue
        /// </summary>
        /// <param name="strKey">Key to be checked</param>
        /// <param name="defValue">Value returned when key is false</param>
        /// <param name="newValue">Value returned when key is true</param>
        /// <returns>newValue or defValue</returns>
        public String IfTrueSet(string strKey, string defValue, string newValue)
        {
            // A missing key or an unparsable value counts as false and returns defValue.
            if (GetBool(strKey, false)) return newValue;
            else return defValue;
        }

        /// <summary>
        /// Get setting integer value. If setting is not found variable is replaced with default value.
        /// </summary>
        /// <param name="strKey">Key to search</param>
        /// <param name="defaultValue">Default value if key is missing</param>
        /// <returns>Integer value</returns>
        public int GetIntSetting(string strKey, int defaultValue)
        {
            return GetInt(strKey, defaultValue);
        }

        /// <summary>
        /// Get setting integer value. If setting is not found variable is replaced with default value.
        /// </summary>
        /// <param name="strKey">Key to search</param>
        /// <param name="defaultValue">Default value if key is missing</param>
        /// <returns>Integer value</returns>
        public int GetInt(string strKey, int defaultValue)
        {
            int returnValue = defaultValue;
            // Same pattern as GetBool: the default is formatted and parsed back when the key is
            // missing, and a failed parse returns defaultValue.
            string settingValue = Get(strKey, defaultValue.ToString());
            if (TypeConverter.TryParseInt(settingValue, out returnValue))
            {
                return returnValue;
            }
            else return defaultValue;
        }

        /// <summary>
        /// Find source location of a specific setting
        /// </summary>
        /// <param name="strKey">Key to search</param>
        /// <returns>File location of setting</returns>
        public string GetSettingLocation(string strKey)
        {
            if (flagSettingsRefreshed == false) RefreshSettings();
            string returnValue = String.Empty;
            // Returns null for a key the map does not contain. If no map exists yet, the indexer
            // throws, the exception is swallowed, and the result is the empty string.
            try { returnValue = settingsLocationsNvc[strKey]; } catch (Exception) { }
            return returnValue;
        }
        #endregion

        #region PrivateNonObject_Methods   
        /// <summary>
        /// Flag to emphesize was settings refreshed or not in case of change - change to false
        /// </summary>
        private bool flagSettingsRefreshed = false;

        /// <summary>
        /// Starts as file, so an instance that was never loaded explicitly reads the override or
        /// default file on its first lookup.
        /// </summary>
        private FlexSettingSource cds = FlexSettingSource.file;
        private string settings_source_file = string.Empty;
        /// <summary>
        /// The first-level input that LoadSettingsFinal processes: the caller's collection, or what
        /// was read from the first file.
        /// </summary>
        private NameValueCollection settings_source_nvc_in = null;

        /// <summary>
        /// Reload settings from the current setting source.
        /// </summary>
        public void RefreshSettings()
        {
            Refresh();
        }

        /// <summary>
        /// Reload settings from the current setting source.
        /// </summary>
        public void Refresh()
        {
            // Only the first source is re-read. Redirects and next locations are then followed
            // again by LoadSettingsFinal, so edits to chained files are picked up too.
            switch (cds)
            {
                case FlexSettingSource.nvc:
                    LoadSettingsFinal();
                    break;
                case FlexSettingSource.file:
                    // Goes through the public loader with the stored path, which reloads from disk
                    // and resets the flag.
                    SetFirstNvcFromFileSystem(settings_source_file);
                    break;
            }
        }

        private void LoadSettingsFinal()
        {
            // Both stacks are cleared so that repeated refreshes do not pile up next sources from
            // earlier loads. They are filled in parallel, one entry each per chained source.
            sysel_data_next_option_stack.Clear();
            settings_location_next_option_stack.Clear();
            // Follows redirect keys in the first-level input. A redirect replaces both the
            // settings and the location map with those of the target file.
            settingsNvc = LoadSettings(settings_source_nvc_in, ref settingsLocationsNvc);
            if (settingsNvc != null)
            {
                // The reserved key of the root source sets the merge rule before the merge below.
                // Each next source passes through CheckSettings as well, so the last one that
                // carries the key decides the rule for this merge.
                CheckSettings(ref settingsNvc);
                //check for next locations and set if any
                string processLocationName = string.Empty;
                if(!string.IsNullOrEmpty(settingsNvc[Definitions.fsNextLocationKey]))
                {
                    processLocationName = settingsNvc[Definitions.fsNextLocationKey];
                    // The next-location key is removed so that it does not show up as an ordinary
                    // setting.
                    settingsNvc.Remove(Definitions.fsNextLocationKey);
                    CheckNextSettingOrigin(processLocationName);
                }
                else if (cds == FlexSettingSource.nvc)
                {
                    // For an in-memory source without a next location, the RAM marker becomes the
                    // last processed location and chaining starts from an empty name. Unless that
                    // name is taken as a locator, the file loader resolves it to the override or
                    // default config file, so in-memory settings are extended by the file
                    // settings.
                    lastProcessedLocation = Definitions.locationTypeMarkerRam;
                    CheckNextSettingOrigin(processLocationName);
                }
               
                // Index into settings_location_next_option_stack, kept in step with the outer loop
                // because both stacks were appended together.
                int next_occurences_count = 0;
                //copy overrides and additions of next sources
                foreach (NameValueCollection nextOccurence in sysel_data_next_option_stack)
                {
                   
                    foreach (string oneSetting in nextOccurence.AllKeys)
                    {
                        // Merge rule example: root a=1 and next source a=2, b=3 gives a=1, b=3
                        // when the first occurrence is taken, and a=2, b=3 otherwise. New keys are
                        // always added, together with their source location.
                        if (settingsNvc[oneSetting] != null)
                        {
                            if (bTakeFirstOccurrence == false)
                            {
                                //override
                                settingsNvc.Set(oneSetting, nextOccurence[oneSetting]);
                                settingsLocationsNvc.Set(oneSetting, settings_location_next_option_stack[next_occurences_count][oneSetting]);
                            }
                        }
                        else
                        {
                            //add
                            settingsNvc.Add(oneSetting, nextOccurence[oneSetting]);
                            settingsLocationsNvc.Add(oneSetting, settings_location_next_option_stack[next_occurences_count][oneSetting]);
                        }
                    }
                    next_occurences_count++;
                }
            }
            // Set even when loading produced nothing, so a failed load is not retried on every
            // read, only after something clears the flag or Refresh is called.
            flagSettingsRefreshed = true;

        }

        /// <summary>
        /// Check for config locator token
        /// </summary>
        /// <param name="locationContent"></param>
        /// <returns>true if location content is a locator</returns>
        private static bool IsConfigLocator(string locationContent)
        {
            bool returnVal = false;
            // Values starting with the indirect token are refused as file locations: the
            // collection loader then returns null, and chaining stops at that point.
            if (locationContent.StartsWith(Definitions.escFlexSettingsIndirectToken)) returnVal = true;
            return returnVal;
        }

        /// <summary>
        /// Follow redirects of the given settings (up to the lookup depth)
        /// </summary>
        /// <param name="settingsInput">Settings to check for redirects</param>
        /// <param name="data_source_locations">Locations of the redirected settings</param>
        /// <returns>Resulting settings or null</returns>
        private NameValueCollection LoadSettings(NameValueCollection settingsInput, ref NameValueCollection data_source_locations)
        {
            NameValueCollection redirected_settings = null;
            if (settingsInput != null)
            {
                // The input is copied so that removing the redirect key never changes the caller's
                // collection or the stored source.
                redirected_settings = new NameValueCollection(settingsInput);
                int hierarchy_level = _iFlexSettingsLookupDepth;
                string redirectLocation = string.Empty;
                // At most the lookup depth of redirects is followed. If the last loaded file still
                // carries a redirect key, that key stays in the result as an ordinary setting.
                while (redirected_settings != null && !string.IsNullOrEmpty(redirected_settings[Definitions.fsRedirectKey]) && hierarchy_level > 0)
                {
                    hierarchy_level--;
                    redirectLocation = redirected_settings[Definitions.fsRedirectKey];
                    // lastProcessedLocation is set by every file load, so a file that redirects to
                    // itself matches here. The key is then removed, which ends the loop instead of
                    // reloading the same file.
                    if (string.Compare(redirectLocation, lastProcessedLocation) != 0)
                    {
                        if (IsConfigLocator(redirectLocation)) return null;
                        // The target's settings replace the current ones entirely rather than
                        // merging, and the location map is replaced through the out parameter. A
                        // failed load gives null and ends the loop.
                        redirected_settings = LoadSettings(_settingsXMLStructSpecDescr, redirectLocation, out data_source_locations);
                    }
                    else
                    {
                        redirected_settings.Remove(Definitions.fsRedirectKey);
                    }
                }
            }
            return redirected_settings;
        }

        /// <summary>
        /// Load next setting sources (hierarchic inheritance) into the next option stacks
        /// </summary>
        /// <param name="processLocationName">First next location</param>
        private void CheckNextSettingOrigin(string processLocationName)
        {
            // Each pass loads one source, follows its own redirects, reads and strips its
            // next-location key, applies its merge-rule key and pushes the result onto the stacks.
            // The chain stops at the depth cap, a null name, a locator, a failed load, or a name
            // equal to the file just loaded.
            NameValueCollection nextSettings = new NameValueCollection();
            int hierarchy_level = _iFlexSettingsLookupDepth;
            while (hierarchy_level > 0 && processLocationName != null && string.Compare(processLocationName, lastProcessedLocation) != 0)
            {
                hierarchy_level--;
                NameValueCollection nextLocations;
                if (IsConfigLocator(processLocationName))
                {
                    nextLocations = null;
                    nextSettings = null;
                }
                else
                {
                    // Loading sets lastProcessedLocation to this name, so a source that names
                    // itself as the next location stops the loop on the next check.
                    nextSettings = LoadSettings(_settingsXMLStructSpecDescr, processLocationName, out nextLocations);
                }
                if (nextSettings != null)
                {
                    // Redirect keys inside a chained source are followed too, and can replace its
                    // settings and its location map.
                    nextSettings = LoadSettings(nextSettings, ref nextLocations);
                    if (nextSettings != null && !string.IsNullOrEmpty(nextSettings[Definitions.fsNextLocationKey]))
                    {
                        processLocationName = nextSettings[Definitions.fsNextLocationKey];
                        nextSettings.Remove(Definitions.fsNextLocationKey);
                    }
                    else
                    {
                        processLocationName = null;
                    }
                    // A reserved merge-rule key in a chained source changes the rule for the whole
                    // instance and is removed before the source is stacked.
                    CheckSettings(ref nextSettings);
                    if (nextSettings != null)
                    {
                        // Settings and locations are pushed together, so index i in one list
                        // always matches index i in the other.
                        sysel_data_next_option_stack.Add(nextSettings);
                        settings_location_next_option_stack.Add(nextLocations);
                    }
                }
                else
                {
                    processLocationName = null;
                }
            }
        }

        /// <summary>
        /// Take over and remove the take first occurrence option from settings
        /// </summary>
        /// <param name="nvc"></param>
        private void CheckSettings(ref NameValueCollection nvc)
        {
            // Convert.ToBoolean accepts "true" or "false" in any letter case. Other text throws,
            // and the exception is swallowed, leaving both the rule and the key unchanged. A null
            // collection also lands in the catch.
            bool strOccFirst = bTakeFirstOccurrence;
            try
            {
                if(!string.IsNullOrEmpty(nvc[Definitions.fsTakeFirstOccurrenceKey]))
                {
                    strOccFirst = Convert.ToBoolean(nvc[Definitions.fsTakeFirstOccurrenceKey]);
                    if (strOccFirst != bTakeFirstOccurrence) bTakeFirstOccurrence = strOccFirst;
                    // The reserved key is removed so that it does not appear among the settings.
                    nvc.Remove(Definitions.fsTakeFirstOccurrenceKey);
                }
            }
            catch (Exception) { }             
        }

        /// <summary>
        /// Its body is empty, so the diagnostic calls throughout the loaders produce no output.
        /// </summary>
        private void PrintSettingsDebug(string str)
        {

        }

        /// <summary>
        /// Load settings from the given JSON or XML file, or from the default config file when no file is given.
        /// </summary>
        /// <param name="settingsXMLStructSpecDescr">XML description (node element, class and attribute names)</param>
        /// <param name="processLocationName">Loaded file</param>
        /// <param name="data_source_locations">output parameter - source file of every loaded setting</param>
        /// <returns></returns>
        private NameValueCollection LoadSettings(SettingsXMLStruct settingsXMLStructSpecDescr, string processLocationName, out NameValueCollection data_source_locations)
        {
            NameValueCollection intern_settings = null;
            data_source_locations = null;
            // Recorded before any override substitution, so an empty input is stored as empty. The
            // redirect and chaining loops compare against this value.
            lastProcessedLocation = processLocationName;
            bool isSettingInInputLocationName = false; //filename is not specified
            isSettingInInputLocationName = string.IsNullOrEmpty(processLocationName);
            // An empty name with an override file set loads the override file and skips default
            // discovery.
            if (isSettingInInputLocationName && !string.IsNullOrEmpty(strOverrideConfigFileName))
            {
                isSettingInInputLocationName = false;
                processLocationName = strOverrideConfigFileName;
            }

            if (isSettingInInputLocationName) //filename is not specified
            {
                // The default file is resolved outside this class. gL keeps that first answer so
                // it can be restored further below.
                string guess_file = OSExpert.GetDefaultConfigFile(null);
                string gL = guess_file; //safety copy

                // Builds a sibling path in the same folder, with the file name's source stub
                // replaced by the JSON suffix.
                string suppressExeStem = guess_file.Replace(Path.GetFileName(guess_file),
                                             Path.GetFileName(guess_file).Replace(Definitions.FlEscSourceStub,
                                             Definitions.FlEscJsonSuffix));
                // Same renamed file name without a folder, so File.Exists checks it relative to
                // the current directory.
                string var_location_1 = Path.GetFileName(guess_file).Replace(Definitions.FlEscSourceStub, Definitions.FlEscJsonSuffix);
                PrintSettingsDebug("MSG:[CURRENT_DIR]" + Directory.GetCurrentDirectory());
                PrintSettingsDebug("MSG:[OVERRIDE LOOKUP 1.]" + suppressExeStem);
                PrintSettingsDebug("MSG:[OVERRIDE LOOKUP 2.]" + var_location_1);

                // Candidates in order: the renamed name in the current directory, the settings
                // JSON name, the renamed sibling of the default file, and the JSON default from
                // GetDefaultConfigFile. If none exists, the original default is kept.
                if (File.Exists(var_location_1))
                {
                    PrintSettingsDebug("MSG:[OVER->2]" + var_location_1);
                    guess_file = var_location_1;
                }
                else if (File.Exists(Definitions.settings_json))
                {
                    PrintSettingsDebug("MSG:[OVER]");
                    guess_file = Definitions.settings_json;
                }
                else if (File.Exists(suppressExeStem))
                {
                    PrintSettingsDebug("MSG:[OVER->1]" + suppressExeStem);
                    guess_file = suppressExeStem;
                }
                else //otherwise check for json
                {
                    string guess_file_json_alternat = OSExpert.GetDefaultConfigFile(Definitions.settings_json);
                    if (File.Exists(guess_file_json_alternat))
                    {
                        PrintSettingsDebug("MSG:[OVER->0]" + guess_file_json_alternat);
                        guess_file = guess_file_json_alternat;
                    }
                }
                PrintSettingsDebug("MSG:[PROCESSING DEFAULT SINGLE PROVIDED FILE SET INPUT]" + guess_file);
                PrintSettingsDebug("MSG:[PROV:SPECIFC,OVERRIDE,DEFAULT,JSON]" + (settingsXMLStructSpecDescr == null ? "Setting structure not provided" : "prov."));
                PrintSettingsDebug("MSG:[PROV:LOCATIONS]" + (data_source_locations == null ? "Setting structure not provided" : "prov."));
                // A chosen config or build-info file that contains all three reserved tags
                // (redirect, next location, take-first) is set aside, and the original default
                // file is loaded instead.
                if ((guess_file.IndexOf(Definitions.fsStdConfigFileTag) > 0 || guess_file.IndexOf(Definitions.fsBuildInfoFileTag) > 0) && File.Exists(guess_file))
                {
                    string maybeFrontendFlatFile = File.ReadAllText(guess_file);
                    if (maybeFrontendFlatFile.IndexOf(Definitions.fsRedirectTag) > -1 &&
                        maybeFrontendFlatFile.IndexOf(Definitions.fsNextLocationTag) > -1 &&
                        maybeFrontendFlatFile.IndexOf(Definitions.fsTakeFirstOccurrenceTag) > -1)
                    {
                        guess_file = gL; // use original default file instead of auto-determined
                        PrintSettingsDebug("MSG:[PROCESSING FORCED EXEMPTION FOR FRONTEND AND BACKEND QUESTIONED SOURCE]" + guess_file);
                    }
                }

                // Recurses with a non-empty name, so the call takes the branch below that handles
                // a specific file.
                intern_settings = LoadSettings(settingsXMLStructSpecDescr, guess_file, out data_source_locations);
            }
            else //filename is specified
            {

                PrintSettingsDebug("MSG:[PROCESSING SINGLE CUSTOM INPUT] FILE LOCAT:" + processLocationName);

                bool foundSettingsInFile = false;
                string settings_Aux_config;
                // JSON parsing is chosen only when the JSON tag appears after index 3 of the name.
                // Any other name, including one with the tag near its start, is parsed as XML.
                if (processLocationName.IndexOf(Definitions.fsJsonFileTag) > 3)
                {
                    PrintSettingsDebug("MSG:[PROCESSING JSON SOURCE ALTERNATIVE LOADING]");

                    if (File.Exists(processLocationName))
                    {
                        PrintSettingsDebug("MSG:[JSON SOURCE EXISTS]" + processLocationName);
                        try
                        {
                            Hashtable FlexSettings_reserved_options_section = null;

                            // The whole file is decoded into a Hashtable of its top-level members.
                            // A decode or cast failure reaches the outer catch and leaves no
                            // settings from this file.
                            System.Collections.Hashtable hButtons = (System.Collections.Hashtable)FlexJsonReader.JsonDecode(File.ReadAllText(processLocationName));
                            try
                            {
                                // Section choice, with later steps winning: the standard JSON
                                // section, the selector entry in the file, the selector key in the
                                // in-memory settings, and finally a non-empty override environment
                                // variable.
                                string jsonLookUpSectionSource = Definitions.fsStdJSONSection;
                                if (hButtons[Definitions.esc_FlexSettings_STR] != null)
                                    jsonLookUpSectionSource = (string)hButtons[Definitions.esc_FlexSettings_STR];
                                PrintSettingsDebug("MSG:[JSON SOURCE]" + processLocationName + " section:" + jsonLookUpSectionSource);
                                if (settingsRuntimeNvc != null && settingsRuntimeNvc[Definitions.esc_FlexSettings_STR] != null)
                                {
                                    jsonLookUpSectionSource = settingsRuntimeNvc[Definitions.esc_FlexSettings_STR];
                                }
                                string envNameForOverride = Environment.GetEnvironmentVariable(Definitions.FlexSettingsOverrideParam);
                                if (!string.IsNullOrEmpty(envNameForOverride))
                                {
                                    jsonLookUpSectionSource = envNameForOverride;
                                }
                                // The reserved standard section is kept aside so that its entries
                                // can fill gaps after the chosen section is read.
                                if (hButtons[Definitions.fsStdJSONSection] != null)
                                    FlexSettings_reserved_options_section = (Hashtable)hButtons[Definitions.fsStdJSONSection];
                                // If the chosen section exists, only its members become settings.
                                // Otherwise the file's top-level members are used, section objects
                                // included, each stored as its ToString text.
                                if (hButtons[jsonLookUpSectionSource] != null)
                                {
                                    Hashtable overRideSectionHB = (Hashtable)hButtons[jsonLookUpSectionSource];
                                    if (overRideSectionHB != null) hButtons = overRideSectionHB;
                                }
                            }
                            catch (Exception err) { Console.WriteLine("NOTE.JSON file [" + processLocationName + "] returns an error:" + err.Message); }

                            if (intern_settings == null)
                                intern_settings = new NameValueCollection();

                            // Each member becomes a setting whose value is its ToString text.
                            // foundSettingsInFile is set only when a key is added for the first
                            // time, and a failing entry is reported and skipped.
                            foreach (System.Collections.DictionaryEntry keyHB in hButtons)
                            {
                                try
                                {
                                    string keyName = (string)keyHB.Key;
                                    string keyValuePair = keyHB.Value.ToString();
                                    PrintSettingsDebug("SETTING_ADD(" + processLocationName + "):" + keyName + "=" + keyValuePair);
                                    if (intern_settings[keyName] == null)
                                    {
                                        foundSettingsInFile = true;
                                        intern_settings.Add(keyName, keyValuePair);
                                    }
                                    else { intern_settings[keyName] = keyValuePair; }

                                }
                                catch (Exception serr) { Console.WriteLine("SET_SETTING_JSON:" + serr.Message); }
                            }
                            //add settings of the reserved section which are not defined yet
                            if (FlexSettings_reserved_options_section != null)
                            {
                                foreach (System.Collections.DictionaryEntry keyHB in FlexSettings_reserved_options_section)
                                {
                                    try
                                    {
                                        string keyName = (string)keyHB.Key;
                                        string keyValuePair = keyHB.Value.ToString();
                                        if (intern_settings[keyName] == null)
                                        {
                                            PrintSettingsDebug("SETTING_ADD(" + processLocationName + "):RESERVED_SECTION:" + keyName + "=" + keyValuePair);
                                            foundSettingsInFile = true;
                                            intern_settings.Add(keyName, keyValuePair);
                                        }
                                    }
                                    catch (Exception) { }
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                } //json file option parser
                else
                {
                    PrintSettingsDebug("MSG:[CUSTOM XML SETTINGS-FILE]" + processLocationName);
                    try
                    {
                        // A missing XML file leaves intern_settings null and foundSettingsInFile
                        // false.
                        XmlDocument xdoc = new XmlDocument();
                        if (File.Exists(processLocationName))
                        {
                            PrintSettingsDebug("MSG:[PROVIDED CUSTOM SETTINGS-FILE AS XML EXISTS]");
                            foundSettingsInFile = true;
                            xdoc.Load(processLocationName);
                            // Parse errors and a missing section come back as null from
                            // LoadSettingsFromXml. Load exceptions reach the catch, which clears
                            // everything.
                            intern_settings = LoadSettingsFromXml(xdoc, settingsXMLStructSpecDescr);
                        }
                    }
                    catch (Exception xmlerr)
                    {
                        PrintSettingsDebug("MSG:[EX_EMPTY_SETTING_SOURCE]" + xmlerr.Message);
                        intern_settings = null;
                        data_source_locations = null;
                        foundSettingsInFile = false;
                    }
                }
                PrintSettingsDebug("MSG:[POST_EXTENT_SOURCE]");
                // The auxiliary config next to the assembly is applied after the main file,
                // whichever format that file used.
                settings_Aux_config = Path.Combine(OSExpert.GetAsmDirectoryName(), Definitions.cEnvironmentType1_ConfigFile);

                PrintSettingsDebug("mb_msg[AUX STATIC CONFIG SETTINGS!]::" + settings_Aux_config);

                if (File.Exists(settings_Aux_config))
                {
                    try
                    {
                        PrintSettingsDebug("AUX_CONFIG_SETTINGS:" + settings_Aux_config);
                        Hashtable FlexSettingsHB = (Hashtable)FlexJsonReader.JsonDecode(File.ReadAllText(settings_Aux_config));
                        // Only the keys in the fixed comma-separated list are taken from the
                        // auxiliary file, and a present value overrides the value from the main
                        // file.
                        string envKeysList = Definitions.cEnvironmentVariables_KeyList;
                        string[] keylist = envKeysList.Split(',');
                        foreach (string s in keylist)
                        {
                            try
                            {
                                string value = (string)FlexSettingsHB[s];
                                if (value != null)
                                {
                                    // When the main file produced no collection, this indexer
                                    // access throws, the exception is swallowed per key, and
                                    // nothing from the auxiliary file is added.
                                    if (intern_settings[s] == null)
                                    {
                                        foundSettingsInFile = true;
                                        PrintSettingsDebug("mb_msg[STATIC AUX SRC ADD]" + s);
                                        intern_settings.Add(s, value);
                                    }
                                    else
                                    {
                                        PrintSettingsDebug("mb_msg[STATIC AUX SRC OVERRIDE]" + s);
                                        intern_settings[s] = value;
                                    }
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                    catch (Exception) { }
                }
                PrintSettingsDebug("MSG:[ON TOTALLY ELIMITATED SETTINGS FILES OPTION]");
                // Every key, including keys inherited through an XML parent file and auxiliary
                // keys, is recorded as coming from this file's name. When nothing was found, the
                // location map stays null.
                if (foundSettingsInFile && intern_settings != null)
                {
                    PrintSettingsDebug("MSG:[COLLECTED RESOURCE CASE] SETTING UP SOURCE LOCATION");
                    data_source_locations = new NameValueCollection();
                    if (data_source_locations == null)
                        PrintSettingsDebug("mb_msg:[data_source_locations1]");
                    if (intern_settings == null)
                        PrintSettingsDebug("mb_msg:[intern_settings]");
                    if (intern_settings.AllKeys == null)
                        PrintSettingsDebug("mb_msg:[intern_settings.AllKeys]");

                    foreach (string one_local_setting in intern_settings.AllKeys)
                    {
                        PrintSettingsDebug("mb_msg:ADD_LOOKUP LOCATION STORE:" + one_local_setting);
                        data_source_locations.Add(one_local_setting, processLocationName);
                    }
                }
                PrintSettingsDebug("MSG:[SUCCESS ON LOADING CRITIAL SECTION]");
            }

            return intern_settings;
        }

        /// <summary>
        /// Load settings from a JSON string
        /// </summary>
        /// <param name="json">JSON content</param>
        /// <param name="setAsSettings">if true, loaded settings become the current settings</param>
        /// <returns>Loaded settings or null on a JSON error</returns>
        public NameValueCollection LoadSettingsFromJsonString(string json, bool setAsSettings)
        {

            // Top-level members only. A JSON error, or a document that does not decode to an
            // object, prints a message and returns null.
            Hashtable hJSON = null;
            try
            {
                hJSON = (Hashtable)FlexJsonReader.JsonDecode(json);
            }
            catch (Exception err)
            {
                Console.WriteLine("NETCO.CONFIG.LIBRARY (FlexSetting.cs): Error passing JSON: " + err.Message);
                return null;
            }


            NameValueCollection myBuildSettings = new NameValueCollection();
            foreach (DictionaryEntry keyHB in hJSON)
            {
                try
                {
                    string keyName = (string)keyHB.Key;
                    // Nested objects and arrays are stored as their ToString text, not expanded
                    // into separate keys.
                    string keyValuePair = keyHB.Value.ToString();
                    PrintSettingsDebug("SETTING_ADD(setfrstjson):" + keyName + "=" + keyValuePair);
                    if (myBuildSettings[keyName] == null)
                    {
                        myBuildSettings.Add(keyName, keyValuePair);
                    }
                    else { myBuildSettings[keyName] = keyValuePair; }

                }
                catch (Exception serr) { Console.WriteLine("SET_SETTING_JSON:" + serr.Message); }
            }
            if (setAsSettings == true)
            {
                // Replaces the cache directly and marks it fresh, so lazy reads do not overwrite
                // it. The recorded source and the location map stay as they were, so an explicit
                // Refresh brings back the previous source.
                settingsNvc = myBuildSettings;
                flagSettingsRefreshed = true;
            }
            return myBuildSettings;
        }
        /// <summary>
        /// Load settings from a XML document, including the settings of an inherited file given in the section's file attribute
        /// </summary>
        /// <param name="xmlDoc">XML document</param>
        /// <param name="XMLSettingsDescriptionStruct">description of settings</param>
        /// <returns>Loaded settings or null</returns>
        private static NameValueCollection LoadSettingsFromXml(XmlDocument xmlDoc, SettingsXMLStruct XMLSettingsDescriptionStruct)
        {
            NameValueCollection returnVal = new NameValueCollection();
            try
            {
                // The section node is looked up by XPath made of the fixed prefix and the section
                // name. If it is missing, the next line throws, and the whole result becomes null.
                XmlNode xmlNode = xmlDoc.SelectSingleNode(Definitions.StdSwFlexSettingsXML + XMLSettingsDescriptionStruct.section);
                // The file attribute is removed from the node, so it does not become a setting
                // when the node's attributes are copied further below.
                XmlAttribute xmlInnerSettingsFileSource = (XmlAttribute)xmlNode.Attributes.RemoveNamedItem(Definitions.file);
                NameValueCollection tempStrHierarchyCollection = null;
                // A non-empty file attribute names a parent document. Its settings are loaded
                // recursively with the same description and added first.
                if (xmlInnerSettingsFileSource != null && xmlInnerSettingsFileSource.Value != null && xmlInnerSettingsFileSource.Value.Length > 0)
                {
                    string innerSettingsFileSource = xmlInnerSettingsFileSource.Value;

                    //Hierarchic inheritance support
                    XmlDocument conf_hierarch = new XmlDocument();
                    try
                    {
                        // A relative parent path is resolved by XmlDocument.Load. A failure is
                        // printed and the parent is skipped, while the child's own settings still
                        // load.
                        conf_hierarch.Load(innerSettingsFileSource);
                        tempStrHierarchyCollection = LoadSettingsFromXml(conf_hierarch, XMLSettingsDescriptionStruct);
                        if (tempStrHierarchyCollection != null)
                        { returnVal.Add(tempStrHierarchyCollection); }
                    }
                    catch (Exception err) { Console.WriteLine(err.Message); }
                }
                XmlNodeList list = xmlDoc.GetElementsByTagName(XMLSettingsDescriptionStruct.section);
                // Every element named like the section, anywhere in the document, contributes its
                // children. Children without attributes, such as text and comment nodes, are
                // skipped, but a child lacking the key or value attribute throws and nulls the
                // whole result.
                foreach (XmlNode one in list) { foreach (XmlNode sov in one.ChildNodes) { if (sov.Attributes != null) returnVal.Add(sov.Attributes[XMLSettingsDescriptionStruct.keyName].Value, sov.Attributes[XMLSettingsDescriptionStruct.valueName].Value); } }
                XmlAttributeCollection atts = xmlNode.Attributes;
                // The section node's remaining attributes become settings as well, named and
                // valued as they appear.
                foreach (XmlAttribute qq in atts) { returnVal.Add(qq.Name, qq.Value); }
            }
            catch (Exception)
            {
                returnVal = null;
            }
            return returnVal;
        }

        /// <summary>
        /// Convert string to ushort with default value on error
        /// </summary>
        /// <param name="inp"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        public static ushort GetWithDefaultValue(string inp, ushort defValue)
        {
            ushort returnVal = defValue;
            // Convert.ToUInt16 returns 0 for a null string. Text that is not a number, or is
            // outside 0 to 65535, such as "70000", falls back to defValue.
            try { returnVal = Convert.ToUInt16(inp); } catch (Exception) { }
            return returnVal;
        }

        public static bool IsDictionaryKeyDefined(Dictionary<string, string> parameters, string key)
        {
            string localKey;
            var retVal = parameters.TryGetValue(key, out localKey);
            return retVal;
        }

        public static string GetWithDefaultValue(Dictionary<string, string> parameters, string key, string defaultVal)
        {
            string localKey;
            var retVal = parameters.TryGetValue(key, out localKey);
            if (retVal) return localKey;
            return defaultVal;
        }

        public static bool GetBoolWithDefaultValue(Dictionary<string, string> parameters, string key, bool defaultVal)
        {
            string localKey;
            var retVal = parameters.TryGetValue(key, out localKey);
            // The key's presence decides: the stored text is handed to FlexParseBoolean, and
            // defaultVal is used only when the key is missing.
            if (retVal) { return TypeConverter.FlexParseBoolean(localKey); }
            return defaultVal;
        }

        public static int GetIntWithDefaultValue(Dictionary<string, string> parameters, string strKey, int defaultValue)
        {
            int returnValue = defaultValue;
            string settingValue;
            var retVal = parameters.TryGetValue(strKey, out settingValue);
            if (retVal)
            {
                // The value is trimmed before parsing. The out argument overwrites returnValue
                // with whatever TryParseInt assigns, so defaultValue is kept unchanged only when
                // the key is missing.
                TypeConverter.TryParseInt(settingValue.Trim(), out returnValue);
            }
            return returnValue;
        }

        public static string GetRequiredKey(Dictionary<string, string> parameters, string key)
        {
            string localKey;
            var retVal = parameters.TryGetValue(key, out localKey);
            // The only accessor here that fails on a missing key, with a plain Exception naming
            // the key.
            if (retVal == false) throw new Exception("Keyword '" + key + "' was not found in the dictionary.");
            return localKey;
        }
        #endregion

        #region PrivateNonObject_Flags
        /// <summary>
        /// Settings are stored in NameValueCollection (nvc)
        /// </summary>
        private NameValueCollection settingsNvc = null;
        /// <summary>
        /// Source location of every setting
        /// </summary>
        private NameValueCollection settingsLocationsNvc = null;
        /// <summary>
        /// Settings supplied in memory
        /// </summary>
        private NameValueCollection settingsRuntimeNvc = null;

        private string orignameoffirst = string.Empty;
        /// <summary>
        /// Name of the last file passed to the file loader, or the RAM marker. The redirect and
        /// chaining loops compare against it to stop when a source points back at itself.
        /// </summary>
        private string lastProcessedLocation = string.Empty;

        /// <summary>
        /// Parallel stacks filled by CheckNextSettingOrigin: settings of each chained source, and
        /// their source locations at the same index. Consumed in order by the merge in
        /// LoadSettingsFinal.
        /// </summary>
        private List<NameValueCollection> sysel_data_next_option_stack = new List<NameValueCollection>(_iFlexSettingsLookupDepth);
        private List<NameValueCollection> settings_location_next_option_stack = new List<NameValueCollection>(_iFlexSettingsLookupDepth);
        #endregion

        /// <summary>
        /// Names used when parsing XML: the section element, and the child attributes holding each
        /// key and value. It is shared with recursive parent-file loads.
        /// </summary>
        public class SettingsXMLStruct
        {
            public string section;
            public string keyName;
            public string valueName;
            /// <summary>
            /// All three names come from the library's standard definitions.
            /// </summary>
            public SettingsXMLStruct()
            {
                section = Definitions.stSection;
                keyName = Definitions.stKeyname;
                valueName = Definitions.stValueName;
            }
            public SettingsXMLStruct(string sec, string k, string v)
            {
                section = sec;
                keyName = k;
                valueName = v;
            }
            /// <summary>
            /// Overrides only the section name and keeps the standard key and value attribute
            /// names.
            /// </summary>
            public SettingsXMLStruct(string sec)
            {
                section = sec;
                keyName = Definitions.stKeyname;
                valueName = Definitions.stValueName;
            }
        }
    }
}
