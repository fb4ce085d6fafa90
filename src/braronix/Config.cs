namespace braronix {
    /// <summary>
    /// 程序配置
    /// </summary>
    public class Config {
        /// <summary>
        /// 界面语言（区域名称）
        /// </summary>
        public string Language;

        /// <summary>
        /// 设为默认值
        /// </summary>
        public void Init() {
            Language = "zh-CN";
        }
    }
}
