/*
 * Talks to a JSON web service that holds leads, accounts, contacts and invoices, all through one
 * endpoint where an operation parameter picks the action. Callers first Login to get a Session,
 * pass it to Query, the Retrieve wrapper and the Create and Update wrappers, and finish with
 * Logout. Every call opens its own WebClient, so the session name is the only state carried
 * between calls. Records are turned to and from JSON with DataContractJsonSerializer, and replies
 * are read into vTigerResult, whose success, result and error fields mirror the reply envelope.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Security.Cryptography;
using System.Web;

namespace SupportLib.vTigerApi
{
	public class vTiger
	{
		/// <summary>
		/// Holds what later calls need after Login: sessionName goes into every request's query or
		/// form, and userId is kept as the service returned it.
		/// </summary>
		public class Session
		{
			public string userId { get; set; }
			public string sessionName { get; set; }
		}
		
		protected const string ServiceUrl = "https://crm.example/webservice.php";

		/// <summary>
		/// Two-step login: fetch a challenge token for the user, then post the MD5 hex of that
		/// token followed by a fixed key string as accessKey. Returns null if either reply carries
		/// an error, so callers must check the result before use.
		/// </summary>
		public Session Login(string username)
		{
			// Setting UTF8 on the client makes DownloadString decode the JSON reply as UTF-8.
			using var client = new WebClient { Encoding = Encoding.UTF8 };
			// The challenge is requested for the same username that then logs in with its token.
			var result = DeserializeJson<Response>(client.DownloadString(String.Format("{0}?operation=getchallenge&username={1}", ServiceUrl, HttpUtility.UrlEncode(username))));

			if (result.error != null)
				return null;
			
			var parameters = new NameValueCollection();
			parameters.Add("operation", "login");
			parameters.Add("username", username);
			// E.g. a token T gives an accessKey of 32 lowercase hex digits, the MD5 of T with the
			// key string appended.
			parameters.Add("accessKey", ComputeMD5Hash(String.Format("{0}ACCESS_KEY_PLACEHOLDER", result.result.token)));
			
			// UploadValues posts the collection form-encoded and returns raw bytes, which are
			// decoded here as UTF-8 because this call does not use the client's Encoding.
			var responseJson = System.Text.Encoding.UTF8.GetString(client.UploadValues(ServiceUrl, "POST", parameters));
			
			var accountsResult = DeserializeJson<Response>(responseJson);
			
			if (accountsResult.error != null)
				return null;

			// Do describe
			client.DownloadString(String.Format("{0}?sessionName={1}&operation=describe&elementType=Leads", ServiceUrl, accountsResult.result.sessionName));
			
			// Only sessionName and userId are copied out of the login reply.
			return new Session
			{
				userId = accountsResult.result.userId,
				sessionName = accountsResult.result.sessionName
			};
		}
		
		/// <summary>
		/// Returns null instead of the reply when it carries an error, so a non-null result means
		/// the reply had no error.
		/// </summary>
		public Response Logout(Session session)
		{
			using var client = new WebClient { Encoding = Encoding.UTF8 };
			var result = DeserializeJson<Response>(client.DownloadString(String.Format("{0}?operation=logout&sessionName={1}", ServiceUrl, session.sessionName)));

			if (result.error != null)
				return null;

			return result;
		}

		/// <summary>
		/// Prints the raw JSON description of the named module to the console instead of returning
		/// it.
		/// </summary>
		public void Describe(Session session, string module)
		{
			using var client = new WebClient { Encoding = Encoding.UTF8 };
			Console.WriteLine(client.DownloadString(String.Format("{0}?operation=describe&sessionName={1}&elementType={2}", ServiceUrl, session.sessionName, module)));
		}

		/// <summary>
		/// The query text is URL-encoded into the GET; T is the type the reply's result field is
		/// read as.
		/// </summary>
		public vTigerResult<T> Query<T>(Session session, string query)
		{
			using var client = new WebClient { Encoding = Encoding.UTF8 };
			return DeserializeJson<vTigerResult<T>>(client.DownloadString(String.Format("{0}?operation=query&sessionName={1}&query={2}", ServiceUrl, session.sessionName, HttpUtility.UrlEncode(query))));
		}
		
		public vTigerResult<LeadsResult> CreateLead(Session session, Leads lead)
		{
			return Create<LeadsResult, Leads>(session, lead);
		}

		public vTigerResult<AccountsResult> CreateAccount(Session session, Accounts account)
		{
			return Create<AccountsResult, Accounts>(session, account);
		}
		
		public vTigerResult<AccountsResult> UpdateAccount(Session session, Accounts account)
		{
			return Update<AccountsResult, Accounts>(session, account);
		}
		
		public vTigerResult<Accounts> RetrieveAccount(Session session, string id)
		{
			return Retrieve<Accounts>(session, id);
		}
		
		public vTigerResult<InvoiceResult> CreateInvoice(Session session, Invoice invoice)
		{
			return Create<InvoiceResult, Invoice>(session, invoice);
		}

		public vTigerResult<ContactsResult> CreateContact(Session session, Contacts contact)
		{
			return Create<ContactsResult, Contacts>(session, contact);
		}

		/// <summary>
		/// Posts a new record of type T and reads the reply's result as K. The elementType sent is
		/// T's simple class name, so the class names Leads, Accounts, Invoice and Contacts become
		/// the module names the service receives.
		/// </summary>
		protected vTigerResult<K> Create<K,T>(Session session, T element)
		{
			using var client  = new WebClient();
			var typeStr = typeof(T).ToString();
			
			var parameters = new NameValueCollection();
			parameters.Add("operation", "create");
			parameters.Add("sessionName", session.sessionName);
			// The element travels as a JSON string inside the form post, not as separate form
			// fields.
			parameters.Add("element", SerializeJson<T>(element));
			// E.g. for T = Leads, ToString gives the namespace-qualified name, and the text after
			// its last dot, Leads, is what gets sent.
			parameters.Add("elementType", typeStr.Substring(typeStr.LastIndexOf(".") + 1));
			
			var responseJson = System.Text.Encoding.UTF8.GetString(client.UploadValues(ServiceUrl, "POST", parameters));

			return DeserializeJson<vTigerResult<K>>(responseJson);
		}
		
		protected vTigerResult<T> Retrieve<T>(Session session, string id)
		{
			using var client = new WebClient { Encoding = Encoding.UTF8 };
			return DeserializeJson<vTigerResult<T>>(client.DownloadString(String.Format("{0}?operation=retrieve&sessionName={1}&id={2}", ServiceUrl, session.sessionName, HttpUtility.UrlEncode(id))));
		}

		/// <summary>
		/// Unlike Create, no elementType is sent, so the posted JSON is the only description of the
		/// record; Accounts includes its id field in that JSON.
		/// </summary>
		protected vTigerResult<K> Update<K,T>(Session session, T element)
		{
			using var client  = new WebClient();
			
			var parameters = new NameValueCollection();
			parameters.Add("operation", "update");
			parameters.Add("sessionName", session.sessionName);
			parameters.Add("element", SerializeJson<T>(element));
			
			var responseJson = System.Text.Encoding.UTF8.GetString(client.UploadValues(ServiceUrl, "POST", parameters));

			return DeserializeJson<vTigerResult<K>>(responseJson);
		}

		/// <summary>
		/// Writes each digest byte as two lowercase hex digits, giving 32 characters; e.g. a digest
		/// starting with bytes 0x0a and 0xff starts 0aff.
		/// </summary>
		protected static string ComputeMD5Hash(string input)
		{
			var data = MD5.Create().ComputeHash(System.Text.Encoding.Default.GetBytes(input));
			var sBuilder = new StringBuilder();
			
			foreach (var b in data)
				sBuilder.AppendFormat("{0:x2}", b);
			
			return sBuilder.ToString();
		}
		
		/// <summary>
		/// Uses the runtime type of obj rather than T, so a subclass is written with its own
		/// contract; a null obj throws at GetType.
		/// </summary>
		protected static string SerializeJson<T>(T obj)
		{
			var serializer = new DataContractJsonSerializer(obj.GetType());
			using (var stream = new MemoryStream())
			{
				serializer.WriteObject(stream, obj);
				return Encoding.UTF8.GetString(stream.ToArray());
			}
		}
		
		/// <summary>
		/// Creates a throwaway T only to get its type, so T needs a public parameterless
		/// constructor. The string is fed as UTF-16 bytes, and the JSON reader detects that
		/// encoding.
		/// </summary>
		protected static T DeserializeJson<T>(string json)
		{
			var obj = Activator.CreateInstance<T>();
			using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(json)))
			{
				var serializer = new DataContractJsonSerializer(obj.GetType());
				return (T)serializer.ReadObject(stream);
			}
		}
	}
	
	/// <summary>
	/// Adds nothing to LoginResult; it is a second name for the same fields.
	/// </summary>
	public class Result : LoginResult
	{

	}
	
	/// <summary>
	/// A DataMember with no Name maps each field by its own spelling, so JSON keys must match these
	/// names and their case exactly.
	/// </summary>
	[DataContract]
	public class LoginResult
	{
		[DataMember]
		public string token;
		[DataMember]
		public string serverTime;
		[DataMember]
		public string expireTime;
		[DataMember]
		public string sessionName;
		[DataMember]
		public string userId;
		[DataMember]
		public string version;
		[DataMember]
		public string vtigerVersion;
	}
	
	[DataContract]
	public class ErrorObject
	{
		[DataMember]
		public string code;
		[DataMember]
		public string message;
	}
	
	/// <summary>
	/// With no DataContract on the class, the serializer takes every public field, so these
	/// DataMember marks do not change what is written.
	/// </summary>
	public class Contacts
	{
		[DataMember]
		public string firstname;
		[DataMember]
		public string lastname;
		[DataMember]
		public string phone;
		[DataMember]
		public string mobile;
		[DataMember]
		public string homephone;
		[DataMember]
		public string account_id;
		[DataMember]
		public string fax;
		[DataMember]
		public string email;
		[DataMember]
		public string assigned_user_id;
		[DataMember]
		public string othercity;
		[DataMember]
		public string otherstate;
		[DataMember]
		public string otherzip;
		[DataMember]
		public string othercountry;
	}
	
	/// <summary>
	/// An empty contract: the serializer skips every key of the reply's result, so a create call
	/// yields only success and error.
	/// </summary>
	[DataContract]
	public class ContactsResult
	{

	}
	
	[DataContract]
	public class Invoice
	{
		[DataMember]
		public string subject;
		[DataMember]
		public string description;
		[DataMember]
		public string account_id;
		[DataMember]
		public string assigned_user_id;
		[DataMember]
		public string customerno;
		[DataMember]
		public string contact_id;
		[DataMember]
		public string vtiger_purchaseorder;
		[DataMember]
		public string bill_street;
		[DataMember]
		public string bill_city;
		[DataMember]
		public string bill_state;
		[DataMember]
		public string bill_code;
		[DataMember]
		public string bill_country;
		[DataMember]
		public string ship_street;
		[DataMember]
		public string ship_city;
		[DataMember]
		public string ship_state;
		[DataMember]
		public string ship_code;
		[DataMember]
		public string ship_country;
		[DataMember]
		public string hdnGrandTotal;
		[DataMember]
		public string hdnSubTotal;
		[DataMember]
		public string invoicedate;
		[DataMember]
		public string invoicestatus;
		[DataMember]
		public string productid;
		[DataMember]
		public string currency_id;
		[DataMember]
		public string balance;
		/// <summary>
		/// Sent under the key LineItems, with this casing, as a JSON array of line item objects.
		/// </summary>
		[DataMember]
		public List<LineItem> LineItems;
	}
	
	[DataContract]
	public class LineItem
	{
		[DataMember]
		public string productid;
		[DataMember]
		public string listprice;
		[DataMember]
		public string quantity;
		[DataMember]
		public string tax1;
		[DataMember]
		public string tax2;
		[DataMember]
		public string tax3;
	}
	
	[DataContract]
	public class InvoiceResult
	{
		
	}
	
	/// <summary>
	/// Serves both as the element for create and update and as the result type of RetrieveAccount.
	/// </summary>
	[DataContract]
	public class Accounts
	{
		[DataMember]
		public string id;
		
		[DataMember]
		public string accountname;
		
		[DataMember]
		public string phone;
		
		[DataMember]
		public string fax;
		
		[DataMember]
		public string email1;
		
		[DataMember]
		public string bill_street;
		
		[DataMember]
		public string bill_city;
		
		[DataMember]
		public string bill_state;
		
		[DataMember]
		public string bill_code;
		
		[DataMember]
		public string bill_country;
		
		[DataMember]
		public string assigned_user_id;
		
		[DataMember]
		public string accounttype;
		
		[DataMember]
		public string cf_776; // Portal Login
		
		[DataMember]
		public string cf_778; // Portal Password
		
		/// <summary>
		/// Write-only aliases that store into the custom fields; having no DataMember mark, they
		/// add nothing to the JSON themselves.
		/// </summary>
		public string revel_portal_login
		{
			set {
				cf_776 = value;
			}
		}
		
		public string revel_portal_password
		{
			set {
				cf_778 = value;
			}
		}
	}
	
	[DataContract]
	public class AccountsResult
	{
		[DataMember]
		public string id;
		
		[DataMember]
		public string accountname;

		[DataMember]
		public string account_no;
	}
	
	[DataContract]
	public class Leads
	{
		[DataMember]
		public string firstname;
		
		[DataMember]
		public string lastname;
		
		[DataMember]
		public string company;
		
		[DataMember]
		public string city;
		
		[DataMember]
		public string state;
		
		[DataMember]
		public string code;
		
		[DataMember]
		public string country;
		
		[DataMember]
		public string email;

		[DataMember]
		public string phone;
		
		[DataMember]
		public string assigned_user_id;

		[DataMember]
		public string cf_780; // Portal Login
		
		[DataMember]
		public string cf_782; // Portal Password
		
		/// <summary>
		/// Same pattern as in Accounts, writing into this record type's own custom fields.
		/// </summary>
		public string revel_portal_login
		{
			set {
				cf_780 = value;
			}
		}
		
		public string revel_portal_password
		{
			set {
				cf_782 = value;
			}
		}
	}
	
	[DataContract]
	public class LeadsResult
	{

	}
	
	/// <summary>
	/// Envelope for the typed replies: a key missing from the reply leaves its field at the
	/// default, so error stays null when no error is sent.
	/// </summary>
	[DataContract]
	public class vTigerResult<T>
	{
		[DataMember]
		public bool success;
		[DataMember]
		public T result;
		[DataMember]
		public ErrorObject error;
	}
}
