/*
 * Keeps one named group of settings as a flat JSON object in a ObtaRio folder under the user's
 * roaming AppData. The constructor loads it once, and it is written back only when Save is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ObtaRio
{
    class Store
    {
        string path;
        public Dictionary<string, object> D;
        public Store(string name)
        {
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObtaRio", name + ".json");
            // A missing, unreadable or non-object file leaves D null, and it then starts empty.
            try { D = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>; } catch { }
            if (D == null) D = new Dictionary<string, object>();
        }
        /// <summary>
        /// Only string values count; a number or nested object under k also yields def.
        /// </summary>
        public string Get(string k, string def) { object v; return D.TryGetValue(k, out v) && v is string ? (string)v : def; }
        public bool Has(string k) { return D.ContainsKey(k); }
        public void Set(string k, string v) { D[k] = v; }
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(D), new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
