/*
 * Runs the browser window: a toolbar of Back, Forward, Reload and New tab over a tab strip whose
 * pages each hold one ChromiumWebBrowser, with that browser's state kept in a TabInfo in the
 * page's Tag. On Load it updates Config for the user's UI culture, then opens a tab on the fastest
 * server. That server is probed once per run, every configured address at once, and the probe is
 * cached as a task in a static field. Browser events come off the UI thread and pass through
 * BeginInvoke before they touch TabInfo or the buttons.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using TradeWright.UI.Forms;

namespace JalleDor
{
    public class Form1 : Form
    {
        /// <summary>
        /// Space-separated list from the servers app setting; an entry's position is the index that
        /// Config saves.
        /// </summary>
        internal static string[] servers = ConfigurationManager.AppSettings["servers"].Split(' ');
        internal static Task<string> fastestServer;

        readonly TabControlExtra tabs = new TabControlExtra { Dock = DockStyle.Fill };
        readonly ToolStripButton back = new ToolStripButton("Back");
        readonly ToolStripButton forward = new ToolStripButton("Forward");
        readonly ToolStripButton reload = new ToolStripButton("Reload");

        public Form1()
        {
            Text = "JalleDor";
            ClientSize = new Size(1024, 700);
            var newTab = new ToolStripButton("New tab");
            back.Click += (s, e) => Selected?.browser.Back();
            forward.Click += (s, e) => Selected?.browser.Forward();
            reload.Click += (s, e) => Selected?.browser.Reload();
            newTab.Click += async (s, e) => AddTab(await GetFastestServer());
            tabs.SelectedIndexChanged += (s, e) => UpdateButtons();
            var bar = new ToolStrip();
            bar.Items.AddRange(new ToolStripItem[] { back, forward, reload, newTab });
            // Added before the toolbar so that it docks last and fills only the space the
            // top-docked toolbar leaves.
            Controls.Add(tabs);
            Controls.Add(bar);
            UpdateButtons();
            Load += async (s, e) =>
            {
                await Config.Update(CultureInfo.CurrentUICulture.Name);
                AddTab(await GetFastestServer());
            };
        }

        // The first server to answer, asked once a run; its saved index serves when none answers.
        public static Task<string> GetFastestServer()
        {
            // Every caller during the probe awaits the same task; setting fastestServer back to
            // null, as the tests do, makes the next call probe again.
            return fastestServer ?? (fastestServer = FindFastestServer());
        }

        static async Task<string> FindFastestServer()
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
            {
                // Every request starts here at once; one that fails or times out ends faulted or
                // cancelled, while any HTTP reply, even an error status, completes with that
                // server's index.
                var answers = servers.Select(async (server, index) =>
                {
                    await client.GetAsync(server, HttpCompletionOption.ResponseHeadersRead);
                    return index;
                }).ToList();
                while (answers.Count > 0)
                {
                    var first = await Task.WhenAny(answers);
                    answers.Remove(first);
                    if (first.Status == TaskStatus.RanToCompletion)
                    {
                        Config.data.server = first.Result;
                        Config.SaveData();
                        return servers[first.Result];
                    }
                }
            }
            // No server answered, so the saved index is clamped into the array: a saved 5 with two
            // servers gives servers[1], a negative one gives servers[0].
            return servers[Math.Max(0, Math.Min(Config.data.server, servers.Length - 1))];
        }

        TabInfo Selected => tabs.SelectedTab?.Tag as TabInfo;

        void UpdateButtons()
        {
            // Comparing with true turns a missing tab into false, so with no tab all three buttons
            // are disabled.
            back.Enabled = Selected?.canGoBack == true;
            forward.Enabled = Selected?.canGoForward == true;
            reload.Enabled = Selected?.canReload == true;
        }

        void AddTab(string address)
        {
            var info = new TabInfo { browser = new ChromiumWebBrowser(address) { Dock = DockStyle.Fill } };
            var page = new TabPage { Tag = info };
            // The browser raises its events off the UI thread.
            info.browser.IsBrowserInitializedChanged += (s, e) => BeginInvoke((Action)(() => info.browserHwnd = info.browser.Handle));
            info.browser.TitleChanged += (s, e) => BeginInvoke((Action)(() => page.Text = info.title = e.Title));
            info.browser.LoadingStateChanged += (s, e) => BeginInvoke((Action)(() =>
            {
                info.canGoBack = e.CanGoBack;
                info.canGoForward = e.CanGoForward;
                info.canReload = e.CanReload;
                info.isLoading = e.IsLoading;
                UpdateButtons();
            }));
            page.Controls.Add(info.browser);
            tabs.TabPages.Add(page);
            tabs.SelectedTab = page;
        }
    }
}
