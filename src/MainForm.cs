/*
 * Runs a desktop OAuth2 authorization-code client. A button opens the authorize URL in an embedded
 * CefSharp browser, and each finished page load is checked against the configured callback URL.
 * When the callback arrives, its code is exchanged at the token endpoint for two tokens: an access
 * token, cached in memory with an expiry, and a refresh token, encrypted into user settings. API
 * calls get a bearer token through GetAccessToken, which uses the refresh grant once the cached
 * token is missing or stale, and stores the new refresh token it gets back. The stored refresh
 * token also sets the status label and decides whether the requests tab may be opened.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json.Linq;
using VallaVik.Properties;
using System.Linq;
using System.Web;

namespace VallaVik
{
    public class MainForm : Form
    {
        /// <summary>
        /// Passed to both the Encryptor call that saves the refresh token and the one that reads it
        /// back, so the two use the same value.
        /// </summary>
        private const string EncryptionPassword = "YOUR_ENCRYPTION_PASSWORD";
        private const int AccessTokenSafeIntervalSeconds = 30; // refresh the access token a little before it expires
        private readonly Uri _accessTokenEndpoint;
        private readonly Uri _authorizeEndpoint;
        private readonly Uri _resourceServerUri;
        /// <summary>
        /// Starts at MinValue, so the expiry check in GetAccessToken fails until a token has been
        /// received.
        /// </summary>
        private DateTime _currentAccessTokenValidUntil = DateTime.MinValue;
        private string _currentAccessToken;
        /// <summary>
        /// Set anew on each authorize click and compared with the state echoed back in the callback
        /// URL.
        /// </summary>
        private string _authRequestState;
        private readonly WebView _webBrowser;

        private TabControl tcMain;
        private TabPage tpAuthorize;
        private TabPage tpRequests;
        private Panel paBrowser;
        private Panel paAuthorize;
        private FlowLayoutPanel paTop;
        private Button buAssets;
        private TextBox tbUrl;
        private Label laAuthorizedAs;
        private Button buAuthorize;
        private Button buGetNewToken;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Lets the load-completed handler run HandleRedirectUrl on the thread that owns the panel.
        /// </summary>
        private delegate void UrlUpdatedDelegate(string url);

        public MainForm()
        {
            // Must run first, because the next lines use tbUrl and paBrowser, which it creates.
            InitializeComponent();
            tbUrl.BackColor = Color.White;
            string exeFileName = Path.GetFileName(Application.ExecutablePath);
            if (
                string.IsNullOrWhiteSpace(Settings.Default.ApiServer) ||
                string.IsNullOrWhiteSpace(Settings.Default.ClientId) ||
                string.IsNullOrWhiteSpace(Settings.Default.ClientSecret) ||
                string.IsNullOrWhiteSpace(Settings.Default.CallbackUrl)
            )
            {
                MessageBox.Show(string.Format("Failed to load configuration. Please make sure that {0}.config file has parameters for Api Server, ClientId, ClientSecret and Callback Url", exeFileName));
                // Ends the process before the form is shown, so the endpoints below are only built
                // from non-blank settings.
                Environment.Exit(0);
            }
            var apiServer = Settings.Default.ApiServer;
            _accessTokenEndpoint = new Uri(apiServer + "api/oauth2/token");
            _authorizeEndpoint = new Uri(apiServer + "api/oauth2/authorize");
            _resourceServerUri = new Uri(apiServer);
            _webBrowser = new WebView
            {
                Dock = DockStyle.Fill
            };
            paBrowser.Controls.Add(_webBrowser);
            // The handler checks InvokeRequired, because this event may be raised off the UI
            // thread.
            _webBrowser.LoadCompleted += WebBrowserOnLoadCompleted;

        }

        private void WebBrowserOnLoadCompleted(object sender, LoadCompletedEventArgs e)
        {
            if (paBrowser.InvokeRequired)
            {
                paBrowser.Invoke(new UrlUpdatedDelegate(HandleRedirectUrl), _webBrowser.Address);
            }
            else
            {
                HandleRedirectUrl(_webBrowser.Address);
            }
        }

        private void BuAuthorizeClick(object sender, EventArgs e)
        {
            // A fresh GUID per attempt, so a callback from an earlier attempt fails the state
            // check.
            _authRequestState = Guid.NewGuid().ToString();
            var queryString = new NameValueCollection
            {
                { "response_type", "code" },
                { "client_id", Settings.Default.ClientId },
                { "redirect_uri", Settings.Default.CallbackUrl },
                { "state", this._authRequestState }
            };
            // ToQueryString adds the leading '?', giving the endpoint followed by
            // "?response_type=code&client_id=...&state=...".
            var url = _authorizeEndpoint + ToQueryString(queryString);
            _webBrowser.Load(url);
            tbUrl.Text = url;
        }


        /// <summary>
        /// Runs after every page load: it shows the browser and echoes the URL, but acts only once
        /// the address starts with CallbackUrl. On error it clears both the stored refresh token
        /// and the cached access token, so the user must authorize again.
        /// </summary>
        private void HandleRedirectUrl(string url)
        {
            _webBrowser.Visible = true;
            tbUrl.Text = url;
            if (url.StartsWith(Settings.Default.CallbackUrl))
            {
                _webBrowser.Visible = false;
                var res = FinishAuthorization(url, _authRequestState);
                if (!string.IsNullOrWhiteSpace(res.Error))
                {
                    var msg = "Error text: " + res.Error + Environment.NewLine + "OAuth2 Server Error: " + res.ServerError;
                    MessageBox.Show(msg, @"Error occurred", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    SaveRefreshToken(null);
                    _currentAccessToken = null;
                }
                else
                {
                    MessageBox.Show("Tokens received: " + Environment.NewLine + res.TokensJson);
                    // If access_token, expires_in or refresh_token is missing, the indexer yields
                    // null and ToString throws. A non-numeric expires_in makes int.Parse throw.
                    var respObj = JObject.Parse(res.TokensJson);
                    _currentAccessToken = respObj["access_token"].ToString();
                    var lifeSeconds = int.Parse(respObj["expires_in"].ToString());
                    // With expires_in 3600 the token counts as valid for 3570 seconds from now.
                    _currentAccessTokenValidUntil = DateTime.Now.AddSeconds(lifeSeconds - AccessTokenSafeIntervalSeconds);
                    SaveRefreshToken(respObj["refresh_token"].ToString());
                }
            }
            // Also runs for pages that are not the callback, which keeps the label in step with
            // the settings.
            RefreshAuthorizationInfoLabel();
        }

        private AuthorizationResponse FinishAuthorization(string callbackUrl, string state)
        {
            var qs = HttpUtility.ParseQueryString(new Uri(callbackUrl).Query);
            // Checked in this order: a server error first, then a missing code, then a state
            // mismatch. Only when all three pass is a token request sent.
            if (qs.AllKeys.Contains("error"))
                return new AuthorizationResponse
                {
                    ServerError = qs["error"],
                    Error = "Meldera website rejected authorization"
                };
            if (!qs.AllKeys.Contains("code"))
                return new AuthorizationResponse {Error = "Unknown error: URL doesn't have code property."};
            var receivedState = qs["state"];
            // Compared ignoring case. A missing state yields null and fails unless the expected
            // state is also null.
            if (!string.Equals(state, receivedState, StringComparison.OrdinalIgnoreCase))
                return new AuthorizationResponse {Error = "State doesn't match"};
            var code = qs["code"];
            WebRequest request = WebRequest.Create(_accessTokenEndpoint);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            var credentialsText = string.Format("{0}:{1}", Settings.Default.ClientId, Settings.Default.ClientSecret);
            // The header carries the base64 of "ClientId:ClientSecret" in ASCII. For id abc and
            // secret xyz, the text before encoding is "abc:xyz".
            request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(credentialsText)));
            var data = new NameValueCollection
            {
                { "grant_type", "authorization_code" },
                { "code", code },
                { "redirect_uri", Settings.Default.CallbackUrl }
            };
            // A form body, so no leading '?'.
            var postData = ToQueryString(data, false);
            var responseText = GetResponse(request, postData);
            // Holds the raw response text. A non-success HTTP status makes GetResponse throw a
            // WebException, which reaches the caller.
            return new AuthorizationResponse {TokensJson = responseText};
        }

        /// <summary>
        /// Writes to user-scoped settings, so the token outlives the process. The label is
        /// refreshed because it reads this setting.
        /// </summary>
        private void SaveRefreshToken(string refreshToken)
        {
            Settings.Default.RefreshToken = Encryptor.Encrypt(refreshToken, EncryptionPassword);
            Settings.Default.Save();
            RefreshAuthorizationInfoLabel();
        }

        /// <summary>
        /// Returns the cached token while it is non-blank and before its adjusted expiry. Otherwise
        /// it runs the refresh grant with the decrypted stored refresh token.
        /// </summary>
        private string GetAccessToken()
        {
            if (!string.IsNullOrWhiteSpace(_currentAccessToken) && DateTime.Now < this._currentAccessTokenValidUntil)
                return _currentAccessToken;
            WebRequest request = WebRequest.Create(_accessTokenEndpoint);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            var credentialsText = string.Format("{0}:{1}", Settings.Default.ClientId, Settings.Default.ClientSecret);
            request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(credentialsText)));
            var data = new NameValueCollection
            {
                { "grant_type", "refresh_token" },
                { "refresh_token", Encryptor.Decrypt(Settings.Default.RefreshToken, EncryptionPassword) }
            };
            string postData = ToQueryString(data, false);
            var responseText = GetResponse(request, postData);
            MessageBox.Show("Token received: " + Environment.NewLine + responseText);
            var respObj = JObject.Parse(responseText);
            _currentAccessToken = respObj["access_token"].ToString();
            // The server's new refresh token replaces the stored one, so the next refresh uses it.
            SaveRefreshToken(respObj["refresh_token"].ToString());
            var lifeSeconds = int.Parse(respObj["expires_in"].ToString());
            _currentAccessTokenValidUntil = DateTime.Now.AddSeconds(lifeSeconds - AccessTokenSafeIntervalSeconds);
            return _currentAccessToken;
        }

        /// <summary>
        /// No body is passed, so GetResponse sends the request with WebRequest's default GET
        /// method.
        /// </summary>
        private void BuAssetsClick(object sender, EventArgs e)
        {
            WebRequest request = WebRequest.Create(_resourceServerUri + "api/assets");
            request.Headers.Add("Authorization", "Bearer " + GetAccessToken());
            request.Headers["request-type"] = "api";
            request.Headers["response-type"] = "application/json";
            // Custom header that caps the listing; it matches the "up to 5" button text.
            request.Headers["result-size"] = "5";
            request.ContentType = "application/json";
            var respText = GetResponse(request);
            MessageBox.Show("Assets retrieved (5 max). JSON: " + Environment.NewLine + respText);
        }

        /// <summary>
        /// A null or empty collection gives "" even when addQuestionChar is true. Keys and values
        /// are URL-encoded, so {a:"x y", b:"1"} becomes "?a=x+y&amp;b=1". A key added twice appears
        /// once, its values joined by commas before encoding.
        /// </summary>
        private static string ToQueryString(NameValueCollection nvc, bool addQuestionChar = true)
        {
            var displayString = String.Empty;

            if (nvc == null || nvc.Count == 0) return displayString;
            displayString = String.Join("&", Array.ConvertAll(nvc.AllKeys, key => string.Format("{0}={1}", HttpUtility.UrlEncode(key), HttpUtility.UrlEncode(nvc[key]))));

            if (addQuestionChar)
                return "?" + displayString;

            return displayString;
        }

        private static string GetResponse(WebRequest request, string postData = null)
        {
            // The body and ContentLength are written only for non-blank data, and must be set
            // before GetResponse is called.
            if (!string.IsNullOrWhiteSpace(postData))
            {
                var dataBytes = Encoding.UTF8.GetBytes(postData);
                request.ContentLength = dataBytes.Length;
                using (var writeStream = request.GetRequestStream())
                {
                    writeStream.Write(dataBytes, 0, dataBytes.Length);
                }
            }
            using (var resp = request.GetResponse())
            {
                var stream = resp.GetResponseStream();
                // Returns null when the response has no stream; otherwise the whole body is read
                // as text.
                if (stream == null) return null;
                return new StreamReader(stream).ReadToEnd();
            }
        }

        private void RefreshAuthorizationInfoLabel()
        {
            // Only tests that the stored, encrypted value is non-blank. It does not check whether
            // the token is still accepted.
            if (!string.IsNullOrWhiteSpace(Settings.Default.RefreshToken))
            {
                this.laAuthorizedAs.Text = "You are already authorized and can send requests to Meldera";
                this.buAuthorize.Text = "Authorize again";
            }
            else
            {
                this.laAuthorizedAs.Text = "Please authorize at Meldera first";
                this.buAuthorize.Text = "Authorize";
            }
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            RefreshAuthorizationInfoLabel();
        }

        /// <summary>
        /// Cancels the switch to the requests tab while no refresh token is stored.
        /// </summary>
        private void tcMain_Selecting(object sender, TabControlCancelEventArgs e)
        {
            if (e.TabPage == tpRequests)
                if (string.IsNullOrWhiteSpace(Settings.Default.RefreshToken))
                {
                    MessageBox.Show("Please authorize at Meldera first.");
                    e.Cancel = true;
                }
        }

        private void buGetNewToken_Click(object sender, EventArgs e)
        {
            // Clearing the cache makes GetAccessToken skip its early return and use the refresh
            // grant.
            _currentAccessToken = null;
            GetAccessToken();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the two tabs and wires the events the class relies on: tab selecting, both button
        /// clicks on the requests tab, the authorize click, and Shown.
        /// </summary>
        private void InitializeComponent()
        {
            this.tcMain = new TabControl();
            this.tpAuthorize = new TabPage();
            this.paBrowser = new Panel();
            this.paAuthorize = new Panel();
            this.paTop = new FlowLayoutPanel();
            this.laAuthorizedAs = new Label();
            this.buAuthorize = new Button();
            this.tbUrl = new TextBox();
            this.tpRequests = new TabPage();
            this.buGetNewToken = new Button();
            this.buAssets = new Button();
            this.tcMain.SuspendLayout();
            this.tpAuthorize.SuspendLayout();
            this.paAuthorize.SuspendLayout();
            this.paTop.SuspendLayout();
            this.tpRequests.SuspendLayout();
            this.SuspendLayout();
            // 
            // tcMain
            // 
            this.tcMain.Controls.Add(this.tpAuthorize);
            this.tcMain.Controls.Add(this.tpRequests);
            this.tcMain.Dock = DockStyle.Fill;
            this.tcMain.Location = new Point(0, 0);
            this.tcMain.Margin = new Padding(4);
            this.tcMain.Name = "tcMain";
            this.tcMain.SelectedIndex = 0;
            this.tcMain.Size = new Size(987, 663);
            this.tcMain.TabIndex = 0;
            this.tcMain.Selecting += new TabControlCancelEventHandler(this.tcMain_Selecting);
            // 
            // tpAuthorize
            // 
            this.tpAuthorize.Controls.Add(this.paBrowser);
            this.tpAuthorize.Controls.Add(this.paAuthorize);
            this.tpAuthorize.Location = new Point(4, 25);
            this.tpAuthorize.Margin = new Padding(4);
            this.tpAuthorize.Name = "tpAuthorize";
            this.tpAuthorize.Padding = new Padding(4);
            this.tpAuthorize.Size = new Size(979, 634);
            this.tpAuthorize.TabIndex = 0;
            this.tpAuthorize.Text = "1. Authorize your application";
            this.tpAuthorize.UseVisualStyleBackColor = true;
            // 
            // paBrowser
            // 
            this.paBrowser.Dock = DockStyle.Fill;
            this.paBrowser.Location = new Point(4, 68);
            this.paBrowser.Margin = new Padding(4);
            this.paBrowser.Name = "paBrowser";
            this.paBrowser.Size = new Size(971, 562);
            this.paBrowser.TabIndex = 1;
            // 
            // paAuthorize
            // 
            this.paAuthorize.Controls.Add(this.paTop);
            this.paAuthorize.Controls.Add(this.tbUrl);
            this.paAuthorize.Dock = DockStyle.Top;
            this.paAuthorize.Location = new Point(4, 4);
            this.paAuthorize.Margin = new Padding(4);
            this.paAuthorize.Name = "paAuthorize";
            this.paAuthorize.Size = new Size(971, 64);
            this.paAuthorize.TabIndex = 0;
            // 
            // paTop
            // 
            this.paTop.Controls.Add(this.laAuthorizedAs);
            this.paTop.Controls.Add(this.buAuthorize);
            this.paTop.Location = new Point(4, 4);
            this.paTop.Margin = new Padding(4);
            this.paTop.Name = "paTop";
            this.paTop.Size = new Size(653, 37);
            this.paTop.TabIndex = 0;
            // 
            // laAuthorizedAs
            // 
            this.laAuthorizedAs.AutoSize = true;
            this.laAuthorizedAs.Location = new Point(4, 0);
            this.laAuthorizedAs.Margin = new Padding(4, 0, 4, 0);
            this.laAuthorizedAs.Name = "laAuthorizedAs";
            this.laAuthorizedAs.Padding = new Padding(0, 10, 0, 0);
            this.laAuthorizedAs.Size = new Size(46, 27);
            this.laAuthorizedAs.TabIndex = 1;
            this.laAuthorizedAs.Text = "label1";
            // 
            // buAuthorize
            // 
            this.buAuthorize.Location = new Point(58, 4);
            this.buAuthorize.Margin = new Padding(4);
            this.buAuthorize.Name = "buAuthorize";
            this.buAuthorize.Size = new Size(180, 28);
            this.buAuthorize.TabIndex = 2;
            this.buAuthorize.Text = "GetAuthorizationUrl";
            this.buAuthorize.UseVisualStyleBackColor = true;
            this.buAuthorize.Click += new EventHandler(this.BuAuthorizeClick);
            // 
            // tbUrl
            // 
            this.tbUrl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.tbUrl.BorderStyle = BorderStyle.None;
            this.tbUrl.Location = new Point(4, 44);
            this.tbUrl.Margin = new Padding(4);
            this.tbUrl.Name = "tbUrl";
            this.tbUrl.ReadOnly = true;
            this.tbUrl.Size = new Size(960, 15);
            this.tbUrl.TabIndex = 2;
            // 
            // tpRequests
            // 
            this.tpRequests.Controls.Add(this.buGetNewToken);
            this.tpRequests.Controls.Add(this.buAssets);
            this.tpRequests.Location = new Point(4, 25);
            this.tpRequests.Margin = new Padding(4);
            this.tpRequests.Name = "tpRequests";
            this.tpRequests.Padding = new Padding(4);
            this.tpRequests.Size = new Size(979, 634);
            this.tpRequests.TabIndex = 1;
            this.tpRequests.Text = "2. Make requests to the Meldera API";
            this.tpRequests.UseVisualStyleBackColor = true;
            // 
            // buGetNewToken
            // 
            this.buGetNewToken.Location = new Point(8, 8);
            this.buGetNewToken.Margin = new Padding(4);
            this.buGetNewToken.Name = "buGetNewToken";
            this.buGetNewToken.Size = new Size(267, 28);
            this.buGetNewToken.TabIndex = 1;
            this.buGetNewToken.Text = "Force get new acceess token";
            this.buGetNewToken.UseVisualStyleBackColor = true;
            this.buGetNewToken.Click += new EventHandler(this.buGetNewToken_Click);
            // 
            // buAssets
            // 
            this.buAssets.Location = new Point(8, 58);
            this.buAssets.Margin = new Padding(4);
            this.buAssets.Name = "buAssets";
            this.buAssets.Size = new Size(267, 28);
            this.buAssets.TabIndex = 0;
            this.buAssets.Text = "Get Assets (up to 5)";
            this.buAssets.UseVisualStyleBackColor = true;
            this.buAssets.Click += new EventHandler(this.BuAssetsClick);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(987, 663);
            this.Controls.Add(this.tcMain);
            this.Margin = new Padding(4);
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Meldera External OAuth2 API Client Sample";
            this.Shown += new EventHandler(this.MainForm_Shown);
            this.tcMain.ResumeLayout(false);
            this.tpAuthorize.ResumeLayout(false);
            this.paAuthorize.ResumeLayout(false);
            this.paAuthorize.PerformLayout();
            this.paTop.ResumeLayout(false);
            this.paTop.PerformLayout();
            this.tpRequests.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
