/*
 * Keeps a settings object in a JSON file, appends lines to a log, and fetches a JSON object over
 * HTTP. Both file paths are relative, so they resolve against the current working directory. The
 * reading helpers swallow every exception and return null, so callers must check for null.
 * SaveConfig and LogWrite let I/O exceptions propagate.
 */
using System;

namespace braronix {
    public static class Common {

        private const string ConfigFile = "config.json";
        private const string LogFile = "start.log";

        /// <summary>
        /// 追加一行日志
        /// </summary>
        /// <param name="message"></param>
        /// <param name="withTime">行首加上日期时间</param>
        public static void LogWrite(string message, bool withTime) {
            // The timestamp comes from DateTime.Now.ToString(), so its format follows the current
            // culture. AppendAllText creates the file if it does not exist.
            System.IO.File.AppendAllText(LogFile, (withTime ? DateTime.Now.ToString() + " " : "") + message + Environment.NewLine);
        }

        /// <summary>
        /// 读取配置，没有或无法读取时返回 null
        /// </summary>
        /// <returns></returns>
        public static Config LoadConfig() {
            try {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<Config>(System.IO.File.ReadAllText(ConfigFile));
            } catch {
                return null;
            }
        }

        /// <summary>
        /// 保存配置
        /// </summary>
        /// <param name="conf"></param>
        public static void SaveConfig(Config conf) {
            System.IO.File.WriteAllText(ConfigFile, Newtonsoft.Json.JsonConvert.SerializeObject(conf));
        }

        /// <summary>
        /// 获取地址返回的 JSON 对象，无法访问或不是 JSON 时返回 null
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static Newtonsoft.Json.Linq.JObject GetJson(string url) {
            try {
                using (System.Net.WebClient wc = new System.Net.WebClient()) {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    // Only a top-level JSON object parses. An array, plain text or a network error
                    // throws, and the catch turns it into null.
                    return Newtonsoft.Json.Linq.JObject.Parse(wc.DownloadString(url));
                }
            } catch {
                return null;
            }
        }
    }
}
