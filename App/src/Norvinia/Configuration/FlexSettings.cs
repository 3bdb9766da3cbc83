using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.Specialized;
using System.Configuration;
using System.Xml;
using System.Net;
using System.IO;

using Norvinia.Conversions;

namespace Norvinia.Configuration
{
    public class FlexSettings
    {
        private bool _helpRequested = false;
        public bool WasHelpRequested()
        {
            return _helpRequested;
        }
        
        private bool _versionRequested = false;
        public bool WasVersionRequested()
        {
            return _versionRequested;
        }

        #region constructors

        string _cfgOverrideDefaultConfigName = "";
        public string OverrideConfigFile
        {
            set
            {
                _cfgOverrideDefaultConfigName = value;
            }
            get
            {
                return _cfgOverrideDefaultConfigName;
            }
        }

        private bool _takeFirstOccurrence = true;
        public bool TakeFirstOccurrence
        {
            get
            {
                return _takeFirstOccurrence;
            }
            set
            {
                if (value != _takeFirstOccurrence)
                {
                    _takeFirstOccurrence = value;
                    _isSettingsReadDone = false;
                }
            }
        }

        public class SettingsXMLStruct
        {
            public string section;
            public string keyName;
            public string valueName;
            public SettingsXMLStruct()
            {
                section = APPSETTINGS_SECTION_NAME;
                keyName = "key";
                valueName = "value";
            }
            public SettingsXMLStruct(string sec, string k, string v)
            {
                section = sec;
                keyName = k;
                valueName = v;
            }
            public SettingsXMLStruct(string sec)
            {
                section = sec;
                keyName = "key";
                valueName = "value";
            }
        }
        
        SettingsXMLStruct _settingsDescription = new SettingsXMLStruct();
        public SettingsXMLStruct SectionDescription
        {
            set
            {
                _settingsDescription = value;
                _isSettingsReadDone = false;
            }
            get
            {
                return _settingsDescription;
            }
        }

        /// <summary>
        /// Copy of all currently loaded settings
        /// </summary>
        public NameValueCollection SettingCollection
        {
            get
            {
                NameValueCollection copy = new NameValueCollection();
                if (_settingsCollection != null)
                {
                    copy.Add(_settingsCollection);
                }
                return copy;
            }
        }

        /// <summary>
        /// Copy of the locations each loaded setting came from
        /// </summary>
        public NameValueCollection SettingLocationCollection
        {
            get
            {
                NameValueCollection copy = new NameValueCollection();
                if (_settingsLocations != null)
                {
                    copy.Add(_settingsLocations);
                }
                return copy;
            }
        }
        

        public FlexSettings()
		{
        }
        public FlexSettings(string customConfigFile)
		{
            _cfgOverrideDefaultConfigName = customConfigFile;
        }
        public FlexSettings(bool loadImmediately)
		{
            if (loadImmediately)
            {
                SetFirstNvcFromFileSystem(string.Empty);
            }
		}
        #endregion
        #region manual and customized source setup  methods
        private NameValueCollection _firstCollection = null;

        /// <summary>
        /// Here user can pass a collection of keywords and values directly
        /// as a first layer to look for a settings
        /// Usually it can be collection of values filled from command line
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="takeFirstOccurence"></param>
        
        public void SetFirstNvc(NameValueCollection settings, SettingsXMLStruct settingsDescr, bool takeFirstOccurrence)
        {
            _takeFirstOccurrence = takeFirstOccurrence;
            _settingsDescription = settingsDescr;
            _congfigLocation = ConfigLocation.NVC;
            _firstCollection = settings;
            _settingsLocations = new NameValueCollection();
            foreach (string key in settings.AllKeys)
            {
                if (key == "help") _helpRequested = true;
                if (key == "version") _versionRequested = true;
                _settingsLocations.Add(key, "CLI");
            }
            ReadSettings();
        }

        public void SetFirstNvc(NameValueCollection settings, bool takeFirstOccurrence)
        {
            SetFirstNvc(settings, _settingsDescription, takeFirstOccurrence);
        }

        public void SetFirstNvc(NameValueCollection settings, SettingsXMLStruct settingsDescr)
        {
            SetFirstNvc(settings, settingsDescr, _takeFirstOccurrence);
        }

        public void SetFirstNvc(NameValueCollection settings)
        {
            SetFirstNvc(settings, _settingsDescription, _takeFirstOccurrence);
        }

        /// <summary>
        /// It's possible to set any any local filename as a 'main' file to get the settings from if there is no file set in command line
        /// </summary>
        /// <param name="pathToConfigFile"></param>
        /// <param name="settingsDescr"></param>

        public void SetFirstNvcFromFileSystem(string pathToConfigFile, SettingsXMLStruct settingsDescr,
            bool takeFirstOccurrence)
        {
            _takeFirstOccurrence = takeFirstOccurrence;
            _settingsDescription = settingsDescr;
            _fileConfigLocation = pathToConfigFile;
            _congfigLocation = ConfigLocation.Local;
            _firstCollection = LoadSettingsFromFile(settingsDescr, pathToConfigFile, out _settingsLocations);
            ReadSettings();
        }

        public void SetFirstNvcFromFileSystem(string pathToConfigFile, bool takeFirstOccurrence)
        {
            SetFirstNvcFromFileSystem(pathToConfigFile, _settingsDescription, takeFirstOccurrence);
        }

        public void SetFirstNvcFromFileSystem(string pathToConfigFile, SettingsXMLStruct settingsDescr)
        {
            SetFirstNvcFromFileSystem(pathToConfigFile, settingsDescr, _takeFirstOccurrence);
        }

        public void SetFirstNvcFromFileSystem(string pathToConfigFile)
        {
            SetFirstNvcFromFileSystem(pathToConfigFile, _settingsDescription, _takeFirstOccurrence);
        }
        
        /// <summary>
        /// It's possible to set any web location (http://...) to a specific config file
        /// as a 'main' source of settings to get
        /// </summary>
        /// <param name="urlToWebConfig"></param>
        /// <param name="settingsDescr"></param>
        public void SetFirstNvcFromWebLocation(string urlToWebConfig, SettingsXMLStruct settingsDescr,
            bool takeFirstOccurrence)
        {
            _takeFirstOccurrence = takeFirstOccurrence;
            _settingsDescription = settingsDescr;
            _webConfigLocation = urlToWebConfig;
            _congfigLocation = ConfigLocation.Web;
            _firstCollection = LoadSettingsFromWeb(settingsDescr, urlToWebConfig, out _settingsLocations);
            ReadSettings();
        }

        public void SetFirstNvcFromWebLocation(string urlToWebConfig, SettingsXMLStruct settingsDescr)
        {
            SetFirstNvcFromWebLocation(urlToWebConfig, settingsDescr, _takeFirstOccurrence);
        }

        public void SetFirstNvcFromWebLocation(string urlToWebConfig, bool takeFirstOccurrence)
        {
            SetFirstNvcFromWebLocation(urlToWebConfig, _settingsDescription, takeFirstOccurrence);
        }

        public void SetFirstNvcFromWebLocation(string urlToWebConfig)
        {
            SetFirstNvcFromWebLocation(urlToWebConfig, _settingsDescription, _takeFirstOccurrence);
        }

		#endregion

		#region public methods

        public bool IsSettingDefined(string strKey)
        {
            if (_isSettingsReadDone == false)
            {
                RefreshSettings();
            }
            if ((_settingsCollection != null) && (_settingsCollection[strKey] != null))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Implementation of general text escape protocl - there are some variations of such spec itself around, this one is another
        /// of these and is implemented with somewhat practical/pragmatific point of view
        /// </summary>
        /// <param name="settingData"></param>
        /// <returns></returns>
        public static string CommonEscapes(string settingData)
        {
            settingData = settingData.Replace("{!sp!}", " ");
            settingData = settingData.Replace("{!spc!}", " ");
            settingData = settingData.Replace("{!space!}", " ");

            settingData = settingData.Replace("{!q!}", "\"");
            settingData = settingData.Replace("{!quot!}", "\"");
            settingData = settingData.Replace("{!quote!}", "\"");

            settingData = settingData.Replace("{!sq!}", "'");
            settingData = settingData.Replace("{!squot!}", "'");
            settingData = settingData.Replace("{!squote!}", "'");

            settingData = settingData.Replace("{!fws!}", "/");
            settingData = settingData.Replace("{!bws!}", @"\");

            settingData = settingData.Replace("{!and!}", "&");
            settingData = settingData.Replace("{!amp!}", "&");

            settingData = settingData.Replace("{!or!}", "|");
            settingData = settingData.Replace("{!equ!}", "=");

            settingData = settingData.Replace("{!cr!}", "\r");
            settingData = settingData.Replace("{!lf!}", "\n");
            settingData = settingData.Replace("{!crlf!}", "\r\n");
            settingData = settingData.Replace("{!br!}", "<br>");

            settingData = settingData.Replace("{!b0!}", "<b>");
            settingData = settingData.Replace("{!b1!}", "</b>");

            settingData = settingData.Replace("{les}", "<");
            settingData = settingData.Replace("{!les!}", "<");
            settingData = settingData.Replace("{!less!}", "<");
            settingData = settingData.Replace("{!lt!}", "<");

            settingData = settingData.Replace("{!gt!}", ">");
            settingData = settingData.Replace("{!grt!}", ">");
            settingData = settingData.Replace("{grt}", ">");
            settingData = settingData.Replace("{!greater!}", ">");

            settingData = settingData.Replace("{(", "<");
            settingData = settingData.Replace("(}", ">");

            try
            {
                string basePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                string cpPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles);
                string prfPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                settingData = settingData.Replace("%COMMONPROGRAMFILES%", cpPath);
                settingData = settingData.Replace("#COMMONPROGRAMFILES#", cpPath);
                settingData = settingData.Replace("%PROGRAMDATA%", basePath);
                settingData = settingData.Replace("#PROGRAMDATA#", basePath);
                settingData = settingData.Replace("%PROGRAMFILES%", prfPath);
                settingData = settingData.Replace("#PROGRAMFILES#", prfPath);
            }
            catch (Exception e)
            {
            }
            try
            {
                string userPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                settingData = settingData.Replace("%APPDATA%", userPath);
            }
            catch (Exception e)
            {
            }


            return settingData;
        }

        /// <summary>
        /// This method is not to change values permanently by any means, unless some 
        /// magic resource file saving mechanism is provided.
        /// Method is purely for internal purposes, if someone wants to change settings ony temporarily
        /// </summary>
        /// <param name="strKey"></param>
        /// <param name="strValue"></param>

        public bool SetSettingInRAM(string strKey, string strValue)
        {
            if (_settingsCollection != null)
            {
                if (strKey == "help")
                {
                    if (strValue.ToLower() == "true")
                    {
                        _helpRequested = true;
                    }
                }

                if (strKey == "version")
                {
                    if (strValue.ToLower() == "true")
                    {
                        _versionRequested = true;
                    }
                }

                if (!IsSettingDefined(strKey))
                    _settingsCollection.Add(strKey, strValue);
                else
                    _settingsCollection[strKey] = strValue;

                return true;
            }

            return false;
        }
		/// <summary>
		/// Reads the generic setting from: 1) commandline 2) local_file, 3) web_url. 
        /// In that order.
        /// Actually web url is given for a location of main config file with a configured set of local files addresses
        /// This service reads main 
        /// 
        /// Usage:
        /// int iTimeOut = GetSetting("ServiceWait",15);  --> there must be ServiceWait=<no.seconds> (static value e.g 10..)
        /// </summary>
        /// <param name="strKeyIn">Generic key</param>
        /// <param name="strDefaultValue">Returned value if not value not found</param>
        /// <returns>The int setting as a int.</returns>
		public string GetSetting(string strKeyIn, string strDefaultValue)
		{
            string strKey = strKeyIn;
            if (_isSettingsReadDone == false)
            {
                RefreshSettings();
            }

            if (strKey.IndexOf("|") >= 0)
            {
                // has alternative keys from which we may select one - "ServiceWait|SW" is same as "ServiceWait"
                // BUT also same as "SW" so user can complete settings with both strings and one is taken whichever first appears
                // whatever is first found - it succeeds
                bool _success = false;
                string[] _keys = strKey.Split('|');
                for (int i = 0; (i < _keys.Length) && (_success == false); i++)
                {
                    // check all alt. versions until found
                    if ((IsSettingDefined(_keys[i])) && (_success == false))
                    {
                        _success = true;
                        strKey = _keys[i];
                    }
                }
                if (!_success)
                {
                    // none found - pick first for analysis
                    strKeyIn = _keys[0];
                }
            }
            string strResult = strDefaultValue;
            if (_settingsCollection != null)
            {
                string _key = _settingsCollection[strKey];
                if (_key != null)
                {
                    strResult = CommonEscapes(_key);
                }
            }
            else
            {
                strResult = CommonEscapes(strDefaultValue);
            }
            return strResult;
		}

        /// <summary>
        /// Reads the setting without any defaults - in case the settings hasn't existed then
        /// 'null' is returned - as opposite to empty string
        /// </summary>
        /// <param name="strKey"></param>
        /// <returns></returns>
        public string GetSettingNoDefault(string strKey)
        {
            if (IsSettingDefined(strKey) == false)
            {
                return null;
            }
            else
                return GetSetting(strKey, string.Empty);
        }

        /// <summary>
        /// Returns full list of defined setting of that instance
        /// Can be used on those cases when directives are user configurable
        /// and there can be e.g multiple filters...
        /// </summary>
        /// <returns></returns>
        public List<string> GetKeywordList()
        {
            List<string> keywordList = new List<string>();
            if (_isSettingsReadDone == false)
            {
                RefreshSettings();
            }
            if (_settingsCollection != null)
            {
                foreach (string key in _settingsCollection)
                {
                    keywordList.Add(key);
                }
            }
            return keywordList;
        }

        /// <summary>
        /// Reads the general setting from commandline or configuration file
        /// Usage:
        /// bool bAutostart = GetBooleanSetting("AutoRun",false);   --> there must be AutoRun=True | true | t | 1
        /// </summary>
        /// <param name="strKey">Generic key</param>
        /// <param name="defaultValue">Returned value if not value not found</param>
        /// <returns>The bool setting as a bool.</returns>
        public bool GetBooleanSetting(string strKey, bool defaultValue)
        {
            bool _output = defaultValue;
            string _setting = GetSetting(strKey, defaultValue.ToString());
            if (TypeConverter.TryParseBoolean(_setting, out _output))
            {
                return _output;
			}
			else
			{
				return defaultValue;
			}
        }

        /// <summary>
        /// If is true then defvalue is resultevalue, if not then newValue is resultevalue
        /// </summary>
        /// <param name="strKey"></param>
        /// <param name="defValue"></param>
        /// <param name="newValue"></param>
        /// <returns></returns>
        public string IfTrueSet(string strKey, string defValue, string newValue)
        {
            bool causeChange = GetBooleanSetting(strKey, false);
            if (!causeChange)
            {
                return defValue;
            }
            else
                return newValue;
        }



        /// <summary>
        /// Reads the general setting from commandline or configuration file
		/// Usage:
		/// int iTimeOut = GetIntSetting("ServiceWait",15);  --> there must be ServiceWait=no.seconds
        /// </summary>
        /// <param name="strKey">Generic key</param>
        /// <param name="defaultValue">Returned value if not value not found</param>
        /// <returns>The int setting as a int.</returns>
		public int GetIntSetting(string strKey, int defaultValue)
		{
            int _output = defaultValue;
            string _setting = GetSetting(strKey, defaultValue.ToString());
            if (TypeConverter.TryParseInt(_setting, out _output))
            {
                return _output;
			}
			else
			{
				return defaultValue;
			}
		}

        
        /// <summary>
        /// Check from what location the setting came from - is it from command line, local
        /// config file or from the web
        /// Can be used in cases where additional protection should be added
        /// against bad config (e.g contains SSL passwords and is publicly readable configfile)
        /// </summary>
        /// <returns></returns>
        public string GetSettingLocation(string strKey)
        {
            if (_isSettingsReadDone == false)
            {
                RefreshSettings();
            }
            string _loc = "";

            try
            {
                _loc = _settingsLocations[strKey];
            }
            catch (Exception)
            {
            }

            return _loc;
        }
        #endregion
        /// <summary>
        /// Refresh config file settings
        /// </summary>
        public void RefreshSettings()
        {
            switch (_congfigLocation)
            {
                case ConfigLocation.Local:
                    SetFirstNvcFromFileSystem(_fileConfigLocation);
                    break;
                case ConfigLocation.Web:
                    SetFirstNvcFromWebLocation(_webConfigLocation);
                    break;
                case ConfigLocation.NVC:
                    ReadSettings();
                    break;
            }                       
        }
        #region private
        const string APPSETTINGS_SECTION_NAME = "appSettings";

        bool _isSettingsReadDone = false;
        const string REDIRECT_SETTING_NAME = "__FlexSettingsRedirect";
        const string NEXT_LOCATION_SETTING_NAME = "__FlexSettingsNextLocation";
        const string TAKE_FIRST_SETTING_NAME = "__FlexSettingsTakeFirstOccurrence";
        const int MAX_DEPTH_OF_REDIRECTION = 3;

        string _fileConfigLocation = string.Empty;
        string _webConfigLocation = string.Empty;
        ConfigLocation _congfigLocation = ConfigLocation.Local;
        string _currentLocation = string.Empty;

        List<NameValueCollection> _listOfNextSettings = new List<NameValueCollection>(MAX_DEPTH_OF_REDIRECTION);
        List <NameValueCollection> _listOfNextLocations = new List<NameValueCollection>(MAX_DEPTH_OF_REDIRECTION);

        NameValueCollection _settingsCollection = null;
        NameValueCollection _settingsLocations = null;
        private enum ConfigLocation { NVC, Local, Web }

        private void ReadSettings()
        {
            _listOfNextSettings.Clear();
            _listOfNextLocations.Clear();
            _settingsCollection = ProcessRedirectSettings(_firstCollection, ref _settingsLocations);
            if (_settingsCollection != null)
            {
                CheckForTakeFirstKey(ref _settingsCollection);
                string nextLocationLocal = string.Empty;
                // check if next document needed. If yes - then traverse all docs
                if (!String.IsNullOrEmpty(_settingsCollection[NEXT_LOCATION_SETTING_NAME]))
                {
                    nextLocationLocal = _settingsCollection[NEXT_LOCATION_SETTING_NAME];
                    _settingsCollection.Remove(NEXT_LOCATION_SETTING_NAME);

                    ProcessNextSettings(nextLocationLocal);
                }
                else if (_congfigLocation == ConfigLocation.NVC)
                {
                    // command line - we need to create a 'nextLocation' to fetch rest of parameters
                    _currentLocation = "CLI";
                    ProcessNextSettings(nextLocationLocal);
                }
                // concatenate this doc with all the docs next from this settings collection
                int depth = 0;
                foreach (NameValueCollection nvc in _listOfNextSettings)
                {
                    foreach (string key in nvc.AllKeys)
                    {
                        if (_settingsCollection[key] == null)
                        {
                            _settingsCollection.Add(key, nvc[key]);
                            _settingsLocations.Add(key, _listOfNextLocations[depth][key]);
                        }
                        else 
                        {
                            if (!_takeFirstOccurrence)
                            {
                                // replace, overdrive
                                _settingsCollection.Set(key, nvc[key]);
                                _settingsLocations.Set(key, _listOfNextLocations[depth][key]);
                            }
                        }
                    }
                    depth++;
                }
            }
            _isSettingsReadDone = true;
        }

        private static bool isUrl(string str)
        {
            bool _itsUrl= false;
            if (str.StartsWith("http"))
            {
                _itsUrl = true;
            }
            return _itsUrl;
        }

        /// <summary>
        /// Here more complex behaviour is implemented - if this document contains ".redirect" value
        /// instead of fetching values from this document - a vall is rerouted to another location (file or url)
        /// 
        /// more over, it can be a chain of redirects - but in case there is a loop - it defiantly becomes an 'infinitive loop'
        /// and the way it is resoholved is that there must be some arbitrary 'depth' - so the chain will be resolved after 
        /// limited ammount of iterations
        /// </summary>
        /// <param name="initialNVC"></param>
        /// <returns></returns>
        private NameValueCollection ProcessRedirectSettings(NameValueCollection initialNVC, ref NameValueCollection locations)
        {
            
            NameValueCollection returned = null;
            if (initialNVC != null)
            {
                returned = new NameValueCollection(initialNVC);
                int depth = MAX_DEPTH_OF_REDIRECTION;
                string redirectLocation = string.Empty;
                while ((returned != null)&&(!String.IsNullOrEmpty(returned[REDIRECT_SETTING_NAME]))&&(depth>0))
                {
                    depth--;
                    redirectLocation = returned[REDIRECT_SETTING_NAME];
                    if (string.Compare(redirectLocation, _currentLocation) != 0)
                    {
                        if (isUrl(redirectLocation))
                        {
                            returned = LoadSettingsFromWeb(_settingsDescription, redirectLocation, out locations);
                        }
                        else
                        {
                            returned = LoadSettingsFromFile(_settingsDescription, redirectLocation, out locations);
                        }
                    }
                    else
                    {   
                        // it's somewhere define though - we have to remove that line to get further on!
                        returned.Remove(REDIRECT_SETTING_NAME);
                    }
                }
            }
            return returned;
        }

        private void ProcessNextSettings(string linkToNext)
        {
            NameValueCollection nvc = new NameValueCollection();
            int depth = MAX_DEPTH_OF_REDIRECTION;
            while ((depth>0)&&(linkToNext != null)&&(string.Compare(linkToNext, _currentLocation) != 0))
            {
                depth --;
                NameValueCollection localLocations;
                if (isUrl(linkToNext))
                {
                    nvc = LoadSettingsFromWeb(_settingsDescription, linkToNext, out localLocations);
                }
                else
                {
                    nvc = LoadSettingsFromFile(_settingsDescription, linkToNext, out localLocations);
                }

                if (nvc != null)
                {
                    nvc = ProcessRedirectSettings(nvc, ref localLocations);
                    if ((nvc != null)&&(!string.IsNullOrEmpty(nvc[NEXT_LOCATION_SETTING_NAME])))
                    {
                        linkToNext = nvc[NEXT_LOCATION_SETTING_NAME];
                        nvc.Remove(NEXT_LOCATION_SETTING_NAME);
                    }
                    else
                    {
                        linkToNext = null;
                    }
                    CheckForTakeFirstKey(ref nvc);
                    _listOfNextSettings.Add(nvc);
                    _listOfNextLocations.Add(localLocations);
                }
                else
                {
                    linkToNext = null;
                }
            }
        }

        private void CheckForTakeFirstKey(ref NameValueCollection nvc)
        {
            bool resultTakeFirst = _takeFirstOccurrence;
            try
            {
                if (!String.IsNullOrEmpty(nvc[TAKE_FIRST_SETTING_NAME]))
                {
                    resultTakeFirst = Convert.ToBoolean(nvc[TAKE_FIRST_SETTING_NAME]);
                    if (resultTakeFirst != _takeFirstOccurrence)
                    {
                        _takeFirstOccurrence = resultTakeFirst;
                    }
                    nvc.Remove(TAKE_FIRST_SETTING_NAME);
                }
            }
            catch (Exception)
            {
            }

        }

        private NameValueCollection LoadSettingsFromWeb(SettingsXMLStruct settingsDescr, string webConfigLocation, out NameValueCollection locations)
        {
            NameValueCollection settings = null;
            locations = null;

            _currentLocation = webConfigLocation;
			
			if (!String.IsNullOrEmpty(webConfigLocation))
			{
                string webpage = GetWebPageAsString(webConfigLocation);

                if (!String.IsNullOrEmpty(webpage))
                {
					try
					{
						XmlDocument doc = new XmlDocument();
						doc.XmlResolver = null;
						doc.LoadXml(webpage);
                        settings = GetSettingsFromXML(doc, settingsDescr);
                        locations = new NameValueCollection();
                        foreach (string key in settings.AllKeys)
                        {
                            locations.Add(key, webConfigLocation);   
                        }
                        
                    }
					catch (Exception e)
					{
                        settings = null;
                        locations = null;
					}
				}
			}
            return settings;
        }

        /// <summary>
        /// This is fetching settings from address in 'first' config file - if one is defined
        /// e.g in commandline. If not- then it's a .exe -> .exe.config - so the file name is same with 
        /// extension .config
        /// 
        /// E.g 
        /// c:\inetsrv\svcon\Distributioner.exe
        /// c:\inetsrv\svcon\Distributioner.exe.config (if unspecified the settings are picked from here)
        /// </summary>
        /// <param name="settingsDescr"></param>
        /// <param name="configFileName"></param>
        /// <returns></returns>
        private NameValueCollection LoadSettingsFromFile(SettingsXMLStruct settingsDescr, string configFileName, out NameValueCollection locations)
        {
            NameValueCollection settings = null;
            locations = null;
            _currentLocation = configFileName;
            bool _isEmpty = false;

            _isEmpty = String.IsNullOrEmpty(configFileName);

            if (_isEmpty && !String.IsNullOrEmpty(_cfgOverrideDefaultConfigName))
            {
                _isEmpty = false;
                configFileName = _cfgOverrideDefaultConfigName;
            }

            if (_isEmpty)
            {
                // fetch default directory - first check class library configuration (from bin dir) then act based on that
                string friendlyAsmName = AppDomain.CurrentDomain.FriendlyName;

                string strLocation = Norvinia.IO.File.GetAsmDirectoryName();
                settings = LoadSettingsFromFile(settingsDescr, Path.Combine(strLocation, friendlyAsmName + ".config"), out locations);
            }
            else
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    if (File.Exists(configFileName))
                    {
                        doc.Load(configFileName);
                        settings = GetSettingsFromXML(doc, settingsDescr);
                        locations = new NameValueCollection();
                        foreach (string key in settings.AllKeys)
                        {
                            locations.Add(key, configFileName);
                        }
                    }
                }
                catch (Exception e)
                {
                    settings = null;
                    locations = null;
                }
            }

            return settings;

        }

        /// <summary>
        /// Iterative setting retrieve - this is used also for fetching setting from commandline
        /// from distributed plurality of separate (target level config files). Sources can be
        /// + local conf file
        /// + web conf file
        /// + NameValueCollection cli - commandline!
        /// </summary>
        /// <param name="xmlDoc"></param>
        ///     

        static NameValueCollection GetSettingsFromXML(XmlDocument xmlDoc, SettingsXMLStruct settingsDescr)
        {
            NameValueCollection s = new NameValueCollection();

            try
            {
                XmlNode setXmlNode = xmlDoc.SelectSingleNode("//" + settingsDescr.section);
                XmlAttribute locationConfigFile = (XmlAttribute)setXmlNode.Attributes.RemoveNamedItem("file");
                NameValueCollection secondaryS = null;
                string cf;

                // check for "file=". In such a case the settings must be ALSO be 
                // in that named file in config file's node - which is not root node, but 
                // top xml application settings node

                if (locationConfigFile != null)
                {
                    if (locationConfigFile.Value != null)
                    {
                        if (locationConfigFile.Value.Length > 0)
                        {
                            cf = locationConfigFile.Value;
                            XmlDocument locXDoc = new XmlDocument();
                            locXDoc.XmlResolver = null;
                            try
                            {
                                locXDoc.Load(cf);
                                secondaryS = GetSettingsFromXML(locXDoc, settingsDescr);
                                if (secondaryS != null)
                                {
                                    s.Add(secondaryS);
                                }
                            }
                            catch (Exception e)
                            {
                                // no need to consider other tricks. It tried to read file and it wasn't there...
                                // at least BASIC info is wanted (by user) somewhere - so unless that search is done first..
                                // so search breaks io this location and no other clues are sought!
                                Console.WriteLine(e.Message);
                            }
                        }
                    }
                }

                XmlNodeList listOfSettingNodes = xmlDoc.GetElementsByTagName(settingsDescr.section);
                // In this iteration round, each 'appSettings' section gathered from config 
                // Users gear distance kay / kay value options with "add" tag necessarily, 
                // options in seciton under the "account" tag is usual philopsophy - but due
                // to generic reasons also <setTag key="" val="" /> representation is acceptable now
                foreach (XmlNode XNode1 in listOfSettingNodes)
                {
                    foreach (XmlNode xNode in XNode1.ChildNodes)
                    {
                        if ((xNode.Attributes != null)
                            && (xNode.Attributes[settingsDescr.keyName] != null)
                            && (xNode.Attributes[settingsDescr.valueName] != null))
                        {
                            s.Add(
                                xNode.Attributes[settingsDescr.keyName].Value,
                                xNode.Attributes[settingsDescr.valueName].Value
                                );
                        }
                    }

                }
                XmlAttributeCollection attributes = setXmlNode.Attributes;
                foreach (XmlAttribute attr in attributes)
                {
                     s.Add(attr.Name, attr.Value);
                }
            }
            catch (Exception)
            {
                s = null;
            }

            return s;
        }
        #endregion
        #region static tools



        /// <summary>
        /// Retrieve contents of web page
        /// </summary>
        /// <param name="url">Url of web page to IP</param>
        /// <returns>Contents of web page</returns>
        static private string GetWebPageAsString(string url)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
				req.Timeout = 15000;
                HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                Stream s = res.GetResponseStream();
                StreamReader sr = new StreamReader(s, Encoding.ASCII);
                return sr.ReadToEnd();
            }
            catch (Exception)
            {
                return string.Empty ;
            }
        }

        public static ushort GetWithDefaultValue(string inp, ushort defValue)
        {

            ushort ret = defValue;
            try
            {
                ret = Convert.ToUInt16(inp);
            }
            catch (Exception)
            {
            }

            return ret;
        }
        /// <summary>
        /// Check if key is defined in the dictionary
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static bool IsDictionaryKeyDefined(Dictionary<string, string> parameters, string key)
        {
            string retval;
            bool rc = parameters.TryGetValue(key, out retval);
            return rc;
        }

        /// <summary>
        /// GEt dictionary settings wirth optional default value
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="key"></param>
        /// <param name="defaultVal"></param>
        /// <returns></returns>
        public static string GetWithDefaultValue(Dictionary<string, string> parameters, string key, string defaultVal)
        {
            
            string retval;
            bool rc = parameters.TryGetValue(key, out retval);
            if (rc == false)
            {
                return defaultVal;
            }
            else
                return retval;
        }

        /// <summary>
        /// GEt dictionary settings wirth optional default value
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="key"></param>
        /// <param name="defaultVal"></param>
        /// <returns></returns>
        public static bool GetBoolWithDefaultValue(Dictionary<string, string> parameters, string key, bool defaultVal)
        {
            string retval;
            bool rc = parameters.TryGetValue(key, out retval);
            if (rc)
            {
                return Norvinia.Conversions.TypeConverter.FlexParseBoolean(retval);
            }
            return defaultVal;
        }

        /// <summary>
        /// Reads the general setting from commandline or configuration file
        /// Usage:
        /// int iTimeOut = GetIntSetting("ServiceWait",15);  --> there must be ServiceWait=no.seconds
        /// </summary>
        /// <param name="strKey">Generic key</param>
        /// <param name="defaultValue">Returned value if not value not found</param>
        /// <returns>The int setting as a int.</returns>
        public static int GetIntWithDefaultValue(Dictionary<string, string> parameters, string strKey, int defaultValue)
        {
            int result = defaultValue;
            string strParam;
            bool setValue = parameters.TryGetValue(strKey, out strParam);
            if (setValue)
            {
                Norvinia.Conversions.TypeConverter.TryParseInt(strParam.Trim(), out result);
            }
            return result;
        }

        /// <summary>
        /// Quick way hack for most used case: if the settings are mandatory - then at least it should have a descriptive error - e.g not
        /// just 'key not found'... but e.g 'config file parameter ('service_name') is missing'
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetRequiredKey(Dictionary<string, string> parameters, string key)
        {
            string strParam;
            bool setValue = parameters.TryGetValue(key, out strParam);
            if (setValue==false)
            {
                throw new Exception("FlxSettings: Required parameter missing ('"+key+"')");
            }
            return strParam;
        }



        #endregion
    }
}
