// Stand-in for CefSharp's embedded Chromium browser, which needs Windows' native libraries.
// It renders nothing: Load requests the address over HTTP, follows redirects itself and raises
// LoadCompleted once, off the UI thread, with the address where the chain of redirects ended.
using System;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace CefSharp
{
    public class LoadCompletedEventArgs : EventArgs
    {
        public LoadCompletedEventArgs(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }
    }

    public delegate void LoadCompletedEventHandler(object sender, LoadCompletedEventArgs e);
}

namespace CefSharp.WinForms
{
    public class WebView : Control
    {
        public event LoadCompletedEventHandler LoadCompleted;

        public string Address { get; private set; }

        public void Load(string url)
        {
            new Thread(() => Navigate(url)) { IsBackground = true }.Start();
        }

        private void Navigate(string url)
        {
            var location = url;
            while (location != null)
            {
                url = location;
                location = GetRedirect(url);
            }
            Address = url;
            var handler = LoadCompleted;
            if (handler != null) handler(this, new LoadCompletedEventArgs(url));
        }

        /// <summary>
        /// The absolute address a page redirects to, or null when it answers otherwise or cannot be reached.
        /// </summary>
        private static string GetRedirect(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                response = ex.Response as HttpWebResponse;
                if (response == null) return null;
            }
            using (response)
            {
                var code = (int)response.StatusCode;
                var location = response.Headers["Location"];
                if (code < 300 || code > 399 || location == null) return null;
                return new Uri(new Uri(url), location).AbsoluteUri;
            }
        }
    }
}
