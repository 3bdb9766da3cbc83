/*
 * Converts notification messages, made of a verb header plus a list of changed objects, between
 * JSON text and NotificationRequestContent. FromJSONMessage parses the text with LightJsmn.
 * ExtractContent then reads the header keys and walks obj_list by index into
 * NotificationObjectItem records, filling in timestamps and a 0 to 100 progress value.
 * ToStringJSON goes the other way, joining the header fields and the object array into one JSON
 * object. The methods share the parser state in jsonp and the Content object, which GetContent
 * creates on demand.
 */
using System;
using System.Collections.Generic;
using Norvinia.Protocol;

namespace netco
{
    public class NotificationObjectItem
    {
        public string obj_type;
        public string oid;
        public string ui_name;
        public string ts;
        public string change_type; // create, update, remove
        public string change_edge = "post";
        /// <summary>
        /// -1 means no progress was set. ToStringJsonOnlyData writes the field only for values 0 to
        /// 100.
        /// </summary>
        public int change_progress = -1;
        public string opt_msg;
    }

    public class NotificationRequestContent
    {
        /// <summary>
        /// The c-prefixed constants are the JSON key names used for both reading and writing;
        /// cverbvalue is also the default verb.
        /// </summary>
        public const string cverbvalue = "notification";
        public const string cverb = "verb";
        public const string cverbattr = "verbattr";
        public const string cappmsgtype = "appmsgtype";
        public const string cstatus = "status";
        public const string cobj_list = "obj_list";
        public const string cobj_type = "obj_type";
        public const string coid = "oid";
        public const string cui_name = "ui_name";
        public const string cts = "ts"; 
        public const string cchange_edge = "change_edge";
        public const string cchange_progress = "change_progress";
        public const string cchange_type = "change_type";
        public const string copt_msg = "opt_msg";
        public string verb = cverbvalue;
        public string verbattr = "";

        public string status = "ok";


        /// <summary>
        /// ExtractContent restores req when the message carries no appmsgtype.
        /// </summary>
        public string appmsgtype = "req";


        public DateTime c_ts;
        public List<NotificationObjectItem> obj_list = new List<NotificationObjectItem>();
    }

	public class NotificationRequestFrame
	{

        public LightJsmn jsonp;
        public NotificationRequestContent Content;


        /// <summary>
        /// Leaves Content null. The ToString methods read Content directly, so GetContent or
        /// SetContent must run before them.
        /// </summary>
        public NotificationRequestFrame()
        {
            jsonp = new LightJsmn();
        }



        public NotificationRequestFrame(string fromJsonMessage)
        {
            jsonp = new LightJsmn();
            if (this.Content == null)
            {
                this.Content = new NotificationRequestContent();
            }
            // The parse result is dropped here; on a failed parse Content keeps its default
            // values.
            this.FromJSONMessage(fromJsonMessage);
        }

        public NotificationRequestContent GetContent()
        {
            if (this.Content == null) this.Content = new NotificationRequestContent();
            return this.Content;
        }

        public void SetContent(NotificationRequestContent newContent)
        {
            this.Content = newContent;
        }


        protected bool Parse(string jsonMsg)
        {
            // A message wrapped in a JSON array is cut down to the text between the leading [ and
            // the last ]. For example, '[{"a":1}]' has its last ] at index 8, and Substring(1, 7)
            // leaves '{"a":1}'. Only the outer brackets are removed.
            if (jsonMsg.IndexOf("[") == 0)
            {
                int k = jsonMsg.LastIndexOf("]");
                if (k < 0) { return false; }
                jsonMsg = jsonMsg.Substring(1, (k - 1));
                Norvinia.Diagnostics.Trace.Debug("NotifMsgs:NotifReqFrame.Parse( ) : adj.JSON = " + jsonMsg);
            }

            LightJsmn.jsmnerr_t f = jsonp.Parse(jsonMsg);
            // Any non-zero parser result counts as failure.
            if (f != 0) { return false; }
            return true;
        }

        protected void ExtractContent()
        {
            // Computed once, so every item lacking its own ts gets the same timestamp.
            string TimestampUTC = this.MakeUTCNowTimestamp();

            NotificationRequestContent c = this.GetContent();
            // Header fields take whatever the parser returns, replacing the defaults for verb and
            // status.
            c.verb = jsonp.TryGetStringValue("verb");
            c.verbattr = jsonp.TryGetStringValue("verbattr");


            c.status = jsonp.TryGetStringValue("status");
            c.appmsgtype = jsonp.TryGetStringValue("appmsgtype");
            if (string.IsNullOrEmpty(c.appmsgtype))
                c.appmsgtype = "req";

            // Cleared first, so a second message replaces the list instead of adding to it.
            c.obj_list.Clear();
            if (jsonp.HasKey(NotificationRequestContent.cobj_list))
            {
                int i = 0;
                string s = "dummy";
                string objPath = "obj_list[0]";
                // Reads obj_list[0], obj_list[1] and so on until GetValue returns an empty string,
                // so the walk stops at the first missing or empty element. The seed value only
                // lets the loop start.
                while (s.Length > 0)
                {
                    objPath = "obj_list[" + i.ToString() + "]";
                    s = jsonp.GetValue(objPath);
                    if (s.Length > 0)
                    {
                        // With the trailing dot, keys become paths such as obj_list[2].oid.
                        objPath += "."; //add trailing dot to make name assignment easier 
                        NotificationObjectItem itm = new NotificationObjectItem();
                        if (jsonp.HasKey(objPath + NotificationRequestContent.cobj_type))
                        {
                            itm.obj_type = jsonp.GetValue(objPath + NotificationRequestContent.cobj_type);
                        }

                        if (jsonp.HasKey(objPath + NotificationRequestContent.coid))
                        {
                            itm.oid = jsonp.GetValue(objPath + NotificationRequestContent.coid);
                        }

                        if (jsonp.HasKey(objPath + NotificationRequestContent.cui_name))
                        {
                            itm.ui_name = jsonp.GetValue(objPath + NotificationRequestContent.cui_name);
                        }

                        if (jsonp.HasKey(objPath + NotificationRequestContent.cts))
                        {
                            itm.ts = jsonp.GetValue(objPath + NotificationRequestContent.cts);
                        }

                        if (string.IsNullOrEmpty(itm.ts))
                        {
                            itm.ts = TimestampUTC;
                        }

                        // Progress starts at 100 and the edge can lower it. An edge starting with
                        // pre gives 0, one starting with current gives 50, and anything else keeps
                        // 100. An empty edge becomes post, and ' PRE-update ' becomes
                        // 'pre-update', giving 0.
                        itm.change_progress = 100;
                        if (jsonp.HasKey(objPath + NotificationRequestContent.cchange_edge))
                        {
                            itm.change_edge = jsonp.GetValue(objPath + NotificationRequestContent.cchange_edge);
                            if (string.IsNullOrEmpty(itm.change_edge))
                                itm.change_edge = "post";
                            itm.change_edge = itm.change_edge.Trim().ToLower();
                            if (itm.change_edge.IndexOf("pre") == 0)
                            {
                                itm.change_progress = 0;
                            }
                            if (itm.change_edge.IndexOf("current") == 0)
                            {
                                itm.change_progress = 50;
                            }
                        }

                        // An explicit change_progress overrides the edge-derived value. If it is
                        // not an integer, TryParse sets it to 0.
                        if (jsonp.HasKey(objPath + NotificationRequestContent.cchange_progress))
                        {
                            string s1 = jsonp.GetValue(objPath + NotificationRequestContent.cchange_progress);
                            int.TryParse(s1.Trim(), out itm.change_progress);
                        }

                        // Clamped to 0..100, so 150 becomes 100 and -5 becomes 0.
                        if (itm.change_progress < 0) itm.change_progress = 0;
                        if (itm.change_progress > 100) itm.change_progress = 100;


                        if (jsonp.HasKey(objPath + NotificationRequestContent.cchange_type))
                        {
                            itm.change_type = jsonp.GetValue(objPath + NotificationRequestContent.cchange_type);
                        }

                        if (jsonp.HasKey(objPath + NotificationRequestContent.copt_msg))
                        {
                            itm.opt_msg = jsonp.GetValue(objPath + NotificationRequestContent.copt_msg);
                        }

                        // Content is the same object as c, which GetContent returned above.
                        Content.obj_list.Add(itm);
                    } // if there is 'stuff' for this index, 
                    i++;
                }// while there is 
            }
        }

        /// <summary>
        /// Returns false without touching Content when parsing fails; otherwise the content is
        /// rebuilt from the parsed message.
        /// </summary>
        public bool FromJSONMessage(string jsonMsg)
        {
            // success until otherwise known
            bool returnValues = this.Parse(jsonMsg);
            if (false == returnValues)
            {
                return returnValues;
            }


            this.ExtractContent();

            return returnValues;
        }

        /// <summary>
        /// Takes an already parsed LightJsmn instead of text and replaces jsonp. It skips the array
        /// unwrapping done by Parse.
        /// </summary>
        public virtual void FromParsedJSON(LightJsmn parsedJson)
        {
            jsonp = parsedJson;
            this.ExtractContent();
        }




        /// <summary>
        /// Returns the "now"-time in UTC, formatted as yyyy-MM-ddTHH:mm:ss.fffZ.
        /// </summary>
        /// <returns>Returns the "now"-time in UTC, formatted as yyyy-MM-ddTHH:mm:ss.fffZ.</returns>
        public string MakeUTCNowTimestamp()
        {
            DateTime t = DateTime.Now;
            // Local time is converted to UTC and Z is a literal suffix; milliseconds are written
            // as three digits.
            return t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        }

        /// <summary>
        /// Returns a fragment that starts with a comma and is meant to follow
        /// ToStringJSONOnlyHeaders. An empty list still yields an obj_list entry with empty
        /// brackets.
        /// </summary>
        public string ToStringJsonOnlyData(string s)
        {
            string jsonPostProc = "";
            jsonPostProc += ", \"obj_list\":  [ ";
            string TimestampUTC = this.MakeUTCNowTimestamp();
            if (Content.obj_list.Count > 0)
            {
                bool bNext = false;
                // repeat for each item:
                foreach (var itm in Content.obj_list)
                {
                    // The separator goes before every item except the first.
                    if(bNext) jsonPostProc += ", ";
                    jsonPostProc += "{ ";
                    LightJsmn.AddTextField(false, ref jsonPostProc, NotificationRequestContent.cobj_type, itm.obj_type);
                    LightJsmn.AddTextField(true, ref jsonPostProc, NotificationRequestContent.coid, itm.oid);
                    LightJsmn.AddTextField(true, ref jsonPostProc, NotificationRequestContent.cui_name, itm.ui_name);
                    // A missing ts is filled with the current UTC time and stored back into the
                    // item itself.
                    if (string.IsNullOrEmpty(itm.ts))
                    {
                        itm.ts = TimestampUTC;
                    }
                    LightJsmn.AddTextField(true, ref jsonPostProc, NotificationRequestContent.cts, itm.ts);

                    // change_edge is left out when empty, and change_progress when outside 0 to
                    // 100; the other fields are always written.
                    if (!string.IsNullOrEmpty(itm.change_edge))
                    {
                        LightJsmn.AddTextField(true, ref jsonPostProc, NotificationRequestContent.cchange_edge,
                                               itm.change_edge);
                    }
                    if (itm.change_progress >= 0 && itm.change_progress < 101)
                    {
                         LightJsmn.AddIntField(true, ref jsonPostProc, NotificationRequestContent.cchange_progress, itm.change_progress);
                    }

                    LightJsmn.AddTextField(true, ref jsonPostProc, NotificationRequestContent.cchange_type,
                                           itm.change_type);
                    LightJsmn.AddTextField(true, ref jsonPostProc, NotificationRequestContent.copt_msg, itm.opt_msg);
                    jsonPostProc += "}";
                    bNext = true;
                }
            }
            jsonPostProc += " ]";

            return jsonPostProc;
        }

        // will not start nor end with comma
        public string ToStringJSONOnlyHeaders(string s)
        {
            string jsonPostProc = "";

            // An empty verb is replaced in Content itself, so the default stays after serializing.
            // verbattr is left out when empty.
            if (string.IsNullOrEmpty(Content.verb))
                Content.verb = NotificationRequestContent.cverbvalue;

            LightJsmn.AddTextField(false, ref jsonPostProc,
                 NotificationRequestContent.cverb, Content.verb);
            if (!string.IsNullOrEmpty(Content.verbattr))
            {
                LightJsmn.AddTextField(true, ref jsonPostProc,
                     NotificationRequestContent.cverbattr, Content.verbattr);
            }

            LightJsmn.AddTextField(true, ref jsonPostProc,
                 NotificationRequestContent.cappmsgtype, Content.appmsgtype);
            return jsonPostProc;
        }

        /// <summary>
        /// The headers end without a comma and the data part starts with one, so joining them
        /// inside braces forms a single object.
        /// </summary>
        public string ToStringJSON()
        {
            string jsonPostProc = "{ ";

            jsonPostProc += ToStringJSONOnlyHeaders(null);
            jsonPostProc += ToStringJsonOnlyData(null);
            jsonPostProc += "}";
            return jsonPostProc;
        }

    }
}
