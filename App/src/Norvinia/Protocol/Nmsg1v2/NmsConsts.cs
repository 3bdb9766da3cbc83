/*
 * Holds NMS constants: comma-terminated lists of identity and array value IDs, fixed request
 * scripts in the form command|dataId|data, and the array command codes. Get picks a script by
 * operation and splits it on '|' to return one part. IsArrayId tests membership in the array ID
 * list, and GetACmdName turns an array command code into readable text.
 */
using System;

namespace Norvinia.Protocol.Nmsg1v2
{
    /// <summary>
    /// vsechny konstanty pro NMS
    /// </summary>
    public static class NmsConsts
    {
        public static string[] GetIdentityIdArray()
        {
            // The trailing comma in IdentityIDs makes the last element an empty string, so the
            // seven IDs arrive in an array of eight.
            return IdentityIDs.Split(',');
        }

        /// <summary>
        /// seznam vsech ciselnych identifikatoru poli pro identicku + datum a cas + ...
        /// </summary>
        public const string ArrayIDs = "1.2304,1.3208,1.3209,1.3264,1.3265,1.3278,1.3326,";

        /// <summary>
        /// seznam vsech ciselnych identifikatoru poli pro identicku
        /// </summary>
        public const string IdentityIDs = "1.256,1.395,1.398,1.769,1.650,9.652,1.772,";

        /// <summary>
        /// Each script has three '|'-separated fields. An empty field, such as the data of
        /// PING_SCRIPT or every field of WINK_SCRIPT, yields an empty string from Get.
        /// </summary>
        public const string PING_SCRIPT = "GET|1.772|";
        public const string RESTART_SCRIPT = "SET|1.3090|/01";
        public const string WINK_SCRIPT = "||";
        public const string GETALL_SCRIPT = "SET|1.3091|/01";

        public static string GetData(Operation op)
        {
            return Get(op, Part.Data);
        }

        public static string GetDataId(Operation op)
        {
            return Get(op, Part.DataId);
        }

        /// <summary>
        /// Obecne dopyty jsou ve tvaru command | dataId | dataPayload
        /// 
        /// return ziskani dana - viz. pozadovany part
        /// </summary>
        /// <param name="op"></param>
        /// <param name="part"></param>
        /// <returns></returns>
        public static string Get(Operation op, Part part)
        {
            string command = null;
            string[] match;

            switch (op)
            {
                case Operation.PING:
                    command = PING_SCRIPT;
                    break;
                case Operation.RESTART:
                    command = RESTART_SCRIPT;
                    break;
                case Operation.WINK:
                    command = WINK_SCRIPT;
                    break;
                case Operation.GETALL:
                    command = GETALL_SCRIPT;
                    break;
                default:
                    // An unknown operation gets an empty script, so every part, All included,
                    // comes back empty.
                    command = "";
                    break;
            }
            if (part == Part.All)
            {
                return command;
            }

            if (command.Length > 0)
            {
                // For RESTART, Oper gives "SET", DataId gives "1.3090" and Data gives "/01".
                match = command.Split('|');

                if (part == Part.Oper && match.Length >= 1)
                {
                    return match[0];
                }
                else if (part == Part.DataId && match.Length >= 2)
                {
                    return match[1];
                }
                else if (part == Part.Data && match.Length >= 3)
                {
                    return match[2];
                }
            }

            // Reached when the script is empty or lacks the requested field.
            return "";

        }

        public static bool IsArrayId(string nmsId)
        {
            // The comma is appended so that a prefix such as "1.230" does not match the listed
            // "1.2304,".
            return ArrayIDs.IndexOf(nmsId + ",") >= 0 ? true : false;
        }


        public  enum Operation
        {
            PING,
            RESTART,
            WINK,
            GETALL
        }

        public enum Part
        {
            All,
            Oper,
            DataId,
            Data
        };

        public enum ACMD
        {
            GetMaxSize = 0x00,
            GetItemCount = 0x01,
            AddNewItem = 0x02,
            GetItem = 0x03,
            InsertItem = 0x04,
            DeleteItem = 0x05,
            DeleteAllItems = 0x06,
            SetItem = 0x07,
            GetAllItems = 0X0B,
            SetAllItems = 0x0C,
            None  = 0xff //array command value, that indicates that command wasn't used
        }

        public enum ProtoOpt
        {
            None,
            GetItemCount,
            GetItemCountForGet1By1,
            GetItemCountForDelete1By1,
            DeleteAllForAdd1By1 //pokud se bude pridavat jedna po druhe, tak se neprovede nejprve insert1by1 a pak delete 1by1 z puvodu implementace
        }


        /// <summary>
        /// Returns the enum name with its number, for example "GetAllItems (11)" for 0x0B.
        /// </summary>
        public static string GetACmdName(ACMD aCmd)
        {
            switch (aCmd)
            {
                case ACMD.None:
                    return Enum.GetName(typeof(ACMD), ACMD.None) + " (" + ((int)ACMD.None).ToString() + ")";

                case ACMD.GetMaxSize:
                    return Enum.GetName(typeof(ACMD), ACMD.GetMaxSize) + " (" + ((int)ACMD.GetMaxSize).ToString() + ")";
                case ACMD.GetItemCount:
                    return Enum.GetName(typeof(ACMD), ACMD.GetItemCount) + " (" + ((int)ACMD.GetItemCount).ToString() + ")";
                case ACMD.AddNewItem:
                    return Enum.GetName(typeof(ACMD), ACMD.AddNewItem) + " (" + ((int)ACMD.AddNewItem).ToString() + ")";
                case ACMD.GetItem:
                    return Enum.GetName(typeof(ACMD), ACMD.GetItem) + " (" + ((int)ACMD.GetItem).ToString() + ")";
                case ACMD.InsertItem:
                    return Enum.GetName(typeof(ACMD), ACMD.InsertItem) + " (" + ((int)ACMD.InsertItem).ToString() + ")";
                case ACMD.DeleteItem:
                    return Enum.GetName(typeof(ACMD), ACMD.DeleteItem) + " (" + ((int)ACMD.DeleteItem).ToString() + ")";
                case ACMD.SetItem:
                    return Enum.GetName(typeof(ACMD), ACMD.SetItem) + " (" + ((int)ACMD.SetItem).ToString() + ")";
                case ACMD.DeleteAllItems:
                    return Enum.GetName(typeof(ACMD), ACMD.DeleteAllItems) + " (" + ((int)ACMD.DeleteAllItems).ToString() + ")";
                case ACMD.GetAllItems:
                    return Enum.GetName(typeof(ACMD), ACMD.GetAllItems) + " (" + ((int)ACMD.GetAllItems).ToString() + ")";
                case ACMD.SetAllItems:
                    return Enum.GetName(typeof(ACMD), ACMD.SetAllItems) + " (" + ((int)ACMD.SetAllItems).ToString() + ")";

            }
            // Values outside the listed codes, such as a cast 0x08, fall through to "Unknown (8)".
            return "Unknown (" + ((ushort)aCmd).ToString() + ")";
        }

    }
}
