/*
 * Keeps one shared settings object (chosen language, a server number and per-language string
 * tables) and persists it as data.json next to the executable. Update loads that file, maps the
 * system locale to a language code, downloads the English table and then the current language's
 * table from the API host, and saves only when something new arrived. It then starts a version
 * check without awaiting it. GetString reads the shared tables, so it depends on Update having set
 * data.lang and filled the English table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace JalleDor
{
    static class Config
    {
        public class LangData
        {
            /// <summary>
            /// Unix seconds from the server's Date header on the last download that returned
            /// strings. Zero means nothing has been fetched yet, so no update_time is sent.
            /// </summary>
            public long langTime = 0;
            public Dictionary<string, string> langStrings = new Dictionary<string, string>();
        }
        public class Data {
            public string lang;
            public int server = -1;
            public Dictionary<string, LangData> langs = new Dictionary<string, LangData>();
        }
        /// <summary>
        /// Shared by GetString, CheckVersion and the fetch methods; Update replaces it wholesale
        /// when data.json deserializes.
        /// </summary>
        internal static Data data = new Data();

        /// <summary>
        /// Casting truncates the fractional seconds, so 90.9 seconds after the epoch gives 90.
        /// </summary>
        static long ToTimeStamp(this DateTimeOffset me) 
        { 
            var begin = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero); 
            return (long)(me - begin).TotalSeconds;
        }

        /// <summary>
        /// Returns false when the server answers "[]" (no changes) and true after merging new
        /// strings. Network and JSON errors propagate to the caller. The empty entry is created
        /// first so that the langTime check and the merge can index it.
        /// </summary>
        static async System.Threading.Tasks.Task<bool> GetLangFromServer(string lang)
        {
            if (!data.langs.ContainsKey(lang))
            {
                data.langs[lang] = new LangData();
            }
            string server = await Form1.GetFastestServer();
            server = server.Replace("www.", "api.");
            server = server + "lang/" + lang + ".json";
            if (data.langs[lang].langTime > 0)
            {
                // Asks only for strings changed since the last stored download time.
                server += $"?update_time={data.langs[lang].langTime}";
            }
            var request = System.Net.WebRequest.Create(server);
            var response = request.GetResponse();

            var headers = response.Headers;
            using (var stream = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
            using (response)
            {
                var responseString = stream.ReadToEnd();
                if (responseString == "[]")
                    return false; //没有更新

                // Stores the server's clock rather than the local one, so the next update_time is
                // in the server's time frame.
                var currentTime = DateTimeOffset.ParseExact(headers["Date"], "ddd, dd MMM yyyy HH:mm:ss 'GMT'", System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat, System.Globalization.DateTimeStyles.AssumeUniversal).ToUniversalTime();
                data.langs[lang].langTime = ToTimeStamp(currentTime);
                
                var dataLoaded = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseString);
                // An empty table is replaced outright. Otherwise each received key is added or
                // overwritten, and keys absent from the response are kept.
                if (data.langs[lang].langStrings == null || data.langs[lang].langStrings.Count == 0)
                {
                    data.langs[lang].langStrings = dataLoaded;
                }
                else
                {
                    dataLoaded.ToList().ForEach(x => { data.langs[lang].langStrings[x.Key] = x.Value; });
                }
            }

            return true;
        }

        /// <summary>
        /// English is fetched first because GetString falls back to it. A failure there propagates
        /// to Update and skips the second fetch. A failure for the current language is swallowed,
        /// and the result is true if either table changed.
        /// </summary>
        static async System.Threading.Tasks.Task<bool> GetCurrentLangFromServer()
        {
            var result = await GetLangFromServer("en-ww");
            if (data.lang != "en-ww")
            {
                try
                {
                    result |= await GetLangFromServer(data.lang);
                }
                catch (Exception)
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Lowercases the locale and folds variants: any "en…" gives "en-ww", "zh-sg" gives
        /// "zh-cn", and "zh-tw" or "zh-mo" gives "zh-hk". Other locales pass through lowercased, so
        /// "FR-FR" gives "fr-fr".
        /// </summary>
        public static string Locale2Lang(string locale)
        {
            locale = locale.ToLower();
            if (locale.StartsWith("en"))
            {
                locale = "en-ww";
            }
            else if (locale == "zh-sg")
            {
                locale = "zh-cn";
            }
            else if (locale == "zh-tw" || locale == "zh-mo")
            {
                locale = "zh-hk";
            }
            return locale;
        }

        public static void SaveData()
        {
            string dataPath = Application.StartupPath + "\\data.json";
            string dataStr = JsonConvert.SerializeObject(data);
            File.WriteAllText(dataPath, dataStr);
        }

        /// <summary>
        /// A missing or unreadable file leaves the current data in place. The lang field is set
        /// after loading, so the current locale overrides any saved language. Network failures are
        /// swallowed, and CheckVersion's task is discarded, so its exceptions go unobserved here.
        /// </summary>
        public static async System.Threading.Tasks.Task Update(string locale)
        {
            string dataPath = Application.StartupPath + "\\data.json";
            try {
                data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(dataPath));
            }
            catch (Exception) {
            }
            data.lang = Locale2Lang(locale);
            try
            {
                if (await GetCurrentLangFromServer())
                {
                    SaveData();
                }
            }
            catch (Exception)
            { }

            _ = CheckVersion();
        }

        /// <summary>
        /// Produces 32 lowercase hex characters. ASCII encoding turns non-ASCII characters into '?'
        /// before hashing.
        /// </summary>
        public static string MD5(string s)
        {
            // Use input string to calculate MD5 hash
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(s);
            byte[] hashBytes = md5.ComputeHash(inputBytes);

            // Convert the byte array to hexadecimal string
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < hashBytes.Length; i++)
            {
                sb.Append(hashBytes[i].ToString("x2"));
            }
            return sb.ToString();
        }

        static string MaskString(string s)
        {
            // XORs every character with 31, so applying it twice restores the input.
            return new string(s.Select(x => (char)(x ^ 31)).ToArray());
        }

        /// <summary>
        /// Compares dot-separated integers part by part and returns the difference of the first
        /// unequal parts, so only the sign is meaningful. When one version is a prefix of the
        /// other, the longer one is greater: "1.2" against "1.2.0" gives -1. A non-numeric part
        /// throws FormatException.
        /// </summary>
        static int CompareVersion(string v1, string v2)
        {
            int[] v1a = v1.Split('.').Select(x => Convert.ToInt32(x)).ToArray(); 
            int[] v2a = v2.Split('.').Select(x => Convert.ToInt32(x)).ToArray();
            for (int i = 0; i < v1a.Length; ++i)
            {
                if (i >= v2a.Length)
                    return 1;
                int d = v1a[i] - v2a[i];
                if (d != 0)
                    return d;
            }
            if (v2a.Length > v1a.Length)
                return -1;
            return 0;
        }

        static async System.Threading.Tasks.Task CheckVersion()
        {
            System.Net.Http.HttpClient client = new System.Net.Http.HttpClient();

            //added to client header collection
            client.DefaultRequestHeaders.Add("os-type", "WINDOWS");
            client.DefaultRequestHeaders.Add("app-version", "1.0");

            string deviceUUID = GetDeviceUUID();
            string timestamp = (DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds).ToString();

            client.DefaultRequestHeaders.Add("dcver", "1.0");
            client.DefaultRequestHeaders.Add("device-uuid", deviceUUID);
            client.DefaultRequestHeaders.Add("dcts", timestamp);
            // Signs the request with the MD5 of device id, timestamp and unmasked salt; the id and
            // timestamp travel in their own headers.
            string securityCode = MD5(deviceUUID + timestamp + MaskString("MASKED_API_SALT_PLACEHOLDER"));
            client.DefaultRequestHeaders.Add("dcsc", securityCode);

            string server = await Form1.GetFastestServer();
            server = server.Replace("www.", "api.");
            server += "app_upgrades/latest";
            var response = await client.PostAsync(server, new System.Net.Http.StringContent("app_type=WINDOWS"));
            var responseString = await response.Content.ReadAsStringAsync();


            //Deserialize data
            var obj = await Newtonsoft.Json.Linq.JObject.LoadAsync(new Newtonsoft.Json.JsonTextReader(new StreamReader(await response.Content.ReadAsStreamAsync())));
            // A non-zero errcode ends the check silently.
            if ((int)obj["errcode"] != 0)
                return;

            string version = (string)obj["data"]["version_number"];
            // The installed version comes from the executable's Comments field, not its
            // FileVersion.
            string current_version = System.Diagnostics.FileVersionInfo.GetVersionInfo(Application.ExecutablePath).Comments;
            // The user is prompted only when the server's version is strictly newer.
            if (CompareVersion(version, current_version) <= 0)
                return;

            // Any language starting with "zh" gets the Chinese description; all others get the
            // English one.
            string description = (string)(data.lang.StartsWith("zh") ? obj["data"]["description"] : obj["data"]["description_en"]);
            bool force_update = (int)obj["data"]["force_update"] == 1;

            // For a forced update, Cancel exits the application; for an optional one, Cancel just
            // skips. OK opens the update dialog modally with the download URL.
            if (force_update)
            {
                if (MessageBox.Show(description, GetString("App_UpdateWindow_ThereIsNewVersion"), MessageBoxButtons.OKCancel) == DialogResult.Cancel)
                {
                    Application.Exit();
                    return;
                }
            }
            else
            {
                if (MessageBox.Show(description, GetString("App_UpdateWindow_ThereIsNewVersion"), MessageBoxButtons.OKCancel) == DialogResult.Cancel)
                    return;
            }

            FormUpdate form = new FormUpdate((string)obj["data"]["download_url"], force_update);
            form.ShowDialog();
        }

        /// <summary>
        /// Uses the first disk drive that has both a Caption and a SerialNumber; a null value
        /// throws in ToString and moves on to the next drive. Returns an empty string when no drive
        /// qualifies.
        /// </summary>
        static string GetDeviceUUID()
        {
            var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            foreach (var obj in searcher.Get())
            {
                try
                {
                    return obj["Caption"].ToString() + "#" + obj["SerialNumber"].ToString();
                }
                catch (Exception)
                {
                }
            }
            return "";
        }

        /// <summary>
        /// Looks in the current language, then en-ww, then returns the key itself. An empty string
        /// counts as missing at each step.
        /// </summary>
        public static string GetString(string key) {
            string value = null;
            if (data.langs.ContainsKey(data.lang))
                data.langs[data.lang].langStrings.TryGetValue(key, out value);
            if (value == null || value == "")
            {
                data.langs["en-ww"].langStrings.TryGetValue(key, out value);
            }
            if (value == null || value == "")
            {
                value = key;
            }
            return value;
        }
    }
}
