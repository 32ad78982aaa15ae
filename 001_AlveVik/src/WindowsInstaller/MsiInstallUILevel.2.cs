namespace WindowsInstaller
{
	internal enum MsiInstallUILevel : uint
	{
		NoChange = 0
			,
		Default = 1
			,
		None = 2
			,
		Basic = 3
			,
		Reduced = 4
			,
		Full = 5
			,
		EndDialog = 0x0080
			,
		ProgressOnly = 0x0040
			,
		HideCancel = 0x0020
			,
		SourceResOnly = 0x0100

	}
}
