using System;
using Newtonsoft.Json;

namespace AlveVik
{
	/// <summary>
	/// Web response JSON interpreter
	/// </summary>
	public class WebResponseUtilities
	{
		/// <summary>
		/// Prefix for the async shield text
		/// </summary>
		public static string AsyncCSRFShield = "for (;;);";

		/// <summary>
		/// Strip the shield prefix added by Async
		/// </summary>
		/// <param name="response">The full response</param>
		/// <returns>The stripped response</returns>
		public static string StripAsyncCSRFShield(string response)
		{
			if (!response.StartsWith(AsyncCSRFShield))
			{
				return response;
			}

			return response.Substring(AsyncCSRFShield.Length);
		}
	}
}
