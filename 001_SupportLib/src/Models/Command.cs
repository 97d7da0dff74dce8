/*
 * Same shape as the contract Command, but without serialization attributes.
 */
namespace SupportLib.Models
{
    public class Command
    {
        public string Name { get; set; }
        public string Arg { get; set; }
    }
}
