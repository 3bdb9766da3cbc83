using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Norvinia.Diagnostics;

namespace Norvinia.Data
{
    public static class Validation
    {        
        /// <summary>
        /// Return the base type of validation object.
        /// </summary>
        /// <param name="vld_obj"></param>
        /// <returns>'t' was returned in case details were not available.</returns>
        public static string GetVldObjBaseType(ValidationObj vld_obj)
        {
            string base_type = "t";     // t was default in original sat_stuff javascript code

            if (!string.IsNullOrEmpty(vld_obj.bt))
            {
                base_type = vld_obj.bt.ToLower();
            }
            return base_type;
        }

        /// <summary>
        /// Gets amount of choices in given validation string.
        /// </summary>
        /// <param name="vld_str">Validation string to parse.</param>
        /// <returns>Amount of choices.</returns>
        public static int GetChoiceCount(string vld_str)
        {
            ValidationObj vld_obj = new ValidationObj();
            if (!vld_obj.ParseFromJSON(vld_str))
            {
                return 0;   // no choices
            }
            return GetChoiceCount(vld_obj);
        }

        /// <summary>
        /// Gets amount os choices in given validation object.
        /// </summary>
        /// <param name="vld_obj">Validation obj to parse.</param>
        /// <returns>Amount of choices.</returns>
        public static int GetChoiceCount(ValidationObj vld_obj)
        {
            if (vld_obj.choices == null)
            {
                return 0;   // no choices
            }
            return vld_obj.choices.Count;            
        }

        /// <summary>
        /// Gets amount of allowed ranges in validation Obj (array length).
        /// </summary>
        /// <param name="vld_obj"></param>
        /// <returns></returns>
        public static int GetRangeCount(ValidationObj vld_obj)
        {
            if (vld_obj.ranges == null)
            {
                return 0;   // no choices
            }
            return vld_obj.ranges.Count;
        }

        /// <summary>
        /// Gets a choice name by value from Validation string.
        /// </summary>
        /// <param name="val">Value to look for.</param>
        /// <param name="vld_str">Validation string to parse.</param>
        /// <returns>Name of value</returns>
        public static string GetChoiceName(string val, string vld_str)
        {
            ValidationObj vld_obj = new ValidationObj();
            if (!vld_obj.ParseFromJSON(vld_str))
            {
                return string.Empty;   // no choices, or bad parsing or null input string
            }
            return GetChoiceNameByValue(val, vld_obj);
        }

        /// <summary>
        /// Gets a choice name by value (hashtable).
        /// </summary>
        /// <param name="val">Value to look for.</param>
        /// <param name="choices">Choice hashtable to parse.</param>
        /// <returns></returns>
        public static string GetChoiceName(string val, ValidationObj vld_obj)
        {
            return GetChoiceNameByValue(val, vld_obj);
        }
        
        /// <summary>
        /// Gets a choice name using value.
        /// </summary>
        /// <param name="val">Value to look for.</param>
        /// <param name="choices">Choice hashtable to parse.</param>
        /// <returns></returns>
        public static string GetChoiceNameByValue(string val, ValidationObj vld_obj)
        {
            string name = null;
            if (GetChoiceCount(vld_obj) > 0)
            {
                foreach (Choice kvp in vld_obj.choices)
                {
                    if (kvp.value == val)
                    {                        
                        return kvp.name;
                    }
                }
            }            
            return name;
        }

        /// <summary>
        /// Gets a choice value with name from Validation string.
        /// </summary>
        /// <param name="val">Value to look for.</param>
        /// <param name="vld_str">Validation string to parse.</param>
        /// <returns>Name of value</returns>
        public static string GetChoiceValue(string name, string vld_str)
        {
            ValidationObj vld_obj = new ValidationObj();
            if (!vld_obj.ParseFromJSON(vld_str))
            {
                return null;   // no choices, or bad parsing or null input string
            }
            return GetChoiceValueByName(name, vld_obj);
        }

        /// <summary>
        /// Gets a choice name using value (hashtable).
        /// </summary>
        /// <param name="val">Value to look for.</param>
        /// <param name="choices">Choice hashtable to parse.</param>
        /// <returns></returns>
        public static string GetChoiceValue(string name, ValidationObj vld_obj)
        {
            return GetChoiceValueByName(name, vld_obj);
        }

        /// <summary>
        /// Gets a choice name using value.
        /// </summary>
        /// <param name="val">Value to look for.</param>
        /// <param name="choices">Choice hashtable to parse.</param>
        /// <returns></returns>
        public static string GetChoiceValueByName(string name, ValidationObj vld_obj)
        {
            string retVal = null;
            if (GetChoiceCount(vld_obj) > 0)
            {
                foreach (Choice kvp in vld_obj.choices)
                {
                    if (kvp.name == name)
                    {
                        vld_obj.SelChoiceName = kvp.name;
                        vld_obj.SelChoiceValue = kvp.value;
                        return kvp.value;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Validates string value with basetype. In general validation checks that data is parsable into given data type.
        /// Value is in 'lowlayer' format and data type is basetype (i = int, p = pid, d = double).
        /// True returned if 'val' is represents 'bt' type. In case val is bad, false is returned.
        /// </summary>
        /// <param name="bt">Data type.</param>
        /// <param name="val">Value to check.</param>
        /// <param name="vld_obj">uses vld_obj parameters that were not used in argument list</param>
        /// <returns></returns>
        public static bool IsValidWithBaseType(string bt, string val, ValidationObj vld_obj)
        {
            bool status = false;
            Regex rx = null;

            Trace.Debug("Validation: IsValidWithBaseType( ):  checking value '" + val + "' against bt '" + bt + "'");

            switch (bt)
            {
                case "bool":
                    if (val == "true" || val == "false")
                        status = true;
                    else if (val == "1" || val == "0")
                        status = true;
                    break;
                case "u32":
                case "u16":
                case "u8":
                case "pid":
                    rx = new Regex("^\\d+$");
                    status = rx.IsMatch(val);
                    break;
                case "id":
                case "i":
                case "d":
                    rx = new System.Text.RegularExpressions.Regex(@"^-?\d+(\.\d+)?$");
                    status = rx.IsMatch(val);
                    break;
                case "ih":  
                    rx = new System.Text.RegularExpressions.Regex("0[xX][0-9a-fA-F]+");
                    status = rx.IsMatch(val);
                    break;
                case "b":
                case "text":
                case "string":
                case "t":
                    status = true;
                    break;
            }
            return status;
        }

        /// <summary>
        /// Helper replacing single quotes with double quotes. Needed as used JSON is .net MF 4.2.
        /// Only in case when not SQ and DQ should be used together.
        /// </summary>
        /// <param name="vld_str">A string to modify.</param>
        /// <returns>string</returns>
        public static string ConvertSQToDQ(string vld_str)
        {            
            while (vld_str.IndexOf("'") >= 0)
            {
                vld_str = vld_str.Replace("'", "\"");
            }
            return vld_str;
        }

        /// <summary>
        /// Validates string value in UX layer. 
        /// Allowed values exist in validation (vld_str) string. If none do exist - value is accepted without checking.
        /// </summary>
        /// <param name="val">String value to validate.</param>
        /// <param name="vld_str">Validation string (simlar to JSON).</param>
        /// <returns>true if valid.</returns>
        public static bool IsValidByVStrSq(string val, string vld_str)
        {
            vld_str = ConvertSQToDQ(vld_str);
            return IsValidByVStr(val, vld_str);
        }

        /// <summary>
        /// Validates string value in UX layer. 
        /// Allowed values exist in validation (vld_str) string. If none do exist - value is accepted without checking.
        /// </summary>
        /// <param name="val">String value to validate.</param>
        /// <param name="vld_str">Validation string (simlar to JSON).</param>
        /// <returns>true if valid.</returns>
        public static bool IsValidByVStr(string val, string vld_str)
        {
            bool status = false;
            ValidationObj vld_obj = new ValidationObj();
            vld_obj.ParseFromJSON(vld_str);
            status = Validation.IsValidByVObj(val, vld_obj);
            return status;
        }

        /// <summary>
        /// Helper function converting value uxValueStr from UX layer to 
        /// LowLayer format using vld_obj's 'lin' parameters.
        /// </summary>
        /// <param name="uxValueStr">Value in (..., lin, ...) UX-layer units.</param>
        /// <param name="vld_obj">validation object containing ... lin data.</param>
        /// <returns></returns>
        public static string LinearFuncUXToLow(string uxValueStr, ValidationObj vld_obj)
        {
            double retVal = double.MinValue;

            if (vld_obj.lin != null)
            {
                string _bt = GetVldObjBaseType(vld_obj);
                double _a = vld_obj.lin.a;
                double _b = vld_obj.lin.b;
                double val = 0;

                val = LinearFunc.ParseDouble(uxValueStr.Trim(), 0);

                if (_bt.IndexOf('i') >= 0) // usually '-1' is returned and hence that is not true
                {
                    retVal = System.Math.Round(((val - _b) / _a));
                }
                else
                {
                    retVal = (val - _b) / _a;
                }
            }
            else
                return uxValueStr;

            return retVal.ToString();
        }

        /// <summary>
        /// Helper function converting value lowValueStr from LowLayer layer to UX
        /// format using vld_obj's 'lin' parameters.
        /// </summary>
        /// <param name="uxValueStr">Value in low-layer a,b units.</param>
        /// <param name="vld_obj">validation object containing ... lin data.</param>
        /// <returns></returns>
        public static string LinearFuncLowToUx(string lowValueStr, ValidationObj vld_obj)
        {
            double retVal = double.MinValue;

            if (vld_obj.lin != null)
            {
                string _bt = GetVldObjBaseType(vld_obj);
                double _a = vld_obj.lin.a;
                double _b = vld_obj.lin.b;
                double val = 0;

                val = LinearFunc.ParseDouble(lowValueStr.Trim(), 0);

                if (_bt.IndexOf('i') >= 0) // usually '-1' is returned and hence that is not true
                {
                    retVal = ((val * _a) + _b);
                }
                else
                {
                    retVal = ((val * _a) + _b);
                }
            }
            else
                return lowValueStr;

            return retVal.ToString().Replace(",", ".");            
        }

        public static UInt32 ParseUint32(string intstring)
        {
            UInt32 retVal = 0;
            UInt32.TryParse(intstring.Trim(), out retVal); 
            return retVal;
        }

        public static Int32 ParseInt(string intstring)
        {
            Int32 retVal = 0;
            Int32.TryParse(intstring.Trim(), out retVal); 
            return retVal;
        }

        public static Int32 ParseInt(string intstring, int radix)
        {
            Int32 retVal = 0;
            if (radix == 16)
            {
                string hex = intstring.Trim();
                if (hex.StartsWith("0x") || hex.StartsWith("0X"))
                    hex = hex.Substring(2);
                Int32.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out retVal);
            }
            else
                Int32.TryParse(intstring.Trim(), out retVal);
            return retVal;
        }        

        /// <summary>
        /// Private function releted to range validation.
        /// </summary>
        /// <param name="bt">Data type of 'val'</param>
        /// <param name="val">Value to check</param>
        /// <param name="min">Minimum limit for accepted value</param>
        /// <param name="max">Maximum limit for accepted value</param>
        /// <returns></returns>
        private static bool _IsValueInOneRange(string bt, string val, string min, string max)
        {
            bool status = false;
            switch (bt)
            {
                case "bool":
                    if (val == "true" || val == "false")
                        status = true;
                    else if (val == "1" || val == "0")
                        status = true;
                    break;
                case "u32":
                case "u16":
                case "u8":
                case "pid":
                    if (ParseUint32(val) >= ParseUint32(min) && ParseUint32(val) <= ParseUint32(max))
                        status = true;
                    break;
                case "id":
                case "i":
                case "d":
                     if (LinearFunc.ParseDouble(val.Trim(), 0) >= LinearFunc.ParseDouble(min.Trim(), 0) && LinearFunc.ParseDouble(val.Trim(), 0) <= LinearFunc.ParseDouble(max.Trim(), 0))
                        status = true;                    
                    break;
                case "ih":
                    if (ParseInt(val, 16) >= ParseInt(min) && ParseInt(val, 16) <= ParseInt(max))
                        status = true;
                    break;
                case "b":
                case "text":
                case "string":
                case "t":
                    status = true;
                    break;
                default:
                    break;
            }
            return status;
        }

        private static bool IsValueInRanges(string val, ValidationObj vld_obj)
        {
            bool isValueInRanges = true;
            string bt = GetVldObjBaseType(vld_obj);

            if (GetRangeCount(vld_obj) > 0)
            {
                isValueInRanges = false;
                foreach (Range range in vld_obj.ranges)
                {
                    if (!isValueInRanges)   // if in any range, break up after it....
                        isValueInRanges = _IsValueInOneRange(bt, val, range.min, range.max);
                }
            }
            else
            {   // use basetype defaults..
                string _usemin = string.Empty;
                string _usemax = string.Empty;
                switch (bt)
                {
                    case "u16":
                        _usemin = "0";
                        _usemax = "65535";
                        break;
                    case "u8":
                        _usemin = "0";
                        _usemax = "255";
                        break;
                    case "u32":
                    case "pid":
                        _usemin = "0";
                        _usemax = "4294967295";
                        break;
                    default:
                        break;
                }
                if (!string.IsNullOrEmpty(_usemax))
                    isValueInRanges = _IsValueInOneRange(bt, val, _usemin, _usemax);
            }

            return isValueInRanges;
        }

        /// <summary>
        /// Validates string against vld_obj and returns low-layer compatible value.
        /// In case ifnot valid VAL, null is returned.
        /// </summary>
        /// <param name="uxLayerValue"></param>
        /// <param name="vld_obj"></param>
        /// <returns></returns>
        public static string GetLowValue(string uxLayerValue, ValidationObj vld_obj)
        {
            if (IsValidByVObj(uxLayerValue, vld_obj))
            {
                return vld_obj.ResultValue;        // <----------- Here !! - ResultValue is filled !!! ------
            }
            else
            {
                return null;
            }
        }

        public static string GetUXDisplayValue(string lowLayerVal, ValidationObj vld_obj)
        {
            if (GetChoiceCount(vld_obj) > 0)
            {
                return GetChoiceNameByValue(lowLayerVal, vld_obj);
            }
            else
                return LinearFuncLowToUx(lowLayerVal, vld_obj);
      
        }

        /// <summary>
        /// Validates string value in UX layer. 
        /// Value is in 'ux' format (a,b,lin are taken in account). Must be string, not raw bool etc.
        /// True returned if 'val' is represents 'bt' type. In case val is bad, false is returned.
        /// </summary>
        /// <param name="usrInput">String value to check.</param>        
        /// <param name="vld_obj">Validation object.</param>
        /// <returns></returns>
        public static bool IsValidByVObj(string usrInput, ValidationObj vld_obj)
        {
            bool retVal = true;
            string val = usrInput;
            string bt = GetVldObjBaseType(vld_obj);

            // chheck if to be handled as string (<- pun intended). Handle also "false, true" or "0,1" enums
            if (GetChoiceCount(vld_obj) > 0)
            {   // if choices exists... get corresponding set value and save in vld_obj
                val = GetChoiceValueByName(usrInput, vld_obj);
                if (val == null)
                    retVal = false;
            }

            if (retVal)   // if retVal is false then call is not valid, skip this
            {
                if (bt == "pid" || bt == "i" || bt == "d") // check if to do calculation
                {
                    val = LinearFuncUXToLow(val, vld_obj);
                }
            }

            if (retVal)
            {
                // Validate agains basetype
                retVal = IsValidWithBaseType(bt, val, vld_obj);
                                

                if (retVal)
                {
                    // check against regexp if exists
                    if (!string.IsNullOrEmpty(vld_obj.regex))
                    {
                        Regex rx = new Regex(vld_obj.regex);
                        retVal = rx.IsMatch(usrInput);
                    }

                    // now check if valgue is under allowed range(s)
                    if (retVal)
                    {
                        retVal = IsValueInRanges(val, vld_obj);                        
                    }

                    // set val for post returns
                    if (retVal)
                    {
                        // lets set ResultValue to vld_obj
                        vld_obj.ResultValue = val;                        
                    }                    
                }
            }
            return retVal;
        }
    }

    /// <summary>
    /// For debug purposes only
    /// </summary>
    public static class TestValidationObj
    {
        private static string vldStr1 = "{  \r\n\t\t 'bt':  'pid',\r\n\t\t 'choices' : { 'None': '0' , 'Even': '1', 'Odd':  '2'},\r\n\t\t 'ranges' :  [  ]\r\n\t\t}";

        private static string vldStr2 = "{  \r\n\t\t 'bt':  'pid',\r\n\t\t 'choices' : { }, \r\n\t\t 'ranges' :  [ { 'min' : '5', 'max' : '8' }, { 'min': '12', 'max': '19' } ]\r\n\t\t}";

        private static string vldStr3 = "{  \r\n\t\t 'bt':  'pid',\r\n\t\t 'choices': {'1200': '2' ,'2400': '3', '4800': '4', '9600': '5' ,  '19200':'6' , '38400':'7' , '57600':'8' , '115200':'9'},\r\n\t\t 'ranges' :  [ ]\r\n\t\t}";

        private static string vldStr5 = "{   \r\n          'bt':  'pid',\r\n          'lin':  { 'a': 0.1, 'b': 0.0 },\r\n          'ranges' :  [ { 'min' : '1', 'max' : '100' } ]\r\n        }";


        public static void Test1()
        {
            bool status = false;

            ValidationObj vld1 = new ValidationObj();
            status = vld1.ParseFromJSON(Validation.ConvertSQToDQ(vldStr1));
            Console.WriteLine("VldStr1 (choice/parity) - status: " + status.ToString());
            Console.WriteLine("translated:");
            Console.WriteLine(vld1.ToJSONString());
            Console.WriteLine();

            ValidationObj vld2 = new ValidationObj();
            status = vld2.ParseFromJSON(Validation.ConvertSQToDQ(vldStr2));
            Console.WriteLine("VldStr2 (int ranges) - status: " + status.ToString());
            Console.WriteLine("translated:");
            Console.WriteLine(vld2.ToJSONString());
            Console.WriteLine();


            ValidationObj vld3 = new ValidationObj();
            status = vld3.ParseFromJSON(Validation.ConvertSQToDQ(vldStr3));
            Console.WriteLine("VldStr3 (baudrate) - status: " + status.ToString());
            Console.WriteLine("translated:");
            Console.WriteLine(vld3.ToJSONString());
            Console.WriteLine();


            ValidationObj vld5 = new ValidationObj();
            status = vld5.ParseFromJSON(Validation.ConvertSQToDQ(vldStr5));
            Console.WriteLine("VldStr5 (voltage) - status: " + status.ToString());
            Console.WriteLine("translated:");
            Console.WriteLine(vld5.ToJSONString());
            Console.WriteLine();

            // ------------------ ------------------ ------------------ ------------------ -
            // PARSING is over, proceed with validation functionalities
            // ------------------ ------------------ ------------------ ------------------ -

            Console.WriteLine("ROUND 1");
            Console.WriteLine("========= ");
            // GETCHOICECOUNT
            Console.WriteLine("Test 1 - Choice count : " + Validation.GetChoiceCount(vld1));

            Console.WriteLine("Validate '2' : " + Validation.IsValidByVObj("2", vld1).ToString());
            Console.WriteLine("Validate '-2' : " + Validation.IsValidByVObj("-2", vld1).ToString());
            Console.WriteLine("Validate '6': " + Validation.IsValidByVObj("6", vld1).ToString());
            Console.WriteLine("Validate '38400' :" + Validation.IsValidByVObj("38400", vld1).ToString());
            Console.WriteLine("Validate '57000': " + Validation.IsValidByVObj("57000", vld1).ToString());

            // GETCHOICENAMEBYVAL
            Console.WriteLine("Test 2  - find Choice name by choice value '1':  " + Validation.GetChoiceNameByValue("1", vld1));

            // GETCHOICEVALUEBYNAME
            Console.WriteLine("Test 3  - find Choice value by choice name 'Odd': " + Validation.GetChoiceValueByName("Odd", vld1));

            // GETCHOICENAMEBYVAL
            Console.WriteLine("Test 4  - find Choice name by choice value '3':  " + Validation.GetChoiceNameByValue("3", vld1));

            Console.WriteLine("Get low value by UX display value 'Odd' = " + Validation.GetLowValue("Odd", vld1));
            Console.WriteLine("Get UX display value for low value '1' = " + Validation.GetUXDisplayValue("1", vld1));


            Console.WriteLine("ROUND 2");
            Console.WriteLine("========= ");
            // GETCHOICECOUNT
            Console.WriteLine("Test 1 - Choice count : " + Validation.GetChoiceCount(vld2));

            Console.WriteLine("Validate '2' : " + Validation.IsValidByVObj("2", vld2).ToString());
            Console.WriteLine("Validate '-2' : " + Validation.IsValidByVObj("-2", vld2).ToString());
            Console.WriteLine("Validate '6': " + Validation.IsValidByVObj("6", vld2).ToString());
            Console.WriteLine("Validate '38400' :" + Validation.IsValidByVObj("38400", vld2).ToString());
            Console.WriteLine("Validate '57000': " + Validation.IsValidByVObj("57000", vld2).ToString());

            // GETCHOICENAMEBYVAL
            Console.WriteLine("Test 2  - find Choice name by choice value '1':  " + Validation.GetChoiceNameByValue("1", vld2));

            // GETCHOICEVALUEBYNAME
            Console.WriteLine("Test 3  - find Choice value by choice name 'Odd': " + Validation.GetChoiceValueByName("Odd", vld2));

            // GETCHOICENAMEBYVAL
            Console.WriteLine("Test 4  - find Choice name by choice value '3':  " + Validation.GetChoiceNameByValue("3", vld2));
            Console.WriteLine("Get low value by UX display value '5' = " + Validation.GetLowValue("5", vld2));
            Console.WriteLine("Get UX display value for low value '6' = " + Validation.GetUXDisplayValue("6", vld2));



            Console.WriteLine("ROUND 3");
            Console.WriteLine("========= ");
            // GETCHOICECOUNT
            Console.WriteLine("Test 1 - Choice count : " + Validation.GetChoiceCount(vld3));

            Console.WriteLine("Validate '2' : " + Validation.IsValidByVObj("2", vld3).ToString());
            Console.WriteLine("Validate '-2' : " + Validation.IsValidByVObj("-2", vld3).ToString());
            Console.WriteLine("Validate '6': " + Validation.IsValidByVObj("6", vld3).ToString());
            Console.WriteLine("Validate '38400' :" + Validation.IsValidByVObj("38400", vld3).ToString());
            Console.WriteLine("Validate '57000': " + Validation.IsValidByVObj("57000", vld3).ToString());

            // GETCHOICENAMEBYVAL
            Console.WriteLine("Test 2  - find Choice name by choice value '1':  " + Validation.GetChoiceNameByValue("1", vld3));

            // GETCHOICEVALUEBYNAME
            Console.WriteLine("Test 3  - find Choice value by choice name 'Odd': " + Validation.GetChoiceValueByName("Odd", vld3));

            // GETCHOICENAMEBYVAL
            Console.WriteLine("Test 4  - find Choice name by choice value '3':  " + Validation.GetChoiceNameByValue("3", vld3));
            Console.WriteLine("Get low value by UX Display '57600' = " + Validation.GetLowValue("57600", vld3));
            Console.WriteLine("Get UX display value for low value '3' = " + Validation.GetUXDisplayValue("3", vld3));


            Console.WriteLine("ROUND 5");
            Console.WriteLine("========= ");
            // GETCHOICECOUNT
            Console.WriteLine("Test 1 - Choice count : " + Validation.GetChoiceCount(vld5));

            Console.WriteLine("LowValue for UX-value -0.1 is " + Validation.GetLowValue("-0.1", vld5));
            Console.WriteLine("LowValue for UX-value 0.1 is " + Validation.GetLowValue("0.1", vld5));
            Console.WriteLine("LowValue for UX-value 0.5 is " + Validation.GetLowValue("0.5", vld5));
            Console.WriteLine("LowValue for UX-value 9.9 is " + Validation.GetLowValue("9.9", vld5));
            Console.WriteLine("LowValue for UX-value 10.9 is " + Validation.GetLowValue("10.9", vld5));

            Console.WriteLine("UX Value for Lowvalue 23 is " + Validation.GetUXDisplayValue("23", vld5));

            Console.WriteLine("Validate '2' : " + Validation.IsValidByVObj("2", vld5).ToString());
            Console.WriteLine("Validate '-2' : " + Validation.IsValidByVObj("-2", vld5).ToString());
            Console.WriteLine("Validate '6': " + Validation.IsValidByVObj("6", vld5).ToString());
            Console.WriteLine("Validate '38400' :" + Validation.IsValidByVObj("38400", vld5).ToString());
            Console.WriteLine("Validate '57000': " + Validation.IsValidByVObj("57000", vld5).ToString());

            // GETCHOICENAMEBYVAL
            Console.WriteLine("Test 2  - find Choice name by choice value '1':  " + Validation.GetChoiceNameByValue("1", vld5));

            // GETCHOICEVALUEBYNAME
            Console.WriteLine("Test 3  - find Choice value by choice name 'Odd': " + Validation.GetChoiceValueByName("Odd", vld5));

            // GETCHOICENAMEBYVAL
            Console.WriteLine("Test 4  - find Choice name by choice value '3':  " + Validation.GetChoiceNameByValue("3", vld5));
            Console.WriteLine("Get low value by UX Display '57600' = " + Validation.GetLowValue("57600", vld5));
            Console.WriteLine("Get UX display value for low value '3' = " + Validation.GetUXDisplayValue("3", vld5));
        }
    }
}
