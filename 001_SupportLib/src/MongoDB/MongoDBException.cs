using System;

namespace SupportLib.MongoDB
{
    /// <summary>
    /// Exception type that carries only a message.
    /// </summary>
    public class MongoDBException : Exception
    {
        public MongoDBException(string message) : base(message) { }
    }
}
