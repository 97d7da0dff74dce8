/*
 * Both ends are nullable, so either end may be left open.
 */
using System;

namespace SupportLib.Models
{
    public class DateRange
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
