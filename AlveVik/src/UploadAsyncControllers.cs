using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace AlveVik
{
	/// <summary>
	/// This asynchronous controller acts as an abstract layer for uploading data or files in a binary form.
	/// </summary>
	public class UploadMultipartFormAsyncController : AsyncControllerBase
	{
		/// <summary>
		/// Multipart form POST body builder
		/// </summary>
		protected MultipartFormPOSTBodyBuilder multipartFormPOSTBodyBuilder
		{
			get;
		}

		/// <summary>
		/// POST a request with multipart form
		/// </summary>
		/// <param name="parameters">Multipart form constraints</param>
		protected void StartRequest(string parameters)
		{
			WebRequest = new CefWebRequest(RequestBuilder.UserAgent, RequestHelper.BaseUrl + Path)
				.WithDTSGToken(RequestBuilder.CSRFToken);

			WebRequest.UploadDataCompleted += OnUploadDataCompleted;
			string url = RequestHelper.BaseUrl + Path;
			WebRequest.AsyncUploadMultipartForm(url, multipartFormPOSTBodyBuilder);
		}

		/// <summary>
		/// Default ctor
		/// </summary>
		/// <param name="urlPath">Request url path</param>
		/// <param name="responseType">Success response type</param>
		protected UploadMultipartFormAsyncController(string urlPath, ResponseType responseType) : base(urlPath, responseType)
		{
			multipartFormPOSTBodyBuilder = new MultipartFormPOSTBodyBuilder();
		}

		/// <summary>
		/// Event handler when web request uploading data is completed
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnUploadDataCompleted(object sender, UploadDataCompletedEventArgs e)
		{
			switch (responseType)
			{
				case ResponseType.String:
					UploadCompleted(e.Error == null ? e.Result : new byte[0]);
					break;
				case ResponseType.Json:
					IDictionary<string, string> result = new Dictionary<string, string>();
					if (e.Error == null)
					{
						result = ParseResponseAsJson(Encoding.UTF8.GetString(e.Result));
					}
					UploadCompleted(result);
					break;
			}
			WebRequest.UploadDataCompleted -= OnUploadDataCompleted;
		}
	}

	/// <summary>
	/// This asynchronous controller acts as an abstract layer for uploading strings in plain text (not multipart form) based response.
	/// </summary>
	public abstract class UploadStringAsyncController : AsyncControllerBase
	{
		/// <summary>
		/// POST a request with raw content
		/// </summary>
		/// <param name="parameters">POST form data request content-raw string</param>
		protected void StartRequest(string parameters)
		{
			WebRequest = new CefWebRequest(RequestBuilder.UserAgent, RequestHelper.BaseUrl + Path)
				.WithDTSGToken(RequestBuilder.CSRFToken);

			WebRequest.UploadStringCompleted += OnUploadStringCompleted;
			string url = RequestHelper.BaseUrl + Path;
			WebRequest.AsyncUploadString(url, parameters);
		}

		/// <summary>
		/// Default ctor
		/// </summary>
		/// <param name="urlPath">Request url path</param>
		/// <param name="responseType">Success response type</param>
		protected UploadStringAsyncController(string urlPath, ResponseType responseType) : base(urlPath, responseType)
		{
		}

		/// <summary>
		/// Event handler when web request uploading string is completed
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnUploadStringCompleted(object sender, UploadStringCompletedEventArgs e)
		{
			switch (responseType)
			{
				case ResponseType.String:
					UploadCompleted(e.Error == null ? e.Result : string.Empty);
					break;
				case ResponseType.Json:
					IDictionary<string, string> result = new Dictionary<string, string>();
					if (e.Error == null)
					{
						result = ParseResponseAsJson(e.Result);
					}
					UploadCompleted(result);
					break;
			}
			WebRequest.UploadStringCompleted -= OnUploadStringCompleted;
		}
	}
}
