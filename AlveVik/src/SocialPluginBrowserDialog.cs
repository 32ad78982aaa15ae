/*
 * A WinForms dialog hosting an embedded Chromium browser that runs web dialogs (login, feed and
 * game share, app requests, payments, live create and publish) and turns the final address into a
 * response object. Each public entry point calls StartCall with a URL builder, an AddressChanged
 * handler and a size. StartCall stores the request and response, subscribes the handler, loads the
 * URL and shows the form modally on the main form's thread. Each handler waits for the redirect,
 * or for an access token in the login case, then fills the shared response and calls EndCall.
 * EndCall unsubscribes, clears the fields and closes the form, which ends the modal call.
 */
namespace AlveVik
{
    using CefSharp;
    using CefSharp.WinForms;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;

    internal class SocialPluginBrowserDialog : Form
    {
        /// <summary>
        /// Raised each time the browser fires FrameLoadEnd, so a page that loads more than one
        /// frame raises it more than once.
        /// </summary>
        public EventHandler DialogDisplayed;
        private ChromiumWebBrowser browser;

        /// <summary>
        /// Request of the call in progress. StartCall sets it and EndCall clears it.
        /// </summary>
        private PipePacketRequest _request;

        /// <summary>
        /// Response of the call in progress. Each handler casts it to its own response type, so it
        /// must be the object StartCall stored for that same handler.
        /// </summary>
        private PipePacketResponse response;

        // the size (in pixels) of the dialog
        private static Size loginDialogSize = new Size(535, 690);
        /// <summary>
        /// SetDialogInfo can replace the four sizes that are not readonly at run time; the game
        /// share and live sizes stay fixed.
        /// </summary>
        private static Size feedShareDialogSize = new Size(620, 620);
        private static readonly Size gameShareDialogSize = new Size(620, 620);
        private static Size appRequestsDialogSize = new Size(670, 725);
        private static Size payDialogSize = new Size(600, 450);
        private static readonly Size liveCreateDialogSize = new Size(600, 600);
        private static readonly Size livePublishDialogSize = new Size(1200, 800);

        // the size of the webpage (in pixels) requested
        private Size currentRequestSize;

        /// <summary>
        /// The form settings and the browser are both built here, so one instance is ready to load
        /// any kind of dialog.
        /// </summary>
        public SocialPluginBrowserDialog()
        {
            this.InitializeComponent();

            this.InitializeBrowser();
        }

        /// <summary>
        /// Overrides the stored size for "login", "share", "app_requests" or "pay". When info holds
        /// no usable size, the current value is kept; any other type throws.
        /// </summary>
        public static void SetDialogInfo(string type, IDictionary<string, object> info)
        {
            Size? size = GetSizeFromJsBridgeInfo(info);

            switch (type)
            {
                case "login":
                    loginDialogSize = size ?? loginDialogSize;
                    break;

                case "share":
                    feedShareDialogSize = size ?? feedShareDialogSize;
                    break;

                case "app_requests":
                    appRequestsDialogSize = size ?? appRequestsDialogSize;
                    break;

                case "pay":
                    payDialogSize = size ?? payDialogSize;
                    break;

                default:
                    throw new Exception(string.Format("Invalid type of social plugin dialog info was provided: {0}", type));
            }
        }

        /// <summary>
        /// Reads a "size" entry that must be a List&lt;object&gt; of exactly two boxed ints. A list
        /// of 600 and 450 gives Size(600, 450), while a missing entry, a list of any other length,
        /// or a non-int element gives null.
        /// </summary>
        public static Size? GetSizeFromJsBridgeInfo(IDictionary<string, object> info)
        {
            // TryGetValue leaves sizeObj null when the key is missing, and the as-cast below then
            // yields a null array.
            info.TryGetValue("size", out object sizeObj);
            object[] sizeArray = (sizeObj as System.Collections.Generic.List<object>)?.ToArray();
            if (sizeArray == null || sizeArray.Length != 2)
            {
                return null;
            }

            int? width = sizeArray[0] as int?;
            int? height = sizeArray[1] as int?;
            if (width != null && height != null)
            {
                return new Size(width.Value, height.Value);
            }

            return null;
        }

        /// <summary>
        /// Form setup done before the browser is added: no icon, no taskbar button, no maximize or
        /// minimize box, and a sizable tool-window border. Areas painted in the back colour are
        /// made transparent through TransparencyKey.
        /// </summary>
        private void InitializeComponent()
        {
            this.AutoSize = false;
            this.DoubleBuffered = true;
            this.TransparencyKey = this.BackColor;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SocialPluginBrowserDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            ResumeLayout(false);
        }

        /// <summary>
        /// Places the form far off screen at load, so it does not appear at a default position. The
        /// first FrameLoadEnd then sizes and centres it.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            // Get Form Load to appear in a desired location.
            this.Location = new Point(100000, 100000);
        }

        /// <summary>
        /// Creates a browser on a blank page that fills the form. Each call later navigates it with
        /// Load.
        /// </summary>
        private void InitializeBrowser()
        {
            this.browser = new ChromiumWebBrowser(@"about:blank")
            {
                Dock = DockStyle.Fill,
            };

            var handler = new SocialPluginBrowserDialogHandler();
            this.browser.LifeSpanHandler = handler;
            // The sizing work touches form properties, so it is posted to the control's thread
            // through SafeBeginInvoke.
            this.browser.FrameLoadEnd += (sender, e) =>
            {
                this.browser.SafeBeginInvoke(() =>
                {
                    this.DialogDisplayed?.Invoke(this, new EventArgs());

                    float scale = DPIHelper.GetDPIScale(this);
                    // Divides by the DPI scale, so at a scale of 1.25 a 620 by 620 request becomes
                    // a 496 by 496 form.
                    this.Size = new System.Drawing.Size((int)(currentRequestSize.Width / scale), (int)(currentRequestSize.Height / scale));

                    // StartCall sets StartPosition before showing: parent centring when the main
                    // form is shown, screen centring in fullscreen mode.
                    if (this.StartPosition == FormStartPosition.CenterParent)
                    {
                        this.CenterToParent();
                    } 
                    else
                    {
                        this.CenterToScreen();
                    }
                });
            };

            this.Controls.Add(browser);
        }

        /// <summary>
        /// Builds the dialog URL for a request and throws when the request has the wrong type.
        /// </summary>
        private delegate string GetCallUri(PipePacketRequest request);

        public void Login(MainForm mainForm, LoginRequest loginRequest, LoginResponse loginResponse)
        {
            this.StartCall(loginRequest, loginResponse, mainForm, this.HandleLogin, GetLoginUri, loginDialogSize);
        }

        /// <summary>
        /// The token arrives in the URL fragment because GetLoginUri asks for response_type=token.
        /// Addresses without a token are ignored while they are still dialog pages; any other
        /// address ends the call without filling the response.
        /// </summary>
        private void HandleLogin(object sender, AddressChangedEventArgs e)
        {
            LoginResponse loginResponse = (LoginResponse)this.response;

            Dictionary<string, string> parsedInfo = UriHelper.GetUrlParamsFromFragment(e.Address);
            if (!parsedInfo.TryGetValue("access_token", out string accessToken))
            {
                if (!RequestHelper.IsDialogUrl(e.Address))
                {
                    this.EndCall(this.HandleLogin);
                }

                return;
            }

            // UserId comes from the current profile rather than from the redirect. When expires_in
            // is absent, ExpirationTimestamp is left null.
            loginResponse.UserId = ProfileInformation.UserId;
            loginResponse.AccessToken = accessToken;
            parsedInfo.TryGetValue("expires_in", out string expiresIn);
            loginResponse.ExpirationTimestamp = expiresIn;
            loginResponse.Cancelled = false;
            this.EndCall(this.HandleLogin);
        }

        public void FeedShare(MainForm mainForm, FeedShareRequest feedShareRequest, FeedShareResponse shareResponse)
        {
            // Logged before StartCall, so it is recorded even when the main form's state keeps the
            // dialog from opening.
            LoggingManager.Instance.LogFeedDialog(feedShareRequest.AppId, feedShareRequest.ToId, feedShareRequest.Link, feedShareRequest.MediaSource);
            this.StartCall(feedShareRequest, shareResponse, mainForm, this.HandleFeedShare, GetFeedShareUri, feedShareDialogSize);
        }

        /// <summary>
        /// Ignores every address until the redirect, then copies post_id, which is null if absent.
        /// </summary>
        private void HandleFeedShare(object sender, AddressChangedEventArgs e)
        {
            FeedShareResponse shareResponse = (FeedShareResponse)this.response;

            if (!IsRedirectUri(e.Address))
            {
                return;
            }

            Dictionary<string, string> parsedInfo = UriHelper.GetUrlParamsFromQuery(e.Address);
            parsedInfo.TryGetValue("post_id", out string postId);
            shareResponse.PostId = postId;
            shareResponse.Cancelled = false;
            this.EndCall(this.HandleFeedShare);
        }

        public void GameShare(MainForm mainForm, GameShareRequest gameShareRequest, GameShareResponse shareResponse)
        {
            this.StartCall(gameShareRequest, shareResponse, mainForm, this.HandleGameShare, GetGameShareUri, gameShareDialogSize);
        }

        /// <summary>
        /// Same redirect handling as HandleFeedShare, filling a GameShareResponse instead.
        /// </summary>
        private void HandleGameShare(object sender, AddressChangedEventArgs e)
        {
            GameShareResponse shareResponse = (GameShareResponse)this.response;

            if (!IsRedirectUri(e.Address))
            {
                return;
            }

            Dictionary<string, string> parsedInfo = UriHelper.GetUrlParamsFromQuery(e.Address);
            parsedInfo.TryGetValue("post_id", out string postId);
            shareResponse.PostId = postId;
            shareResponse.Cancelled = false;
            this.EndCall(this.HandleGameShare);
        }

        public void AppRequest(MainForm mainForm, AppRequestRequest appRequestRequest, AppRequestResponse appRequestResponse)
        {
            this.StartCall(appRequestRequest, appRequestResponse, mainForm, this.HandleAppRequest, GetAppRequestUri, appRequestsDialogSize);
        }

        /// <summary>
        /// On the redirect, gathers every query value whose key begins with "to" as the recipient
        /// list and takes "request" as the created object id. If either is missing, the call is
        /// marked cancelled.
        /// </summary>
        private void HandleAppRequest(object sender, AddressChangedEventArgs e)
        {
            AppRequestResponse appRequestResponse = (AppRequestResponse)this.response;

            if (!IsRedirectUri(e.Address))
            {
                return;
            }

            Dictionary<string, string> parsedInfo = UriHelper.GetUrlParamsFromQuery(e.Address);
            parsedInfo.TryGetValue("request", out string requestObjectId);

            var sb = new System.Text.StringBuilder();
            // For example, to[0]=11 and to[1]=22 build "11,22," here, which is trimmed below to
            // "11,22".
            foreach (var queryParam in parsedInfo.Where(queryParam => queryParam.Key.StartsWith("to")))
            {
                sb.Append(queryParam.Value + ",");
            }

            if (requestObjectId == null || sb.Length == 0)
            {
                appRequestResponse.Cancelled = true;
                this.EndCall(this.HandleAppRequest);
                return;
            }

            string to = sb.ToString();

            // The built string always ends with a comma once it is non-empty, so this removes
            // exactly that one.
            if (to.LastIndexOf(',') == to.Length - 1)
            {
                to = to.Substring(0, to.Length - 1);
            }

            appRequestResponse.RequestObjectId = requestObjectId;
            appRequestResponse.To = to;
            appRequestResponse.Cancelled = false;
            this.EndCall(this.HandleAppRequest);
        }

        public void PayRequest(MainForm mainForm, PayRequest payRequest, PayResponse payResponse)
        {
            this.StartCall(payRequest, payResponse, mainForm, this.HandlePay, GetPayRequestUri, payDialogSize);
        }

        /// <summary>
        /// Parses the payment redirect into PayResponse. The whole address is unescaped and '+' is
        /// turned into spaces first, so "error_message=Card+declined" yields "Card declined".
        /// </summary>
        private void HandlePay(object sender, AddressChangedEventArgs e)
        {
            PayResponse payResponse = (PayResponse)this.response;

            if (!IsRedirectUri(e.Address))
            {
                return;
            }

            var queryParams = UriHelper.GetUrlParamsFromQuery(UriHelper.UnescapeDataString(e.Address).Replace('+', ' '));

            queryParams.TryGetValue("payment_id", out string paymentId);
            queryParams.TryGetValue("amount", out string amount);
            queryParams.TryGetValue("app_id", out string appId);
            queryParams.TryGetValue("currency", out string currency);
            queryParams.TryGetValue("developer_payload", out string developerPayload);
            queryParams.TryGetValue("error_code", out string errorCode);
            queryParams.TryGetValue("error_message", out string errorMessage);
            queryParams.TryGetValue("product_id", out string productId);
            queryParams.TryGetValue("purchase_time", out string purchaseTime);
            queryParams.TryGetValue("purchase_token", out string purchaseToken);
            queryParams.TryGetValue("quantity", out string quantity);
            queryParams.TryGetValue("requestId", out string requestId);
            queryParams.TryGetValue("status", out string status);
            queryParams.TryGetValue("signed_request", out string signedRequest);

            payResponse.PaymentId = paymentId;
            payResponse.Amount = amount;
            payResponse.AppId = appId;
            payResponse.Currency = currency;
            payResponse.DeveloperPayload = developerPayload;
            // ErrorCode is set only when present, so a successful payment leaves its prior value.
            // PurchaseTime below has no such guard, and Convert.ToInt64 of a null string yields 0.
            if (errorCode != null)
            {
                payResponse.ErrorCode = Convert.ToInt64(errorCode);
            }

            payResponse.ErrorMessage = errorMessage;
            payResponse.ProductId = productId;
            payResponse.PurchaseTime = Convert.ToInt64(purchaseTime);
            payResponse.PurchaseToken = purchaseToken;
            payResponse.Quantity = quantity;
            payResponse.RequestId = requestId;
            payResponse.Status = status;
            payResponse.SignedRequest = signedRequest;

            // Cancelled is true only for this one exact error_code. Any other error code leaves
            // Cancelled false, with ErrorCode and ErrorMessage filled.
            bool cancelled = errorCode == "1383010";
            payResponse.Cancelled = cancelled;
            this.EndCall(this.HandlePay);
        }

        public void LiveCreateRequest(MainForm mainForm, LiveCreateRequest liveCreateRequest, LiveCreateResponse liveCreateResponse)
        {
            this.StartCall(liveCreateRequest, liveCreateResponse, mainForm, this.HandleLiveCreate, GetLiveCreateRequestUri, liveCreateDialogSize);
        }

        /// <summary>
        /// Any redirect first clears Cancelled. The call counts as cancelled again unless id,
        /// stream_url and secure_stream_url are all present.
        /// </summary>
        private void HandleLiveCreate(object sender, AddressChangedEventArgs e)
        {
            LiveCreateResponse liveCreateResponse = (LiveCreateResponse)this.response;

            if (!IsRedirectUri(e.Address))
            {
                return;
            }

            liveCreateResponse.Cancelled = false;

            Dictionary<string, string> broadcastData = UriHelper.GetUrlParamsFromQuery(e.Address);
            if (!broadcastData.ContainsKey("id") || !broadcastData.ContainsKey("stream_url") ||
                !broadcastData.ContainsKey("secure_stream_url"))
            {
                liveCreateResponse.Cancelled = true;
                this.EndCall(this.HandleLiveCreate);
                return;
            }

            // The whole query dictionary is stored, including any keys beyond the three checked.
            liveCreateResponse.BroadcastData = broadcastData;

            this.EndCall(this.HandleLiveCreate);
        }

        /// <summary>
        /// The response is typed as the base PipePacketResponse, because HandleLivePublish sets
        /// only Cancelled.
        /// </summary>
        public void LivePublishRequest(MainForm mainForm, LivePublishRequest livePublishRequest, PipePacketResponse livePublishResponse)
        {
            this.StartCall(livePublishRequest, livePublishResponse, mainForm, this.HandleLivePublish, GetLivePublishRequestUri, livePublishDialogSize);
        }

        /// <summary>
        /// Any redirect counts as success, and no query values are read.
        /// </summary>
        private void HandleLivePublish(object sender, AddressChangedEventArgs e)
        {
            if (!IsRedirectUri(e.Address))
            {
                return;
            }

            this.response.Cancelled = false;
            this.EndCall(this.HandleLivePublish);
        }

        /// <summary>
        /// True when the address parses and its path is just "/", which is how the landing on the
        /// redirect_uri is told apart from dialog pages. A path such as "/a/b" gives false.
        /// </summary>
        private static bool IsRedirectUri(string url)
        {
            Uri outUrl = UriHelper.GetUriFromString(url);
            return outUrl != null && outUrl.AbsolutePath.Length == 1;
        }

        /// <summary>
        /// Sets up one dialog call and blocks until it ends. Nothing happens when the main form is
        /// neither visible nor hidden for fullscreen. The handler is subscribed before Load, so the
        /// first address change is seen. A wrong request type makes getUri throw, which becomes
        /// response.Error, and the dialog is then not shown.
        /// </summary>
        private void StartCall(PipePacketRequest request, PipePacketResponse response, MainForm mainForm, EventHandler<AddressChangedEventArgs> eventHandler, GetCallUri getUri, Size dialogSize)
        {
            if (!mainForm.Visible && !mainForm.HiddenForFullscreen)
            {
                return;
            }

            this._request = request;
            this.response = response;

            this.browser.AddressChanged += eventHandler;

            try
            {
                this.browser.Load(getUri(request));
            }
            catch (Exception)
            {
                this.response.Error = "Request type was incorrect.";
                return;
            }

            // Stored before showing, so the FrameLoadEnd handler reads the size for this call.
            this.currentRequestSize = dialogSize;

            // ShowDialog runs on the main form's thread and returns only when EndCall closes this
            // form. In normal mode the app is brought forward and a progress bar stays up for the
            // whole modal dialog. In fullscreen mode the dialog has no owner and is centred on the
            // screen.
            mainForm.Invoke(new Action(() =>
            {
                if (!mainForm.HiddenForFullscreen)
                {
                    mainForm.ForceShowApp(1000);
                    mainForm.ShowProgressBar();
                    this.StartPosition = FormStartPosition.CenterParent;
                    this.ShowDialog(mainForm);
                    mainForm.HideProgressBar();
                }
                else
                {
                    this.StartPosition = FormStartPosition.CenterScreen;
                    this.ShowDialog();
                }
            }));
        }

        /// <summary>
        /// Ends the call: it unsubscribes the given handler, clears the request and response, and
        /// closes the form, which lets ShowDialog in StartCall return. Handlers may run off the
        /// form's thread, so Close is marshalled when InvokeRequired is true. An
        /// InvalidOperationException from closing is logged rather than thrown.
        /// </summary>
        private void EndCall(EventHandler<AddressChangedEventArgs> eventHandler = null)
        {
            this.browser.AddressChanged -= eventHandler;
            this._request = null;
            this.response = null;
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new System.Action(this.Close));
                }
                else
                {
                    this.Close();
                }
            }
            catch (InvalidOperationException e)
            {
                LoggingManager.Instance.LogException(e, true, false);
            }
        }

        /// <summary>
        /// Token-in-fragment login URL. The redirect is the app's canvas URL, and the requested
        /// permissions go in scope.
        /// </summary>
        private static string GetLoginUri(PipePacketRequest request)
        {
            var loginRequest = request as LoginRequest;
            if (loginRequest == null)
            {
                throw new Exception("Request is not a login request.");
            }

            return new UriBuilder(RequestHelper.AppLoginUrl)
                .SetQueryParameter("client_id", loginRequest.AppId)
                .SetQueryParameter("redirect_uri", RequestHelper.GetCanvasUrl(loginRequest.AppId, false))
                .SetQueryParameter("display", "popup")
                .SetQueryParameter("response_type", "token")
                .SetQueryParameter("scope", loginRequest.Permissions)
                .SetQueryParameter("auth_type", "rerequest")
                .ToString();
        }

        /// <summary>
        /// Like the other non-login dialogs, this redirects to RequestHelper.BaseUrl, whose landing
        /// IsRedirectUri detects. A null ToId, Link or MediaSource is written as a bare key by
        /// UriBuilder.
        /// </summary>
        private static string GetFeedShareUri(PipePacketRequest request)
        {
            var feedShareRequest = request as FeedShareRequest;
            if (feedShareRequest == null)
            {
                throw new Exception("Request is not a feedshare request.");
            }

            return new UriBuilder(RequestHelper.FeedShareUrl)
                .SetQueryParameter("app_id", feedShareRequest.AppId)
                .SetQueryParameter("redirect_uri", RequestHelper.BaseUrl)
                .SetQueryParameter("display", "popup")
                .SetQueryParameter("to", feedShareRequest.ToId)
                .SetQueryParameter("link", feedShareRequest.Link)
                .SetQueryParameter("source", feedShareRequest.MediaSource)
                .ToString();
        }

        /// <summary>
        /// Sends the photo to share through the media[] parameter.
        /// </summary>
        private static string GetGameShareUri(PipePacketRequest request)
        {
            var gameShareRequest = request as GameShareRequest;
            if (gameShareRequest == null)
            {
                throw new Exception("Request is not a gameshare request.");
            }

            return new UriBuilder(RequestHelper.GameShareUrl)
                .SetQueryParameter("app_id", gameShareRequest.AppId)
                .SetQueryParameter("redirect_uri", RequestHelper.BaseUrl)
                .SetQueryParameter("display", "popup")
                .SetQueryParameter("media[]", gameShareRequest.PhotoId)
                .ToString();
        }

        private static string GetAppRequestUri(PipePacketRequest request)
        {
            var appRequestsRequest = request as AppRequestRequest;
            if (appRequestsRequest == null)
            {
                throw new Exception("Request is not an app request.");
            }

            UriBuilder uriBuilder = new UriBuilder(RequestHelper.AppRequestUrl)
                .SetQueryParameter("app_id", appRequestsRequest.AppId)
                .SetQueryParameter("redirect_uri", RequestHelper.BaseUrl)
                .SetQueryParameter("to", appRequestsRequest.To)
                .SetQueryParameter("display", "popup")
                .SetQueryParameter("message", appRequestsRequest.Message)
                .SetQueryParameter("action_type", appRequestsRequest.ActionType)
                .SetQueryParameter("object_id", appRequestsRequest.ObjectId)
                .SetQueryParameter("max_recipients", appRequestsRequest.MaxRecipients)
                .SetQueryParameter("data", appRequestsRequest.Data)
                .SetQueryParameter("title", appRequestsRequest.Title)
                .SetQueryParameter("pre_send_callback", appRequestsRequest.PreSendCallback ? "1" : "0");

            // filters[] is added only for a non-empty array. A null Filters skips it through the
            // null-conditional, since null > 0 is false.
            if (appRequestsRequest.Filters?.Length > 0)
            {
                uriBuilder.SetQueryParameter("filters[]", appRequestsRequest.Filters);
            }

            return uriBuilder.ToString();
        }

        /// <summary>
        /// Passes every pay field through. Fields that are null appear as bare keys, because
        /// UriBuilder writes no value for null.
        /// </summary>
        private static string GetPayRequestUri(PipePacketRequest request)
        {
            var payRequest = request as PayRequest;
            if (payRequest == null)
            {
                throw new Exception("Request is not a pay request.");
            }

            string url = new UriBuilder(RequestHelper.PayRequestUrl)
                .SetQueryParameter("app_id", payRequest.AppId)
                .SetQueryParameter("method", payRequest.Method)
                .SetQueryParameter("action", payRequest.Action)
                .SetQueryParameter("display", "popup")
                .SetQueryParameter("redirect_uri", RequestHelper.BaseUrl)
                .SetQueryParameter("product", payRequest.Product)
                .SetQueryParameter("product_id", payRequest.ProductId)
                .SetQueryParameter("quantity", payRequest.Quantity)
                .SetQueryParameter("quantity_min", payRequest.QuantityMin)
                .SetQueryParameter("quantity_max", payRequest.QuantityMax)
                .SetQueryParameter("request_id", payRequest.RequestId)
                .SetQueryParameter("test_currency", payRequest.TestCurrency)
                .SetQueryParameter("pricepoint_id", payRequest.PricepointId)
                .SetQueryParameter("developer_payload", payRequest.DeveloperPayload)
                .ToString();

            return url;
        }

        /// <summary>
        /// Create and publish share the live dialog URL and differ in the phase value.
        /// </summary>
        private static string GetLiveCreateRequestUri(PipePacketRequest request)
        {
            var liveCreateRequest = request as LiveCreateRequest;
            if (liveCreateRequest == null)
            {
                throw new Exception("Request is not a live create request");
            }

            return new UriBuilder(RequestHelper.LiveDialogUrl)
                .SetQueryParameter("app_id", liveCreateRequest.AppId)
                .SetQueryParameter("display", "popup")
                .SetQueryParameter("redirect_uri", RequestHelper.BaseUrl)
                .SetQueryParameter("phase", "create")
                .ToString();
        }

        private static string GetLivePublishRequestUri(PipePacketRequest request)
        {
            var livePublishRequest = request as LivePublishRequest;
            if (livePublishRequest == null)
            {
                throw new Exception("Request is not a live create request");
            }

            // BroadcastData is serialized with Json.NET and then escaped as a single parameter
            // value.
            return new UriBuilder(RequestHelper.LiveDialogUrl)
                .SetQueryParameter("app_id", livePublishRequest.AppId)
                .SetQueryParameter("display", "popup")
                .SetQueryParameter("redirect_uri", RequestHelper.BaseUrl)
                .SetQueryParameter("phase", "publish")
                .SetQueryParameter("broadcast_data", JsonConvert.SerializeObject(livePublishRequest.BroadcastData))
                .ToString();
        }
    }
}
