/*
 * Checks that a config survives a save and load, that LoadConfig returns null, and that Lang
 * returns resource text. Common uses relative paths, so each test gets its own new temporary
 * folder. The constructor makes it the process working directory, and Dispose restores the old
 * directory and deletes the folder.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests {
    /// <summary>
    /// The working directory is process-wide, which is why parallel test runs are turned off for
    /// this assembly.
    /// </summary>
    public class BraronixTests : IDisposable {

        private readonly string home = Environment.CurrentDirectory;
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public BraronixTests() {
            Environment.CurrentDirectory = dir;
        }
        public void Dispose() {
            Environment.CurrentDirectory = home;
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SavedConfigLoadsBackWithItsLanguage() {
            braronix.Config conf = new braronix.Config();
            conf.Language = "en-US";
            braronix.Common.SaveConfig(conf);
            Assert.Equal("en-US", braronix.Common.LoadConfig().Language);
        }

        [Fact]
        public void LoadConfigGivesNullWithoutAReadableFile() {
            Assert.Null(braronix.Common.LoadConfig());
            // Truncated JSON makes deserialization throw, which covers the catch for a file that
            // exists but cannot be read as a Config.
            File.WriteAllText("config.json", "{\"Language\":");
            Assert.Null(braronix.Common.LoadConfig());
        }

        [Fact]
        public void LangGivesTheResourceText() {
            braronix.Lang.SetResource(new System.Resources.ResourceManager("start.Lang", typeof(start.UpdateForm).Assembly));
            braronix.Lang.SetLang("zh-CN");
            Assert.Equal("注册 IEQRM1 控件失败", braronix.Lang.GetString("register_error_IEQRM1"));
        }
    }
}
