/*
 * A generic data contract that pairs a results payload of any type with a list of totals and an
 * optional variance.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SupportLib.DataContracts
{
    [DataContract]
    public class AnalyticsData<T>
    {
        [DataMember(Name="results")]
        public T Results { get; set; }

        [DataMember(Name="totals")]
        public IList<double> Totals { get; set; }

        [DataMember(Name="variance")]
        public double? Variance { get; set; }
    }
}
