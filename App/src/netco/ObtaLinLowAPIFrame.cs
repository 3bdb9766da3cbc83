using System;
using Norvinia.Protocol;
using Norvinia.Protocol.Transaction;

namespace netco
{
    /// <summary>
    /// The JSON frame of a device request and its answer (written the way NotificationRequestFrame is):
    /// { "trnid", "verb", "verbattr", "appmsgtype", "prot", "media", "from", "to", "timeoutms", "status", "error",
    ///   "data": [ { "id", "v" (or "value"), "idx", "iopt" (request only) } ] } — the fields of TextFrameContent and TextDataAtom.
    /// </summary>
    public class ObtaLinLowAPIFrame
    {
        public LightJsmn jsonp;
        public TextFrameContent Content;

        public ObtaLinLowAPIFrame()
        {
            jsonp = new LightJsmn();
            Content = new TextFrameContent();
        }

        public ObtaLinLowAPIFrame(TextFrameContent content)
        {
            jsonp = new LightJsmn();
            Content = content;
        }

        protected bool Parse(string jsonMsg)
        {
            LightJsmn.jsmnerr_t f = jsonp.Parse(jsonMsg);
            if (f != 0) { return false; }
            return true;
        }

        protected void ExtractContent()
        {
            TextFrameContent c = Content;
            c.trnid = jsonp.TryGetStringValue("trnid");
            c.verb = jsonp.TryGetStringValue("verb");
            c.verbattr = jsonp.TryGetStringValue("verbattr");
            c.appmsgtype = jsonp.TryGetStringValue("appmsgtype");
            c.prot = jsonp.TryGetStringValue("prot");
            c.media = jsonp.TryGetStringValue("media");
            c.from = jsonp.TryGetStringValue("from");
            c.to = jsonp.TryGetStringValue("to");
            c.addr = jsonp.TryGetStringValue("addr");
            c.timeoutms = jsonp.TryGetIntValue("timeoutms", 0);

            c.Data.Clear();
            for (int i = 0; jsonp.HasKey("data[" + i.ToString() + "]"); i++)
            {
                string objPath = "data[" + i.ToString() + "].";
                TextDataAtom tda = new TextDataAtom(jsonp.TryGetStringValue(objPath + "id"));
                tda.Value = jsonp.HasKey(objPath + "v") ? jsonp.GetValue(objPath + "v") : jsonp.GetValue(objPath + "value");
                tda.ArrIdx = jsonp.TryGetIntValue(objPath + "idx", -1);
                tda.ItemOp = jsonp.TryGetStringValue(objPath + "iopt");
                c.Data.Add(tda);
            }
        }

        public bool FromJSONMessage(string jsonMsg)
        {
            if (!this.Parse(jsonMsg))
            {
                return false;
            }
            this.ExtractContent();
            return true;
        }

        // will not start nor end with comma
        public string ToStringJSONOnlyHeaders(string s)
        {
            string jsonPostProc = "";
            string verb = string.IsNullOrEmpty(Content.origverb) ? Content.verb : Content.origverb;
            LightJsmn.AddTextField(false, ref jsonPostProc, "trnid", Content.trnid, s);
            LightJsmn.AddTextField(true, ref jsonPostProc, "verb", verb, s);
            if (!string.IsNullOrEmpty(Content.verbattr))
            {
                LightJsmn.AddTextField(true, ref jsonPostProc, "verbattr", Content.verbattr, s);
            }
            LightJsmn.AddTextField(true, ref jsonPostProc, "appmsgtype", Content.appmsgtype, s);
            LightJsmn.AddTextField(true, ref jsonPostProc, "prot", Content.prot, s);
            LightJsmn.AddTextField(true, ref jsonPostProc, "media", Content.media, s);
            LightJsmn.AddTextField(true, ref jsonPostProc, "from", Content.from, s);
            LightJsmn.AddTextField(true, ref jsonPostProc, "to", Content.to, s);
            LightJsmn.AddIntField(true, ref jsonPostProc, "timeoutms", Content.timeoutms, s);
            LightJsmn.AddTextField(true, ref jsonPostProc, "status", Content.status, s);
            LightJsmn.AddTextField(true, ref jsonPostProc, "error", Content.errorStatus, s);
            return jsonPostProc;
        }

        public string ToStringJsonOnlyData(string s)
        {
            string jsonPostProc = ", \"data\": [ ";
            bool bNext = false;
            foreach (TextDataAtom tda in Content.Data)
            {
                if (bNext) jsonPostProc += ", ";
                jsonPostProc += "{ ";
                LightJsmn.AddTextField(false, ref jsonPostProc, "id", tda.ID, s);
                LightJsmn.AddTextField(true, ref jsonPostProc, "v", tda.Value, s);
                LightJsmn.AddIntField(true, ref jsonPostProc, "idx", tda.ArrIdx, s);
                jsonPostProc += " }";
                bNext = true;
            }
            jsonPostProc += " ]";
            return jsonPostProc;
        }

        public string ToStringJSON()
        {
            return "{ " + ToStringJSONOnlyHeaders(null) + ToStringJsonOnlyData(null) + " }";
        }
    }
}
