/*
 * Holds gatekeeper flags in memory and answers lookups, falling back to settings stored under a
 * "gk." prefix for names AddGK has not set. Callbacks for a flag that is off are queued and
 * dispatched once, when AddGK later turns that flag on.
 */
using System;
using System.Collections.Generic;

namespace AlveVik
{
	/// <summary>
	/// Used to store and retrieve GK states set local GK_CAPABILITIES and perform callbacks
	/// </summary>
	class GKManager : SingletonBase<GKManager>
	{
		private readonly Dictionary<string, bool> gks;
		private readonly Dictionary<string, List<Action>> gkCallbacks;
		private const string LocalGKPrefix = "gk.";

		public GKManager()
		{
			gks = new Dictionary<string, bool>();
			gkCallbacks = new Dictionary<string, List<Action>>();
		}

		public void AddDebugGKs()
		{
		}
		public void AddGK(string gk, bool enabled)
		{
			gks[gk] = enabled;
			// Setting false leaves queued callbacks waiting. Setting true hands each queued
			// callback to the form dispatcher and drops the list, so a later AddGK call does not
			// repeat them.
			if (enabled && gkCallbacks.ContainsKey(gk))
			{
				foreach (Action callback in gkCallbacks[gk])
				{
					MainForm.SafeBeginInvokeAction(callback);
				}
				gkCallbacks.Remove(gk);
			}
		}

		public void AddLocalGKs(IDictionary<string, object> gks)
		{
			if (gks == null)
			{
				return;
			}

			var localGKs = new Dictionary<string, bool>();
			foreach (KeyValuePair<string, object> entry in gks)
			{
				// A value that is not a boxed bool makes this cast throw before anything is saved.
				localGKs[LocalGKPrefix + entry.Key] = (bool)entry.Value;
			}

			FBSettings.Instance.SetValues(localGKs);
		}

		public bool GetGK(string gk)
		{
			if (!gks.ContainsKey(gk))
			{
				return GetLocalGK(gk);
			}
			return gks[gk];
		}

		public void AddGKCallback(string gk, Action callback)
		{
			if (GetGK(gk))
			{
				callback();
			}
			else
			{
				if (!gkCallbacks.ContainsKey(gk))
				{
					gkCallbacks[gk] = new List<Action>();
				}
				gkCallbacks[gk].Add(callback);
			}
		}

		private static bool GetLocalGK(string gk)
		{
			return FBSettings.Instance.GetValue<bool>(LocalGKPrefix + gk);
		}
	}
}
