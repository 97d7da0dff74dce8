/*
 * Sends SMS messages through an HTTP gateway by issuing a GET whose query string carries the
 * credentials, recipient and text. Credentials and the gateway address default to a smsfinder
 * configuration section, which SmsFinderSettings loads once into a static instance, and
 * constructors can override them. Each Send runs asynchronously on a new WebClient and hands the
 * gateway's reply text, or null on failure, to an optional callback.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Security.Application;
using System.Configuration;
using Newtonsoft.Json;

namespace SupportLib.SmsFinderApi
{
	public class SmsFinder : IDisposable
	{
		public static readonly Uri DefaultServiceUrl = new Uri("http://192.168.1.123");

		private WebClient _client;
		
		private static Regex SuccessMatch = new Regex(@"^ID: (\d+)");
		private static Regex FailureMatch = new Regex(@"^Err: (\d+)");
		
		public Uri ServiceUrl { get; set; }
		
		public string Username { get; set; }

		public string Password { get; set; }
		
		/// <summary>
		/// A configured serviceUrl is used when present, else the built-in default address.
		/// </summary>
		public SmsFinder() : this(SmsFinderSettings.Section.ServiceUrl ?? DefaultServiceUrl)
		{
		}
		
		public SmsFinder(Uri serviceUrl)
		{
			ServiceUrl = serviceUrl;
			Username   = SmsFinderSettings.Section.Username;
			Password   = SmsFinderSettings.Section.Password;

			_client = new WebClient();
		}
		
		/// <summary>
		/// Runs the URL constructor first, which loads configured credentials, then replaces them
		/// with the given ones.
		/// </summary>
		public SmsFinder(string username, string password, Uri serviceUrl) : this(serviceUrl)
		{
			Username = username;
			Password = password;
		}
		
		public void Send(string to, string msg, Action<string> callback = null)
		{
			// Every value is URL-encoded; the text passes through TruncateEx with 160 before
			// encoding.
			var query = String.Format("{0}/sendmsg?user={1}&passwd={2}&cat=1&to={3}&text={4}", ServiceUrl, Encoder.UrlEncode(Username), Encoder.UrlEncode(Password), Encoder.UrlEncode(to), Encoder.UrlEncode(msg.TruncateEx(160)));
			
			// Each call has its own client, disposed once its request completes. A failed request
			// gives the callback null.
			var client = new WebClient();
			client.DownloadStringCompleted += (sender, e) => {
				if (callback != null)
					callback(e.Error == null ? e.Result : null);
				
				(e.UserState as WebClient).Dispose();
			};
			// The client rides along as user state so the completion handler disposes the same
			// instance that ran the request.
			client.DownloadStringAsync(new Uri(query), client);
		}
		
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
				_client.Dispose();
		}

		#region IDisposable implementation
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}

	public class SmsFinderSettings : ConfigurationSection
	{
		/// <summary>
		/// Loaded once at type initialization; without a smsfinder section a new empty instance
		/// stands in, so Section is never null.
		/// </summary>
		private static SmsFinderSettings settings = (SmsFinderSettings)(ConfigurationManager.GetSection("smsfinder") ?? new SmsFinderSettings());

		public static SmsFinderSettings Section
		{
			get { return settings; }
		}

		[ConfigurationProperty("username", IsRequired = false)]
		public string Username
		{
			get {
				return (string)this["username"];
			}
			set {
				this["username"] = value;
			}
		}

		[ConfigurationProperty("password", IsRequired = false)]
		public string Password
		{
			get {
				return (string)this["password"];
			}
			set {
				this["password"] = value;
			}
		}

		[ConfigurationProperty("serviceUrl", IsRequired = false)]
		public Uri ServiceUrl
		{
			get {
				return (Uri)this["serviceUrl"];
			}
			set {
				this["serviceUrl"] = value;
			}
		}
		
		/// <summary>
		/// Returning false lets the setters write to the loaded section, which would otherwise be
		/// rejected if the element were read-only.
		/// </summary>
		public override bool IsReadOnly()
		{
			return false;
		}
	}
}
