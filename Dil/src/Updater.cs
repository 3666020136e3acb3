using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Dornelia
{
    /// <summary>Eine Version auf dem Release-Server.</summary>
    internal class ReleaseInfo
    {
        public string TagName, HtmlUrl;
        readonly Dictionary<string, string> assets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ReleaseInfo(Dictionary<string, object> release)
        {
            TagName = Json.S(release, "tag_name");
            HtmlUrl = Json.S(release, "html_url");
            object[] list = Json.Get(release, "assets") as object[];
            if (list != null)
                foreach (object o in list)
                {
                    var a = o as Dictionary<string, object>;
                    string name = Json.S(a, "name"), url = Json.S(a, "browser_download_url");
                    if (name != null && url != null) assets[name] = url;
                }
        }

        /// <summary>Download-Adresse der Datei name, oder null, wenn die Version sie nicht hat.</summary>
        public string GetAssetUrl(string name)
        {
            string url;
            return assets.TryGetValue(name, out url) ? url : null;
        }
    }

    /// <summary>Fragt den Release-Server (Settings.ReleaseServer) nach der neuesten Version.</summary>
    internal static class Updater
    {
        public static string CurrentVersion { get { return AppInfo.Version; } }

        /// <summary>Die neueste Version von user/repo, wenn sie neuer ist als diese; sonst, und wenn der
        /// Server nicht erreichbar ist oder Unsinn antwortet, null.</summary>
        public static async Task<ReleaseInfo> WaitForUpdateAsync(string user, string repo)
        {
            try
            {
                string url = Settings.Load().ReleaseServer.TrimEnd('/') + "/repos/" + Uri.EscapeDataString(user) + "/" + Uri.EscapeDataString(repo) + "/releases/latest";
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = AppInfo.Name + "/" + CurrentVersion;
                req.Accept = "application/json";
                string json;
                using (WebResponse resp = await req.GetResponseAsync())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    json = await r.ReadToEndAsync();
                ReleaseInfo rel = new ReleaseInfo(Json.ParseObject(json));
                Version latest, current = new Version(CurrentVersion);
                if (rel.TagName == null || !Version.TryParse(rel.TagName.TrimStart('v', 'V'), out latest)) return null;
                return latest > current ? rel : null;
            }
            catch { return null; }
        }
    }
}
