/*
 * Adds no members: a PingLog under its own type, serialized with exactly the same keys.
 */
using System.Runtime.Serialization;
using System;
using MongoDB.Bson.Serialization.Attributes;
using SupportLib.MongoDB;
namespace SupportLib.DataContracts
{
    [Serializable]
    [DataContract]
    public class FillerLog : PingLog
    { }
}
