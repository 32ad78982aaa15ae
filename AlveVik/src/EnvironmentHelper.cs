/*
 * Exposes the command-line debug flags and the entry assembly's version, each read again on every
 * property access.
 */
using System;
using System.Reflection;

namespace AlveVik
{
	class EnvironmentHelper
	{
		public static bool IsDebug { get => ArgumentHelper.ShouldDebugLog(); }
		public static bool IsDebugFlash { get => ArgumentHelper.ShouldDebugFlash(); }

		public static Version AppVersion
		{
			get
			{
				return Assembly.GetEntryAssembly().GetName().Version;
			}
		}
	}
}
