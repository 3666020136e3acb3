using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Dornelia.Shell
{
    /// <summary>
    /// Reads just enough of a .dornelia file for the shell extensions: its JSON
    /// content. The payload may be encrypted, in which case only the title is
    /// available; nothing is decrypted here.
    /// </summary>
    public class DorneliaInfo
    {
        public string Title    = "";
        public string Text     = "";
        public string Rtf      = "";
        public bool   Encrypted = false;
        public bool   Valid    = false;

        public static DorneliaInfo FromBytes(byte[] data)
        {
            var info = new DorneliaInfo();
            // Any parse or cast failure ends in the catch below, so callers always get an object
            // with Valid false and never an exception.
            try
            {
                string json = Encoding.UTF8.GetString(data);
                // Encoding.UTF8.GetString keeps a leading byte-order mark as U+FEFF, and the JSON
                // parser would reject it, so it is stripped.
                if (json.Length > 0 && json[0] == '\uFEFF') json = json.Substring(1);

                var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 200 };
                var d   = ser.DeserializeObject(json) as Dictionary<string, object>;
                // Only a top-level object whose "format" is exactly "DORNELIA" counts. Anything else
                // is returned with Valid false and empty strings.
                if (d == null || Get(d, "format") as string != "DORNELIA") return info;

                info.Valid     = true;
                info.Title     = Get(d, "title") as string ?? "";
                // Only a JSON boolean true marks encryption. A missing key or the string "true"
                // counts as not encrypted.
                info.Encrypted = Get(d, "encrypted") is bool && (bool)Get(d, "encrypted");
                // Text and Rtf stay empty for encrypted documents.
                if (!info.Encrypted)
                {
                    info.Text = Get(d, "text") as string ?? "";
                    info.Rtf  = Get(d, "rtf")  as string ?? "";
                }
            }
            catch { info.Valid = false; }
            return info;
        }

        public static DorneliaInfo FromFile(string path)
        {
            return FromBytes(File.ReadAllBytes(path));
        }

        static object Get(Dictionary<string, object> d, string k)
        {
            object v; return d.TryGetValue(k, out v) ? v : null;
        }

        public static string Locked
        {
            get
            {
                return German
                    ? "Dieses Dokument ist mit einem Passwort geschützt.\nÖffne es in Dil, um es zu lesen."
                    : "This document is password protected.\nOpen it in Dil to read it.";
            }
        }

        public static string Invalid { get { return German ? "Keine gültige .dornelia-Datei." : "Not a valid .dornelia file."; } }

        static bool German
        {
            // Only a German UI culture of the calling thread switches the messages. Every other
            // language gets English.
            get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de"; }
        }
    }
}
