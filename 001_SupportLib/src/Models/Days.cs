/*
 * One flag per weekday. All default to false, so a new Days selects no day.
 */
namespace SupportLib.Models
{
    public class Days
    {
        public bool Monday { get; set; }
        public bool Tuesday { get; set; }
        public bool Wednesday { get; set; }
        public bool Thursday { get; set; }
        public bool Friday { get; set; }
        public bool Saturday { get; set; }
        public bool Sunday { get; set; }
    }
}
