/*
 * Values for WinVerifyTrust's UI context field: executing or installing the file.
 */
namespace AlveVik {
	internal enum WinTrustDataUIContext : uint // WINTRUST_DATA_UICONTEXT
	{
		Execute = 0,
		Install = 1
	}
}
