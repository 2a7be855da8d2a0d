/*
 * xUnit tests run against a Python server that the Server fixture starts once for the class; the
 * fixture's temp Data folder holds the app_upgrades/latest answer and the installer that the tests
 * write. Form1 and Config are exercised in process, while the update tests start the built program
 * under Mono and find and answer its prompt window through xdotool. Each test begins with
 * Form1.fastestServer cleared.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.CSharp;
using Newtonsoft.Json;
using Xunit;

namespace JalleDor.Tests
{
    // Runs the stand-in server on the port App.config names; files in Data come first.
    public class Server : IDisposable
    {
        /// <summary>
        /// Four folders up from the test binaries; the server script and the program's build output
        /// are found from here.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "/../../../..");
        /// <summary>
        /// Creating app_upgrades also creates its parent, jalledor in the temp folder, which
        /// becomes Data, so StartProgram can write app_upgrades/latest at once.
        /// </summary>
        public readonly string Data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jalledor", "app_upgrades")).Parent.FullName;
        readonly Process process;

        public Server()
        {
            process = Process.Start(new ProcessStartInfo("python3", "stubs/server.py 8089 " + Data) { WorkingDirectory = Root, UseShellExecute = false });
            Thread.Sleep(1000);
        }

        public void Dispose()
        {
            // The fixture is shared by all tests of the class and killed after the last of them.
            process.Kill();
        }
    }

    public class JalleDorTests : IClassFixture<Server>
    {
        readonly Server server;

        public JalleDorTests(Server server)
        {
            this.server = server;
            // xUnit builds a new instance for every test, so each one starts with no cached
            // server.
            Form1.fastestServer = null;
        }

        [Fact]
        public void StartOpensTabTitledFromSite()
        {
            var form = new Form1();
            TabPage tab = null;
            var deadline = DateTime.Now.AddSeconds(20);
            // Application.Run blocks this thread, so a timer on the form's own message loop checks
            // every 100 ms and closes the form once the tab can reload, that is once the load
            // ended, or after 20 seconds.
            var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
            timer.Tick += (s, e) =>
            {
                tab = form.Controls.OfType<TabControl>().Single().SelectedTab;
                if ((tab?.Tag as TabInfo)?.canReload == true || DateTime.Now > deadline)
                    form.Close();
            };
            Application.Run(form);
            Assert.Equal("JalleDor", tab.Text);
            // A nonzero handle shows that IsBrowserInitializedChanged reached the UI thread.
            Assert.NotEqual(IntPtr.Zero, ((TabInfo)tab.Tag).browserHwnd);
        }

        [Fact]
        public async Task FastestServerIsOneThatAnswersElseStoredOne()
        {
            var configured = Form1.servers;
            try
            {
                // Nothing listens on localhost port 1, so the configured server at index 1 wins
                // and 1 is saved; then, with both refused, the saved 1 picks localhost:2.
                Form1.servers = new[] { "http://localhost:1/", configured[0] };
                Assert.Equal(configured[0], await Form1.GetFastestServer());
                Assert.Equal(1, Config.data.server);
                Form1.fastestServer = null;
                Form1.servers = new[] { "http://localhost:1/", "http://localhost:2/" };
                Assert.Equal("http://localhost:2/", await Form1.GetFastestServer());
            }
            finally
            {
                Form1.servers = configured;
            }
        }

        [Fact]
        public void HashIsMd5OfValuesInKeyOrder()
        {
            long time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string hash = IniFile.Hash();
            // The second may tick over between reading the time and hashing, so both time and time
            // + 1 are accepted.
            var expected = new[] { time, time + 1 }.Select(t => BitConverter.ToString(MD5.Create().ComputeHash(
                Encoding.UTF8.GetBytes("YOUR_APIKEYYOUR_APISECRETusdt_btc" + t + "kline_1m"))).Replace("-", "").ToLower());
            Assert.Contains(hash, expected);
        }

        [Fact]
        public async Task UpdateLoadsUserLanguageThenOnlyChanges()
        {
            string dataPath = Application.StartupPath + "\\data.json";
            File.Delete(dataPath);
            await Config.Update("zh-CN");
            var saved = JsonConvert.DeserializeObject<Config.Data>(File.ReadAllText(dataPath));
            Assert.Equal("有新版本", saved.langs["zh-cn"].langStrings["App_UpdateWindow_ThereIsNewVersion"]);
            Assert.True(saved.langs["en-ww"].langTime > 0 && saved.langs["zh-cn"].langTime > 0);

            // The second update sends update_time, is answered "[]" and so saves nothing.
            File.Delete(dataPath);
            await Config.Update("zh-CN");
            Assert.False(File.Exists(dataPath));
            Assert.Equal("有新版本", Config.GetString("App_UpdateWindow_ThereIsNewVersion"));
            Assert.Equal("JalleDor", Config.GetString("App_Name"));
            Assert.Equal("No_Such_Key", Config.GetString("No_Such_Key"));

            // With empty data and a cached address that refuses connections, nothing is loaded and
            // GetString gives back the key.
            Config.data = new Config.Data();
            Form1.fastestServer = Task.FromResult("http://localhost:1/");
            await Config.Update("ja-JP");
            Assert.Equal("App_Name", Config.GetString("App_Name"));
        }

        [Fact]
        public void Locale2LangMapsRegions()
        {
            // Singapore maps to zh-cn, Taiwan and Macau to zh-hk, and British English to en-ww.
            Assert.Equal(new[] { "en-ww", "zh-cn", "zh-hk", "zh-hk", "ja-jp" },
                new[] { "en-GB", "zh-SG", "zh-TW", "zh-MO", "ja-JP" }.Select(Config.Locale2Lang));
        }

        [Fact]
        public void CompareVersionIsNumericAndLongerIsNewer()
        {
            // CompareVersion is private, so it is reached by reflection; only the sign of its
            // result is checked.
            var compare = typeof(Config).GetMethod("CompareVersion", BindingFlags.NonPublic | BindingFlags.Static);
            Func<string, string, int> sign = (v1, v2) => Math.Sign((int)compare.Invoke(null, new object[] { v1, v2 }));
            Assert.Equal(new[] { 1, -1, 1, -1, 0 },
                new[] { sign("1.10", "1.9"), sign("1.0", "1.0.1"), sign("1.0.1", "1.0"), sign("1.2", "2.0"), sign("1.0", "1.0") });
        }

        [Theory]
        [InlineData("1.0", false)]
        [InlineData("1.0.1", true)]
        public void CheckVersionOffersOnlyNewerVersion(string version, bool offered)
        {
            using (var program = StartProgram(version, 0))
            {
                string prompt = FindPrompt();
                program.Kill();
                // FindPrompt gives an empty string when no prompt window appears within 10
                // seconds.
                Assert.Equal(offered, prompt != "");
            }
        }

        [Theory]
        [InlineData("Return", 0, true, true)]
        [InlineData("Escape", 1, false, true)]
        [InlineData("Escape", 0, false, false)]
        public void UpdatePromptAnswered(string key, int forceUpdate, bool installed, bool exits)
        {
            // The compiled setup writes the marker, so the marker shows that the downloaded
            // installer ran.
            string marker = Path.Combine(server.Data, "installed"), download = Path.Combine(Path.GetTempPath(), "JalleDorSetup.exe");
            File.Delete(marker);
            File.Delete(download);
            new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(server.Data, "JalleDorSetup.exe") },
                "class Setup { static void Main() { System.IO.File.WriteAllText(@\"" + marker + "\", \"\"); } }");
            using (var program = StartProgram("1.0.1", forceUpdate))
            {
                // Return accepts the update; Escape declines it, which still ends the program when
                // force_update is 1.
                Run("xdotool", "key --window " + FindPrompt() + " " + key);
                bool exited = program.WaitForExit(10000);
                Thread.Sleep(1000);
                if (!exited)
                    program.Kill();
                Assert.Equal(exits, exited);
                Assert.Equal(installed, File.Exists(download));
                Assert.Equal(installed, File.Exists(marker));
            }
        }

        Process StartProgram(string version, int forceUpdate)
        {
            // The server answers the update check with this file; forceUpdate goes in as the
            // number 0 or 1.
            File.WriteAllText(Path.Combine(server.Data, "app_upgrades", "latest"), "{\"errcode\": 0, \"data\": {\"version_number\": \"" + version +
                "\", \"description\": \"\", \"description_en\": \"\", \"force_update\": " + forceUpdate + ", \"download_url\": \"http://{host}/JalleDorSetup.exe\"}}");
            return Process.Start(new ProcessStartInfo("mono", Server.Root + "/bin/Debug/net48/JalleDor.exe") { UseShellExecute = false });
        }

        static string FindPrompt()
        {
            // search --sync waits until a window has exactly this title, timeout stops it after 10
            // seconds, and the first line of output is the window id.
            return Run("timeout", "10 xdotool search --sync --name \"^There is a new version$\"").Split('\n')[0];
        }

        static string Run(string command, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading all output before WaitForExit keeps a full pipe from blocking the child.
            string output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return output;
        }
    }
}
