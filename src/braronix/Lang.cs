/*
 * Looks up localized text through a resource manager for a chosen culture, both kept in static
 * fields shared across the process. GetString throws unless SetResource ran first. Until SetLang
 * runs, the culture is null, so lookups fall back to the calling thread's UI culture.
 */
namespace braronix {
    public static class Lang {

        private static System.Resources.ResourceManager resource;
        private static System.Globalization.CultureInfo culture;

        /// <summary>
        /// 设置语言资源
        /// </summary>
        /// <param name="rm"></param>
        public static void SetResource(System.Resources.ResourceManager rm) {
            resource = rm;
        }

        /// <summary>
        /// 设置语言，同时作为当前界面语言
        /// </summary>
        /// <param name="name">区域名称，如 zh-CN</param>
        public static void SetLang(string name) {
            culture = new System.Globalization.CultureInfo(name);
            // Only the calling thread's UI culture changes.
            System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
        }

        /// <summary>
        /// 获取当前语言的文字
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string GetString(string key) {
            return resource.GetString(key, culture);
        }
    }
}
