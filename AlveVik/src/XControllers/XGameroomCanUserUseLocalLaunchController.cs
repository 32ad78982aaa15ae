/*
 * Asks the server whether the signed-in user may launch local files from a launch_local link.
 * GenResponse posts to the async path and completes with the answer; a failed request or an
 * answer without a true "can_use" gives CanUse false.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveVik.XControllers
{
    public class XGameroomCanUserUseLocalLaunchController : UploadStringAsyncController
    {
        private readonly TaskCompletionSource<XGameroomCanUserUseLocalLaunchResponse> responseSource =
            new TaskCompletionSource<XGameroomCanUserUseLocalLaunchResponse>();

        public XGameroomCanUserUseLocalLaunchController()
            : base("/async/games/desktop/can_user_use_local_launch/", ResponseType.Json)
        {
        }

        public Task<XGameroomCanUserUseLocalLaunchResponse> GenResponse()
        {
            StartRequest(string.Empty);
            return responseSource.Task;
        }

        protected override void UploadCompleted(IDictionary<string, string> response)
        {
            bool canUse = false;
            if (response != null && response.TryGetValue("can_use", out string value))
            {
                bool.TryParse(value, out canUse);
            }

            responseSource.TrySetResult(new XGameroomCanUserUseLocalLaunchResponse(canUse));
        }
    }
}
