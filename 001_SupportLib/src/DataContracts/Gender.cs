/*
 * Gender codes. Null (0) is kept distinct from Unspecified (1).
 */
using MongoDB.Bson.Serialization.Attributes;

using MongoDB.Bson;
using SupportLib.MongoDB;

namespace SupportLib.DataContracts
{
    public enum Gender
    {
        Null = 0,
        Unspecified = 1,
        Female = 2,
        Male = 3
    };
}
