using Newtonsoft.Json.Converters;

namespace SupportLib.DataContracts
{
    /// <summary>
    /// Writes and reads the date alone, as yyyy-MM-dd.
    /// </summary>
    public class DateOnlyConverter : IsoDateTimeConverter
    {
        public DateOnlyConverter()
        {
            DateTimeFormat = "yyyy-MM-dd";
        }
    }
}
