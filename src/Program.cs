/*
 * Starts one of three client executables after registering two native COM servers, first replacing
 * the client with a downloaded installer when a JSON version endpoint reports a newer build. Main
 * hooks crash logging, loads or creates the config, sets the UI language, then registers both
 * servers in order and stops at the first failure. For the first client executable found in the
 * working directory, Update compares a hardcoded version with the server's and kills running
 * copies. It then either reuses a cached file under Update whose MD5 matches the token, or
 * downloads it on a background thread while a modal UpdateForm is shown. Download closes that form
 * through Invoke, which hands control back to Update to check and launch the file.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace start {
    static class Program {

        /// <summary>
        /// Both imports call the native DLL's COM self-registration export, which returns an
        /// HRESULT, so Main treats a negative value as failure.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("IEV957M1.dll", EntryPoint = "DllRegisterServer")]
        public static extern int IEV957M1_RegisterServer();
        [System.Runtime.InteropServices.DllImport("IEQRM1.dll", EntryPoint = "DllRegisterServer")]
        public static extern int IEQRM1_RegisterServer();

        private static braronix.Config conf;
        /// <summary>
        /// Shared between the UI thread in Update and the download thread, which closes the form
        /// once it finishes.
        /// </summary>
        private static UpdateForm uf;

        /// <summary>
        /// UI线程抛出异常事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e) {
            WriteLog(e.Exception, "UI");
        }
        /// <summary>
        /// 非UI线程抛出的异常事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            WriteLog(e.ExceptionObject as Exception, "TD");
        }
        /// <summary>
        /// 写入异常日志
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="from"></param>
        private static void WriteLog(Exception ex, string from = "UI") {
            // Appends to crash.log in the working directory, creating the file if it is absent;
            // each entry ends with a blank line to separate records.
            System.IO.StreamWriter sw = new System.IO.StreamWriter("crash.log", true);
            sw.WriteLine("出现时间：" + DateTime.Now.ToString());
            sw.WriteLine("来源线程：" + from);
            sw.WriteLine("异常信息：" + ex.Message);
            sw.WriteLine("异常对象：" + ex.Source);
            sw.WriteLine("调用堆栈：\n" + ex.StackTrace.Trim());
            sw.WriteLine();
            sw.Close();
        }

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args) {
            // CatchException sends UI-thread exceptions to ThreadException instead of the default
            // error dialog, and it has to be set before any window is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);//捕获UI线程异常
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);//捕获非UI线程异常

            braronix.Common.LogWrite("start", true);

            // A null result means no stored config could be loaded, so defaults are created and
            // saved at once for later starts to load.
            conf = braronix.Common.LoadConfig();
            if (conf == null) {
                braronix.Common.LogWrite("new config", true);
                conf = new braronix.Config();
                conf.Init();
                braronix.Common.SaveConfig(conf);
            }
            // Resources must be set before SetLang and before any GetString call below.
            braronix.Lang.SetResource(new System.Resources.ResourceManager("start.Lang", System.Reflection.Assembly.GetExecutingAssembly()));
            braronix.Lang.SetLang(conf.Language);

            // The second server is registered only if the first one succeeded; after either
            // failure a message is shown and no client is started.
            if (IEV957M1_RegisterServer() < 0) {
                MessageBox.Show(braronix.Lang.GetString("register_error_IEV957M1"));
            } else if (IEQRM1_RegisterServer() < 0) {
                MessageBox.Show(braronix.Lang.GetString("register_error_IEQRM1"));
            } else {

                // Only the first of the three executables found is handled, each with its own
                // version URL and the version this launcher treats as installed.
                if (System.IO.File.Exists("client_qrmaster.exe")) {
                    // False means an update installer was started, so the launcher exits without
                    // starting the old client.
                    if (!Update("http://clients.example/Home/WindowsClient/version", "client_qrmaster", "1.0.2.3")) {
                        braronix.Common.LogWrite("exit start", true);
                        return;
                    }
                    try {
                        System.Diagnostics.Process.Start("client_qrmaster.exe");
                    } catch { }
                } else if (System.IO.File.Exists("client_tordenex.exe")) {
                    if (!Update("http://portal.example/Home/WindowsClient/version", "client_tordenex", "1.0.1.4")) {
                        braronix.Common.LogWrite("exit start", true);
                        return;
                    }
                    try {
                        System.Diagnostics.Process.Start("client_tordenex.exe");
                    } catch { }
                } else if (System.IO.File.Exists("client_agent.exe")) {
                    if (!Update("http://clients.example/Home/WindowsClient/agentVersion", "client_agent", "1.0.1.3")) {
                        braronix.Common.LogWrite("exit start", true);
                        return;
                    }
                    try {
                        System.Diagnostics.Process.Start("client_agent.exe");
                    } catch { }
                }
            }


        }

        private static bool Update(string source, string processName, string currentVersion) {
            if (string.IsNullOrEmpty(source)) { return true; }

            try {
                Newtonsoft.Json.Linq.JObject jo = braronix.Common.GetJson(source);
                if (jo == null) { return true; }
                braronix.Common.LogWrite("version:" + currentVersion + ":" + jo["new"]["version"].ToString(), true);
                if (new Version(currentVersion) >= new Version(jo["new"]["version"].ToString())) { return true; }
                System.Diagnostics.Process[] ps = System.Diagnostics.Process.GetProcessesByName(processName);
                // Running copies of the client are ended so that none is still running when an
                // installer is launched.
                foreach (System.Diagnostics.Process p in ps) { p.Kill(); }

                //存在服务器上有新版本的情况下
                string newName = System.IO.Path.Combine("Update", jo["new"]["token"].ToString() + ".exe");
                // The token serves as the expected lowercase hex MD5 of the file, so a cached file
                // from an earlier run is reused only if its hash matches; ToLower lines it up with
                // the x2 format of GetFileMD5.
                if (System.IO.File.Exists(newName) && jo["new"]["token"].ToString().ToLower() == GetFileMD5(newName)) {
                    // If the cached file cannot be started, returning true lets the old client run
                    // instead of downloading again.
                    try { System.Diagnostics.Process.Start(newName); return false; } catch { return true; }
                }

                DownloadInfo di = new DownloadInfo();
                di.token = jo["new"]["token"].ToString();
                di.url = jo["new"]["url"].ToString();
                // As a background thread it cannot keep the process alive on its own.
                System.Threading.Thread downloadThread = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(Download));
                downloadThread.IsBackground = true;

                // Starting the thread in Shown means uf is assigned and has a window handle before
                // Download calls Invoke on it; ShowDialog blocks until Download closes the form.
                uf = new UpdateForm(); uf.Shown += delegate { downloadThread.Start(di); }; uf.ShowDialog();

                // Checked again after the download: a failed or partial download gives a different
                // hash or an empty string, and the method falls through to true.
                if (System.IO.File.Exists(newName) && jo["new"]["token"].ToString().ToLower() == GetFileMD5(newName)) {
                    try { System.Diagnostics.Process.Start(newName); return false; } catch { }
                }
            } catch { }
            return true;
        }

        private static void Download(object p) {
            DownloadInfo di = (DownloadInfo)p;
            try {
                if (!System.IO.Directory.Exists("Update")) { System.IO.Directory.CreateDirectory("Update"); }
                // A fresh GUID query string makes each request URL unique, so caches along the way
                // do not serve an older file.
                System.Net.WebRequest req = System.Net.WebRequest.Create(di.url + "?" + Guid.NewGuid().ToString());
                using (System.Net.WebResponse res = req.GetResponse())
                using (System.IO.Stream stm = res.GetResponseStream())
                using (System.IO.Stream fs = new System.IO.FileStream(System.IO.Path.Combine("Update", di.token + ".exe"), System.IO.FileMode.Create)) {
                    byte[] bytes = new byte[1024];
                    // Copies in 1 KB chunks until Read returns 0 at the end of the stream.
                    int i = stm.Read(bytes, 0, bytes.Length);
                    while (i > 0) { fs.Write(bytes, 0, i); i = stm.Read(bytes, 0, bytes.Length); }
                    fs.Close();
                    stm.Close();
                }
            } catch { }
            // Runs whether or not the download succeeded, so the dialog always closes and Update
            // then judges the file by its hash.
            braronix.Common.LogWrite("complete download", true);
            // Invoke runs Close on the UI thread that owns the form, because controls may not be
            // touched from another thread.
            uf.Invoke(new Action_Handler(uf.Close));
        }

        /// <summary>
        /// 获取文件的MD5校验码
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static string GetFileMD5(string fileName) {
            // Returns the 16-byte hash as 32 lowercase hex characters, or an empty string if the
            // file cannot be opened or read, so a missing file never matches a non-empty token.
            try {
                System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open);
                System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] byts = md5.ComputeHash(fs);
                fs.Close();
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                for (int i = 0; i < byts.Length; i++) {
                    // x2 pads each byte to two lowercase digits; for example, 10 becomes 0a.
                    builder.Append(byts[i].ToString("x2"));
                }
                return builder.ToString();
            } catch {
                return "";
            }
        }


        /// <summary>
        /// Parameterless delegate used to pass uf.Close to Invoke.
        /// </summary>
        public delegate void Action_Handler();
    }

    /// <summary>
    /// Modal progress dialog shown while Download runs; it has no closing logic of its own and is
    /// closed from the download thread.
    /// </summary>
    public class UpdateForm : Form {

        /// <summary>
        /// 文件token
        /// </summary>
        public string Token;
        /// <summary>
        /// 下载地址
        /// </summary>
        public string DownloadUrl;


        public UpdateForm() {
            InitializeComponent();

            // Replaces the designer texts with ones read from the embedded start.Lang resources
            // for the current UI culture; a missing key yields null.
            System.Resources.ResourceManager rm = new System.Resources.ResourceManager("start.Lang", System.Reflection.Assembly.GetExecutingAssembly());
            this.Text = rm.GetString("form_text");
            label1.Text = rm.GetString("label1_text");
        }
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 下载提示
        /// </summary>
        private System.Windows.Forms.Label label1;

        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent() {
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.Font = new System.Drawing.Font("宋体", 10.5F);
            this.label1.Location = new System.Drawing.Point(66, 33);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(301, 62);
            this.label1.TabIndex = 0;
            this.label1.Text = "正在下载更新，请勿关闭窗口";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // UpdateForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(435, 140);
            this.Controls.Add(this.label1);
            this.Name = "UpdateForm";
            this.Text = "下载更新";
            this.ResumeLayout(false);

        }

        #endregion
    }

    /// <summary>
    /// Carries the URL and the token through the single object parameter of
    /// ParameterizedThreadStart; as a struct it is boxed on the way in and unboxed by Download.
    /// </summary>
    internal struct DownloadInfo {
        public string url;
        public string token;
    }
}
