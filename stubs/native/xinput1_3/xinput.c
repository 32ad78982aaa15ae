/* Stand-in for xinput1_3.dll, which DependencyInstaller loads (XInput3Reserved) only to learn
   whether the DirectX 9 XInput library is installed. The library is here, so the call returns
   and the check counts it as installed; it does nothing. */
void XInput3Reserved(void)
{
}
