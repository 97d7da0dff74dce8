/*
 * Wraps a remote subscription and messaging API over HTTP. Each public method of the API class
 * builds a URL from the fixed base, opens its own client, sends the API token header from app
 * settings, makes one request, and throws an Exception carrying the response body when the status
 * is not 200 OK. Lists come back as JSON read by Json.NET, while subscriptions and messages travel
 * as XML through DataContractSerializer, so the subscription types carry both kinds of attribute.
 * No state is kept between calls, so they can be made in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Collections;
using Microsoft.Http;
using Newtonsoft.Json;
using System.Configuration;

namespace SupportLib.SignalHq.v1
{
	/// <summary>
	/// Mapped from the JSON lists reply by its JsonProperty names; created_at must parse as a date
	/// for Json.NET to fill CreatedAt.
	/// </summary>
	public class List
	{
		[JsonProperty("id")]
		public int Id { get; set; }
		
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("created_at")]
		public DateTime CreatedAt { get; set; }

		[JsonProperty("status")]
		public string Status { get; set; }

		[JsonProperty("sms_subscribers")]
		public int SmsSubscribers { get; set; }

		[JsonProperty("email_subscribers")]
		public int EmailSubscribers { get; set; }
	}

	/// <summary>
	/// Namespace is empty, so the XML elements carry no namespace; the DataMember names, hyphens
	/// included, are the element names sent and expected.
	/// </summary>
	[DataContract(Name = "user", Namespace = "")]
	public class User
	{
		[JsonProperty("mobile-phone")]
		[DataMember(Name = "mobile-phone")]
		public string MobilePhone { get; set; }
		
		[JsonProperty("country-calling-code")]
		[DataMember(Name = "country-calling-code")]
		public string CountryCallingCode { get; set; }
		
		[JsonProperty("first-name")]
		[DataMember(Name = "first-name")]
		public string FirstName { get; set; }
		
		[JsonProperty("last-name")]
		[DataMember(Name = "last-name")]
		public string LastName { get; set; }
		
		[JsonProperty("email-address")]
		[DataMember(Name = "email-address")]
		public string EmailAddress { get; set; }
		
		[JsonProperty("zip-code")]
		[DataMember(Name = "zip-code")]
		public string ZipCode { get; set; }
		
		[JsonProperty("birthdate")]
		[DataMember(Name = "birthdate")]
		public string Birthdate { get; set; }
		
		[JsonProperty("gender")]
		[DataMember(Name = "gender")]
		public string Gender { get; set; }
		
		[JsonProperty("home-phone")]
		[DataMember(Name = "home-phone")]
		public string HomePhone { get; set; }
		
		[JsonProperty("street-address")]
		[DataMember(Name = "street-address")]
		public string StreetAddress { get; set; }
		
		[JsonProperty("city")]
		[DataMember(Name = "city")]
		public string City { get; set; }
		
		[JsonProperty("state")]
		[DataMember(Name = "state")]
		public string State { get; set; }
		
		[JsonProperty("internal_id")]
		[DataMember(Name = "internal_id")]
		public int InternalId { get; set; }
		
		[JsonProperty("four_digit_pin")]
		[DataMember(Name = "four_digit_pin")]
		public int PIN { get; set; }
	}
	
	[DataContract(Name = "subscription", Namespace = "")]
	public class Subscription
	{
		[JsonProperty("opt-in-at")]
		[DataMember(Name = "opt-in-at")]
		public string OptInAt { get; set; }
		
		[JsonProperty("subscription-type")]
		[DataMember(Name = "subscription-type")]
		public string SubscriptionType { get; set; }

		/// <summary>
		/// Written as a nested user element; it has no JsonProperty, so any JSON mapping uses the
		/// property name as it stands.
		/// </summary>
		[DataMember(Name = "user")]
		public User User { get; set; }
	}
	
	/// <summary>
	/// Makes the serializer treat the list as a subscriptions root element holding one subscription
	/// element per item.
	/// </summary>
	[CollectionDataContract(Name = "subscriptions", Namespace = "", ItemName = "subscription")]
	public class Subscriptions : List<Subscription>
	{
	}

	[DataContract(Name = "message", Namespace = "")]
	public class Message
	{
		[DataMember(Name = "text")]
		public string Text { get; set; }
		
		[DataMember(Name = "users")]
		public Users Users { get; set; }
	}
	
	/// <summary>
	/// Each number string becomes its own mobile_phone element, e.g. two numbers give a users
	/// element with two mobile_phone children.
	/// </summary>
	[CollectionDataContract(Name = "users", Namespace = "", ItemName = "mobile_phone")]
	public class Users : List<string>
	{
	}

	public class SignalHqApi
	{
		protected const string ServiceUrl = "https://app.signalhq.com/api";
		
		public IEnumerable<List> GetLists()
		{
			var query = String.Format("{0}/lists.json", ServiceUrl);

			using (var client = new HttpClient())
			{
				// The token goes in a request header, read from app settings on each call rather
				// than stored in the class.
				client.DefaultHeaders.Add("api_token", ConfigurationManager.AppSettings["SignalHqApiToken"]);
				client.DefaultHeaders.ContentType = "application/xml";
				
				var result = client.Get(query);

				// Any other status, including another success code such as 201 Created, becomes a
				// plain Exception whose message is the response body.
				if (!result.StatusCode.Equals(HttpStatusCode.OK))
					throw new Exception(result.Content.ReadAsString());

				return JsonConvert.DeserializeObject<IEnumerable<List>>(result.Content.ReadAsString());
			}
		}
		
		public Subscriptions GetSubscriptions(int listId)
		{
			var query = String.Format("{0}/subscription_campaigns/{1}/subscriptions.xml", ServiceUrl, listId);
			
			using (var client = new HttpClient())
			{
				client.DefaultHeaders.Add("api_token", ConfigurationManager.AppSettings["SignalHqApiToken"]);
				client.DefaultHeaders.ContentType = "application/xml";

				var result = client.Get(query);

				if (!result.StatusCode.Equals(HttpStatusCode.OK))
					throw new Exception(result.Content.ReadAsString());
				
				// Reads the XML against the collection contract; the as cast gives null rather
				// than throwing if the object read is of another type.
				var serializer = new DataContractSerializer(typeof(Subscriptions));
				return serializer.ReadObject(result.Content.ReadAsStream()) as Subscriptions;
			}
		}

		public void CreateSubscription(int listId, Subscription subscription)
		{
			var query = String.Format("{0}/subscription_campaigns/{1}/subscriptions.xml", ServiceUrl, listId);
			
			using (var client = new HttpClient())
			{
				client.DefaultHeaders.Add("api_token", ConfigurationManager.AppSettings["SignalHqApiToken"]);
				client.DefaultHeaders.ContentType = "application/xml";

				var serializer = new DataContractSerializer(typeof(Subscription));
				using (var stream = new MemoryStream()) {
					serializer.WriteObject(stream, subscription);
					// Rewinds after writing; left at the end, the stream would give HttpContent
					// nothing to post.
					stream.Seek(0, SeekOrigin.Begin);
					var content = HttpContent.Create(stream);
					
					// Posting stays inside the stream's using block because the content reads from
					// that stream, which must still be open.
					var result = client.Post(query, content);
					
					if (!result.StatusCode.Equals(HttpStatusCode.OK))
						throw new Exception(result.Content.ReadAsString());
				}
			}
		}

		/// <summary>
		/// Sends one text to the listed numbers: they are copied into Users, wrapped with the text
		/// in a Message, written as XML and posted to the campaign's send path.
		/// </summary>
		public void SendMessage(int listId, IEnumerable<string> numbers, string message)
		{
			var query = String.Format("{0}/subscription_campaigns/{1}/send_message_to_subscribers.xml", ServiceUrl, listId);
			
			using (var client = new HttpClient())
			{
				client.DefaultHeaders.Add("api_token", ConfigurationManager.AppSettings["SignalHqApiToken"]);
				client.DefaultHeaders.ContentType = "application/xml";

				var serializer = new DataContractSerializer(typeof(Message));
				
				var users = new Users();
				// AddRange walks numbers once; a null sequence throws here, before any request is
				// made.
				users.AddRange(numbers);

				using (var stream = new MemoryStream()) {
					var msg = new Message {
						Text = message,
						Users = users
					};
					
					serializer.WriteObject(stream, msg);
					stream.Seek(0, SeekOrigin.Begin);
					var content = HttpContent.Create(stream);
					
					var result = client.Post(query, content);
					
					if (!result.StatusCode.Equals(HttpStatusCode.OK))
						throw new Exception(result.Content.ReadAsString());
				}
			}
		}
	}
}
