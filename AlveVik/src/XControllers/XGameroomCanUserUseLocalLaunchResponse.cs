namespace AlveVik.XControllers
{
    public class XGameroomCanUserUseLocalLaunchResponse
    {
        public XGameroomCanUserUseLocalLaunchResponse(bool canUse)
        {
            CanUse = canUse;
        }

        public bool CanUse { get; }
    }
}
