/*
 * Values for whether WinVerifyTrust shows UI, as uint like the native field.
 */
namespace AlveVik {
	internal enum WinTrustDataUIChoice : uint // WINTRUST_DATA_UICHOICE
	{
		All = 1,
		None = 2,
		NoBad = 3,
		NoGood = 4
	}
}
