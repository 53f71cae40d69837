/*
 * UI tests that run the test server in-process on a free loopback port, point MainForm's settings
 * at it, and drive the form through its private fields and methods by reflection. Each test shows
 * a form, clicks buttons and pumps the message loop until a new message box text appears. A 50 ms
 * timer closes every open message box and records its text, so assertions read the form's answers
 * from _messages in order. Settings is shared static state, which the constructor resets before
 * each test.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VallaVik.Tests
{
    /// <summary>
    /// Drives the real MainForm against the Meldera stand-in, started once on a free loopback port.
    /// Message boxes are closed by a timer and their texts kept in _messages.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// The settings type is found by name and its static Default instance taken through
        /// reflection. Every test reads and writes this one shared object.
        /// </summary>
        private static readonly ApplicationSettingsBase Settings = (ApplicationSettingsBase)typeof(MainForm).Assembly
            .GetType("VallaVik.Properties.Settings").GetProperty("Default").GetValue(null);
        private static readonly string ApiServer;
        private readonly List<string> _messages = new List<string>();
        private readonly System.Windows.Forms.Timer _closer = new System.Windows.Forms.Timer { Interval = 50 };
        private MainForm _form;

        /// <summary>
        /// Binding to port 0 lets the OS choose a free port, which is read back and released for
        /// the server to claim. The server's Main loops forever, so it runs on a background thread
        /// that ends with the test process. The 2-second sleep gives HttpListener time to start.
        /// </summary>
        static MainFormTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var prefix = string.Format("http://localhost:{0}/", ((IPEndPoint)listener.LocalEndpoint).Port);
            listener.Stop();
            var main = Type.GetType("MelderaServer.Program, MelderaServer").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // The server gets the same client id and secret that the form reads from settings, so
            // the form's requests are accepted.
            var args = new[] { prefix, (string)Settings["ClientId"], (string)Settings["ClientSecret"] };
            new Thread(() => main.Invoke(null, new object[] { args })) { IsBackground = true }.Start();
            Thread.Sleep(2000);
            ApiServer = prefix;
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so this runs before every test. It points
        /// the form at the local server and empties the stored refresh token, so each test starts
        /// signed out.
        /// </summary>
        public MainFormTests()
        {
            Settings["ApiServer"] = ApiServer;
            Settings["RefreshToken"] = "";
            _closer.Tick += (sender, e) =>
            {
                // Only forms whose type is named MessageBoxForm are read and closed. ToList copies
                // the collection first, because closing a form removes it from
                // Application.OpenForms during the loop.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    _messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Close();
                }
            };
        }

        public void Dispose()
        {
            _closer.Dispose();
            if (_form != null) _form.Dispose();
        }

        [Fact]
        public void StartWithoutStoredTokenAsksToAuthorize()
        {
            ShowForm();

            Assert.Equal("Please authorize at Meldera first", Field<Label>("laAuthorizedAs").Text);
            Assert.Equal("Authorize", Field<Button>("buAuthorize").Text);
        }

        [Fact]
        public void RequestTabStaysClosedWithoutStoredToken()
        {
            ShowForm();

            SelectTab("tpRequests");

            // Exactly one message box is expected, and the selection must be back on the authorize
            // tab.
            Assert.Equal("Please authorize at Meldera first.", _messages.Single());
            Assert.Same(Field<TabPage>("tpAuthorize"), Field<TabControl>("tcMain").SelectedTab);
        }

        [Fact]
        public void AuthorizeStoresTheRefreshTokenEncrypted()
        {
            var tokens = Authorize();

            Assert.Equal("Authorize again", Field<Button>("buAuthorize").Text);
            Assert.NotEqual("", (string)Settings["RefreshToken"]);
            // The stored value must differ from the refresh token the server issued, which shows
            // it is not kept as plain text.
            Assert.NotEqual(tokens["refresh_token"].ToString(), (string)Settings["RefreshToken"]);
        }

        [Fact]
        public void ForceGetNewAccessTokenReplacesTheStoredToken()
        {
            Authorize();
            var stored = (string)Settings["RefreshToken"];

            Click("buGetNewToken");

            Assert.StartsWith("Token received", _messages.Last());
            Assert.NotEqual(stored, (string)Settings["RefreshToken"]);
        }

        [Fact]
        public void GetAssetsShowsAtMostFiveAssets()
        {
            Authorize();

            Click("buAssets");

            // The server returns all seven of its assets unless a result-size header asks for
            // fewer, so a count of five shows the form limits the list.
            Assert.Equal(5, AssetsShown().Count);
        }

        [Fact]
        public void SignInIsKeptAcrossRestarts()
        {
            Authorize();
            _form.Dispose();
            // Reload drops the in-memory values and reads the saved ones, so the refresh token
            // survives only if the form saved it. ApiServer is set again because Reload drops the
            // test's address too.
            Settings.Reload();
            Settings["ApiServer"] = ApiServer;

            ShowForm();
            SelectTab("tpRequests");
            Click("buAssets");

            Assert.Equal("You are already authorized and can send requests to Meldera", Field<Label>("laAuthorizedAs").Text);
            // Index 0 is Authorize's "Tokens received". The next message has to come from the new
            // form obtaining an access token with the stored refresh token.
            Assert.StartsWith("Token received", _messages[1]);
            Assert.Equal(5, AssetsShown().Count);
        }

        [Fact]
        public void AuthorizeErrorsAreShownAndClearTheStoredToken()
        {
            Authorize();
            var clientId = Settings["ClientId"];
            // An unknown client id makes the server redirect back with error=unauthorized_client.
            // The finally block restores the id because later tests share Settings.
            Settings["ClientId"] = "unknown client";
            SelectTab("tpAuthorize");
            try
            {
                Field<Button>("buAuthorize").PerformClick();
                // Authorize already left one message, so this waits for a second.
                PumpUntil(() => _messages.Count > 1);
            }
            finally
            {
                Settings["ClientId"] = clientId;
            }
            Assert.Contains("Meldera website rejected authorization", _messages.Last());
            Assert.Contains("unauthorized_client", _messages.Last());
            Assert.True(string.IsNullOrEmpty((string)Settings["RefreshToken"]));
            Assert.Equal("Authorize", Field<Button>("buAuthorize").Text);

            var callbackUrl = (string)Settings["CallbackUrl"];
            // These call the form's callback handler directly: first with an address lacking a
            // code, then with a state that cannot match the request.
            HandleRedirectUrl(callbackUrl + "?state=x");
            Assert.Contains("URL doesn't have code property", _messages.Last());
            HandleRedirectUrl(callbackUrl + "?code=abc&state=not-the-request-state");
            Assert.Contains("State doesn't match", _messages.Last());
        }

        /// <summary>
        /// Expects exactly one message starting with "Tokens received". It parses the JSON from
        /// that message's first '{' to its end, which holds the tokens the server issued.
        /// </summary>
        private JObject Authorize()
        {
            ShowForm();
            Field<Button>("buAuthorize").PerformClick();
            PumpUntil(() => _messages.Count > 0);
            Assert.StartsWith("Tokens received", _messages.Single());
            SelectTab("tpRequests");
            return JObject.Parse(_messages.Single().Substring(_messages.Single().IndexOf('{')));
        }

        /// <summary>
        /// A modal message box runs its own message loop, in which this timer still ticks, so it
        /// can close boxes shown from here on. DoEvents lets the form's pending load and paint
        /// messages run first.
        /// </summary>
        private void ShowForm()
        {
            _form = new MainForm();
            _form.Show();
            _closer.Start();
            Application.DoEvents();
        }

        private void SelectTab(string page)
        {
            Field<TabControl>("tcMain").SelectedTab = Field<TabPage>(page);
        }

        private void Click(string button)
        {
            // The count is taken before the click so the wait ends on the message that this click
            // produced.
            var count = _messages.Count;
            Field<Button>(button).PerformClick();
            PumpUntil(() => _messages.Count > count);
        }

        private void HandleRedirectUrl(string url)
        {
            typeof(MainForm).GetMethod("HandleRedirectUrl", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, new object[] { url });
        }

        private JArray AssetsShown()
        {
            Assert.StartsWith("Assets retrieved (5 max). JSON: ", _messages.Last());
            // The asset list is parsed from the first '[' of the last message.
            return JArray.Parse(_messages.Last().Substring(_messages.Last().IndexOf('[')));
        }

        private T Field<T>(string name)
        {
            // GetField returns null for an unknown name, so a misspelled control name ends in
            // NullReferenceException.
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
        }

        /// <summary>
        /// Pumps messages every 10 ms until the condition holds or 20 seconds pass. On timeout it
        /// returns quietly, and the assertion that follows is what fails.
        /// </summary>
        private static void PumpUntil(Func<bool> done)
        {
            var deadline = DateTime.Now.AddSeconds(20);
            while (!done() && DateTime.Now < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
