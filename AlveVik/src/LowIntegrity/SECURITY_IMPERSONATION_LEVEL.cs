/*
 * Win32 impersonation levels, numbered in the native enumeration's order.
 */
using System.Security;

namespace LowIntegrity {
	internal enum SECURITY_IMPERSONATION_LEVEL
	{
		SecurityAnonymous = 0,
		SecurityIdentification = 1,
		SecurityImpersonation = 2,
		SecurityDelegation = 3,
	}
}
