/*
 * Subclasses override whichever UploadCompleted overload fits their reply kind, since the base
 * versions throw NotImplementedException. Dispose releases the request only on the first call.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AlveVik
{
	public abstract class AsyncControllerBase: IDisposable
	{
		protected enum ResponseType { String, Json }

		protected string Path;
		protected string Url { get; private set; }

		internal WebRequest WebRequest;
		private bool disposed;

		protected ResponseType responseType;

		protected AsyncControllerBase(string urlPath, ResponseType responseType)
		{
			Path = urlPath;
			this.responseType = responseType;
		}

		protected virtual void UploadCompleted(byte[] response)
		{
			throw new NotImplementedException();
		}

		protected virtual void UploadCompleted(string response)
		{
			throw new NotImplementedException();
		}

		protected virtual void UploadCompleted(IDictionary <string, string> response)
		{
			throw new NotImplementedException();
		}
		
		/// <summary>
		/// Returns an empty map if the stripped text is not valid JSON, so a malformed reply
		/// produces no entries rather than a reader exception.
		/// </summary>
		protected static IDictionary <string, string> ParseResponseAsJson(string responseString)
		{
			IDictionary <string, string> response = new Dictionary <string, string>();

			responseString = WebResponseUtilities.StripAsyncCSRFShield(responseString);

			try {
				response = JsonConvert.DeserializeObject <IDictionary <string, string>>(responseString);
			} catch (JsonReaderException) { }

			return response;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public virtual void Dispose(bool disposing)
		{
			// The flag makes repeated Dispose calls do nothing.
			if (disposed)
				return;

			// When disposing is false, the request is left untouched.
			if (disposing) {
				WebRequest.Dispose();
			}

			disposed = true;
		}
	}
}
