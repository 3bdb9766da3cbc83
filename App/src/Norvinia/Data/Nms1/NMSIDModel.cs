/*
 * Holds the catalog of known value ids and the data loaded with it. NMSIDModel maps each
 * NMSValueID to an NMSIDInfoDesc describing its parameter type, access and description. Ids whose
 * values come from a fixed set also carry an NMSStaticChoises table. The model also keeps a list
 * of NMSError entries and an NMSFileInfo with a version and two parsed dates. Lookups go through
 * tryGetId, which returns null for unknown ids, or getId, which throws.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace Norvinia.Data.Nms1
{  
    #region NMSError
    public class NMSError
    {
        string _errorDescription;
        int _errorCode;

        public string Description
        {
            get { return _errorDescription; }
        }

        public int ErrorValue
        {
            get { return _errorCode; }
        }

        public NMSError( int errorValue, string errorDesc )
        {
            _errorDescription = errorDesc;
            _errorCode = errorValue;
        }
    }
    #endregion NMSError

    #region NMSIDInfoDesc

    /// <summary>
    /// A read-only description of one value id, set once in the constructor.
    /// </summary>
    public class NMSIDInfoDesc
    {
        public enum ValueMainType
        {
            DYNAMIC = 0x0,
            STATIC
        }

        NMSStaticChoises _choises;
        ValueMainType _valueType;
        NMSParameter.ParameterType _type;
        bool _readable;
        bool _writable;
        NMSValueID _nmsId;
        string _description;

        public NMSStaticChoises StaticChoises
        {
            get { return _choises; }
        }

        public ValueMainType ValueType
        {
            get { return _valueType; }
        }

        public NMSParameter.ParameterType Type
        {
            get { return _type; }
        }

        public bool Readable
        {
            get { return _readable; }
        }

        public bool Writable
        {
            get { return _writable; }
        }

        /// <summary>
        /// Exposes the id as its dotted string; NMSIDModel.addID converts it back to an NMSValueID
        /// for the dictionary key.
        /// </summary>
        public string NmsId
        {
            get { return _nmsId.ToDottedString(); }
        }

        public string Description
        {
            get { return _description; }
        }

        public NMSIDInfoDesc(NMSValueID id, NMSParameter.ParameterType type, ValueMainType vType, string description, bool readable,
            bool writable, NMSStaticChoises stachoises)
        {
            _nmsId = id;
            _readable = readable;
            _writable = writable;
            _type = type;
            _description = description;
            _valueType = vType;
            _choises = stachoises;
        }
    }
    #endregion NMSIDInfoDesc

    #region NMSStaticChoises

    /// <summary>
    /// Maps the encoded string of a raw value to its display text. Lookups by NMSParameterHexData
    /// go through EncodedString, so string keys must be in that same encoded form.
    /// </summary>
    public class NMSStaticChoises
    {
        Dictionary<string, string> _choiseContainer = new Dictionary<string, string>();

        public int Count
        {
            get { return _choiseContainer.Count; }
        }

        public Dictionary<string, string>.KeyCollection Keys
        {
            get { return _choiseContainer.Keys; }
        }

        public string[] Choises
        {
            get
            {
                List<string> p = new List<string>();
                p.AddRange(_choiseContainer.Values);
                return p.ToArray();
            }
        }

        public List<string> GetKeys()
        {
            List<string> keys = new List<string>(_choiseContainer.Keys);
            return keys;
        }


        /// <summary>
        /// A reverse lookup from display text to encoded key. An exact match wins, then a
        /// case-insensitive one, each returning the first hit in dictionary enumeration order. No
        /// match throws IndexOutOfRangeException.
        /// </summary>
        public string GetData(string description)
        {
            foreach (string key in _choiseContainer.Keys)
            {
                if (_choiseContainer[key] == description)
                {
                    return key;
                }
            }

            foreach (string key in _choiseContainer.Keys)
            {
                if (_choiseContainer[key].ToLower() == description.ToLower())
                {
                    return key;
                }
            }

            throw new System.IndexOutOfRangeException("description does not exists on choises");

        }
        /// <summary>
        /// Dictionary.Add throws ArgumentException when the same encoded value is added twice.
        /// </summary>
        public void addChoise(NMSParameterHexData ms, string desc)
        {
            _choiseContainer.Add(ms.EncodedString, desc);
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown key; hasValue can check first.
        /// </summary>
        public string getDescription(NMSParameterHexData key)
        {
            return _choiseContainer[key.EncodedString];
        }

        public string getDescription(string key)
        {
            return _choiseContainer[key];
        }

        public bool hasValue(NMSParameterHexData val)
        {
            return _choiseContainer.ContainsKey(val.EncodedString);
        }
    }
    #endregion NMSStaticChoises

    #region NMSFileInfo
    public class NMSFileInfo
    {
        /// <summary>
        /// The dots are unescaped, so any single character separates the day, month and four-digit
        /// year. One- or two-digit day and month are accepted.
        /// </summary>
        Regex dateMatch = new Regex("^(?<day>[0-9]?[0-9]).(?<month>[0-9]?[0-9]).(?<year>[0-9][0-9][0-9][0-9])$");

        string _version;
        DateTime _creation;
        DateTime _modification;

        public string Version { get { return _version; } }
        public DateTime CreationTime { get { return _creation; } }
        public DateTime ModifiedTime { get { return _modification; } }

        /// <summary>
        /// A string that does not match throws an Exception quoting the input. One that matches but
        /// names an impossible day or month, such as month 13, throws ArgumentOutOfRangeException
        /// from the DateTime constructor.
        /// </summary>
        DateTime getDate(string input)
        {
             Match match = dateMatch.Match(input);

             if (match.Success)
             {
                 return new DateTime(int.Parse(match.Groups["year"].Value),
                                     int.Parse(match.Groups["month"].Value),
                                     int.Parse(match.Groups["day"].Value));
             }
             throw new Exception("Given date was not in correct format. Input was : " + input);
        }

        public NMSFileInfo(string created, string modified, string version)
        {
            _creation = getDate(created);
            _modification = getDate(modified);
            _version = version;
        }

    }
    #endregion NMSFileInfo

    #region NMSIDModel
    public class NMSIDModel
    {
        /// <summary>
        /// A placeholder description with id 0, type NONE, neither readable nor writable and with
        /// no choices. It is returned by Unknown and never stored in _idList.
        /// </summary>
        NMSIDInfoDesc _unknownDesc = new NMSIDInfoDesc((NMSValueID)0, 
            NMSParameter.ParameterType.NONE, 
            NMSIDInfoDesc.ValueMainType.DYNAMIC, "Unknown value type.", false, false, null);

        List<NMSError> _errors = new List<NMSError>();
        Dictionary<NMSValueID, NMSIDInfoDesc> _idList = new Dictionary<NMSValueID,NMSIDInfoDesc>();
        NMSFileInfo _fileInfo;

        public NMSIDInfoDesc Unknown
        {
            get { return _unknownDesc; }
        }

        public NMSFileInfo FileInfo
        {
            get { return _fileInfo; }
            set { _fileInfo = value; }
        }

        /// <summary>
        /// Wraps the live list without copying, so errors added later show through a collection
        /// returned earlier.
        /// </summary>
        public ReadOnlyCollection<NMSError> Errors { get { return new ReadOnlyCollection<NMSError>(_errors); } }

        public void addError(int val, string desc)
        {
            _errors.Add(new NMSError(val, desc));
        }

        public Dictionary<NMSValueID, NMSIDInfoDesc>.ValueCollection NMSInfoDescriptions
        {
            get { return _idList.Values; }
        }

        /// <summary>
        /// Keys by the dotted id converted back to NMSValueID; a second entry for the same id makes
        /// Dictionary.Add throw ArgumentException.
        /// </summary>
        public void addID(NMSIDInfoDesc id)
        {
            _idList.Add((NMSValueID)id.NmsId, id);
        }

        public void addID(NMSValueID id, NMSParameter.ParameterType type, NMSIDInfoDesc.ValueMainType vType, string description, bool readable,
            bool writable, NMSStaticChoises ch)
        {
            _idList.Add(id, new NMSIDInfoDesc(id, type, vType, description, readable, writable, ch));
        }

        /// <summary>
        /// Returns null for a missing id, while getId throws KeyNotFoundException instead.
        /// </summary>
        public NMSIDInfoDesc tryGetId(NMSValueID key)
        {
            if (!_idList.ContainsKey(key))
            {
                return null;
            }
            return _idList[key];
        }

        /// <summary>
        /// The string is parsed into a new NMSValueID, so the lookup depends on NMSValueID's
        /// equality and hashing rather than on reference identity.
        /// </summary>
        public NMSIDInfoDesc tryGetId(string nmsIdString)
        {
            NMSValueID id = new NMSValueID(nmsIdString);

            if (!_idList.ContainsKey(id))   //id not found..
            {
                return null;
            }
            return _idList[id];
        }

        public NMSIDInfoDesc getId(NMSValueID key)
        {
            return _idList[key];
        }
    }
    #endregion NMSIDModel
}
