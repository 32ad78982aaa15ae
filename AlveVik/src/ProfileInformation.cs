namespace AlveVik
{
    /// <summary>
    /// The signed-in user as the page reports it (provideProfileInformation); cleared on log out.
    /// </summary>
    public static class ProfileInformation
    {
        public static string UserId { get; set; }

        public static string LogOutUrl { get; set; }

        public static void Clear()
        {
            UserId = null;
            LogOutUrl = null;
        }
    }
}
