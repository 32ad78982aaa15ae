using System;

namespace AlveVik
{
    /// <summary>
    /// The pipe server of the running game: its social requests open the matching
    /// SocialPluginBrowserDialog over the main window (on the UI thread; the pipe thread waits until
    /// the dialog has closed and then answers with what the dialog filled in), and its token and licence
    /// requests go to the GameEngineManager that hosts it.
    /// </summary>
    public class MainFormNamedPipeServer : NamedPipeServer
    {
        private readonly MainForm mainForm;
        private readonly GameEngineManager gameEngineManager;

        public MainFormNamedPipeServer(MainForm mainForm, GameEngineManager gameEngineManager)
        {
            this.mainForm = mainForm;
            this.gameEngineManager = gameEngineManager;
        }

        protected override PipePacketResponse HandleRequest(PipePacketRequest request)
        {
            switch (request)
            {
                case LoginRequest login:
                    var loginResponse = new LoginResponse();
                    RunDialog(loginResponse, dialog => dialog.Login(mainForm, login, loginResponse));
                    if (!loginResponse.Cancelled && loginResponse.Error == null && !string.IsNullOrEmpty(loginResponse.AccessToken))
                    {
                        // Kept for the licence check and handed to the game at its next launch.
                        gameEngineManager.SaveAccessToken(loginResponse.AccessToken);
                        gameEngineManager.SaveAccessTokenWithMetaData(loginResponse);
                    }
                    return loginResponse;

                case FeedShareRequest feedShare:
                    var feedShareResponse = new FeedShareResponse();
                    return RunDialog(feedShareResponse, dialog => dialog.FeedShare(mainForm, feedShare, feedShareResponse));

                case GameShareRequest gameShare:
                    var gameShareResponse = new GameShareResponse();
                    return RunDialog(gameShareResponse, dialog => dialog.GameShare(mainForm, gameShare, gameShareResponse));

                case AppRequestRequest appRequest:
                    var appRequestResponse = new AppRequestResponse();
                    return RunDialog(appRequestResponse, dialog => dialog.AppRequest(mainForm, appRequest, appRequestResponse));

                case PayRequest pay:
                    var payResponse = new PayResponse();
                    return RunDialog(payResponse, dialog => dialog.PayRequest(mainForm, pay, payResponse));

                case LiveCreateRequest liveCreate:
                    var liveCreateResponse = new LiveCreateResponse();
                    return RunDialog(liveCreateResponse, dialog => dialog.LiveCreateRequest(mainForm, liveCreate, liveCreateResponse));

                case LivePublishRequest livePublish:
                    var livePublishResponse = new PipePacketResponse();
                    return RunDialog(livePublishResponse, dialog => dialog.LivePublishRequest(mainForm, livePublish, livePublishResponse));

                case LicenseCheckRequest _:
                    return new LicenseCheckResponse
                    {
                        HasLicense = gameEngineManager.HasLicenseForRunningGame(),
                        Cancelled = false,
                    };

                default:
                    return new PipePacketResponse { Error = "Unsupported request type: " + request.GetType().Name };
            }
        }

        /// <summary>
        /// Creates the dialog on the UI thread and runs the call there; the call returns once the dialog
        /// has closed (or at once when the main window is hidden, leaving the answer cancelled).
        /// </summary>
        private T RunDialog<T>(T response, Action<SocialPluginBrowserDialog> call) where T : PipePacketResponse
        {
            if (mainForm == null || mainForm.IsDisposed || !mainForm.IsHandleCreated)
            {
                response.Error = "The main window is not available.";
                return response;
            }

            mainForm.Invoke(new Action(() =>
            {
                using (var dialog = new SocialPluginBrowserDialog())
                {
                    call(dialog);
                }
            }));
            return response;
        }
    }
}
