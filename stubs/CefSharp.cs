// Stand-in for CefSharp, which cannot be had here: it shows the page's text plainly and raises its events
// off the UI thread, as CefSharp does. It follows no links, so Back() and Forward() have nowhere to go.
using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp
{
    public class TitleChangedEventArgs : EventArgs
    {
        public string Title { get; set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public bool CanGoBack { get; set; }
        public bool CanGoForward { get; set; }
        public bool CanReload { get; set; }
        public bool IsLoading { get; set; }
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : TextBox
    {
        static readonly HttpClient client = new HttpClient();

        public ChromiumWebBrowser(string address)
        {
            Address = address;
            Multiline = true;
            ReadOnly = true;
        }

        public string Address { get; private set; }
        public event EventHandler IsBrowserInitializedChanged;
        public event EventHandler<TitleChangedEventArgs> TitleChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Task.Run(() => IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty));
            Reload();
        }

        public void Back() { }
        public void Forward() { }

        public void Reload()
        {
            Task.Run(async () =>
            {
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs { IsLoading = true });
                string html;
                try { html = await client.GetStringAsync(Address); }
                catch (HttpRequestException ex) { html = ex.Message; }
                var title = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline);
                TitleChanged?.Invoke(this, new TitleChangedEventArgs { Title = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value) : Address });
                string text = Regex.Replace(Regex.Replace(html, "<(title|script|style).*?</\\1>", "", RegexOptions.Singleline), "<[^>]*>", "");
                BeginInvoke((Action)(() => Text = WebUtility.HtmlDecode(text).Trim()));
                // The finished load reports CanGoBack and CanGoForward as false every time,
                // whereas CefSharp reports the browser's actual history.
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs { CanReload = true });
            });
        }
    }
}
