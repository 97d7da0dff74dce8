/*
 * Sends a subscription request to the MailChimp 1.3 API. ListSubscribe nests the address inside
 * the merge fields, wraps both with the list settings, serializes the whole tree to JSON and posts
 * it. MyJsonDictionary makes each level of nesting serialize as a plain JSON object, because its
 * GetObjectData writes every key as a member. The static JSON helpers run
 * DataContractJsonSerializer over an in-memory stream.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SupportLib
{
    public class MailChimpApi
    {
        /// <summary>
        /// Ends in "?" so the method name can be appended as a query string, giving a URL ending in
        /// ?method=listSubscribe.
        /// </summary>
        protected const string ServiceUrl = "http://us1.api.mailchimp.com/1.3/?";

        public bool ListSubscribe(
            string apikey,
            string id,
            string email,
            string fname,
            string lname,
            string address,
            string city,
            string state,
            string postalCode,
            string country,
            string phone,
            string business)
        {
            using var webClient = new WebClient { Encoding = Encoding.UTF8 };
            var json = new MyJsonDictionary<string, object>();

            // The address parts go into their own object, which becomes the value of the merge
            // field address1.
            var jsonAddr = new MyJsonDictionary<string, object>();
            jsonAddr["addr1"] = address;
            jsonAddr["city"] = city;
            jsonAddr["state"] = state;
            jsonAddr["zip"] = postalCode;
            jsonAddr["country"] = country;

            var jsonMerge = new MyJsonDictionary<string, object>();
            jsonMerge["FNAME"] = fname;
            jsonMerge["LNAME"] = lname;
            jsonMerge["BUSINESS"] = business;
            jsonMerge["address1"] = jsonAddr;
            jsonMerge["phone"] = phone;


            // Add throws on a repeated key, while the indexer used above overwrites an existing
            // key.
            var listSubscribeParam = new MyJsonDictionary<string, object>();
            listSubscribeParam.Add("id", id);
            listSubscribeParam.Add("apikey", apikey);
            listSubscribeParam.Add("merge_vars", jsonMerge);
            listSubscribeParam.Add("email_address", email);
            listSubscribeParam.Add("double_optin", true);
            listSubscribeParam.Add("update_existing", false);
            listSubscribeParam.Add("replace_interests", false);
            listSubscribeParam.Add("send_welcome", true);
            listSubscribeParam.Add("email_type", "html");

            string paramter = SerializeJson(listSubscribeParam);
            string response = webClient.UploadString(string.Format("{0}method=listSubscribe", ServiceUrl),
                                                     "POST", paramter);
            // Only a response body of exactly true counts as success, so any other reply,
            // including an error object, yields false; an HTTP error status instead surfaces as a
            // WebException from UploadString.
            return response.Equals("true");
        }

        protected static string SerializeJson<T>(T obj)
        {
            // Uses the runtime type of obj rather than T, so nested MyJsonDictionary values are
            // handled by their own GetObjectData, and a null obj throws here.
            var serializer = new DataContractJsonSerializer(obj.GetType());
            using (var mem = new System.IO.MemoryStream())
            {
                serializer.WriteObject(mem, obj);
                return Encoding.UTF8.GetString(mem.ToArray());
            }
        }

        protected static T DeserializeJson<T>(string json)
        {
            // The instance exists only to supply its runtime type to the serializer, so T needs a
            // public parameterless constructor.
            T obj = Activator.CreateInstance<T>();
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                var serializer = new DataContractJsonSerializer(obj.GetType());
                return (T)serializer.ReadObject(ms);
            }
        }

        [Serializable]
        public class MyJsonDictionary<K, V> : ISerializable
        {
            private System.Collections.Generic.Dictionary<K, V> dict = new System.Collections.Generic.Dictionary<K, V>();

            public MyJsonDictionary()
            {
            }

            [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
            public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                // The ToString of each key becomes the member name and the value is written as is;
                // a nested MyJsonDictionary value is written through this same method.
                foreach (K key in dict.Keys)
                {
                    info.AddValue(key.ToString(), dict[key]);
                }
            }

            public void Add(K key, V value)
            {
                dict.Add(key, value);
            }

            public V this[K index]
            {
                get
                {
                    return dict[index];
                }
                set
                {
                    dict[index] = value;
                }
            }
        }
    }
}
