using System;

namespace SupportLib.Models
{
    /// <summary>
    /// Times are held as DateTime, and both ends are nullable.
    /// </summary>
    public class TimeRange
    {
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }
}
