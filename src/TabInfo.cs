/*
 * Holds one tab's state: its browser control, native window handle (zero until set), title and
 * navigation flags.
 */
using System;
using CefSharp.WinForms;

namespace JalleDor
{
    public class TabInfo
    {
        public ChromiumWebBrowser browser;
        public IntPtr browserHwnd = IntPtr.Zero;

        public string title;
        public bool canGoBack;
        public bool canGoForward;
        public bool canReload;
        public bool isLoading;
    }
}
