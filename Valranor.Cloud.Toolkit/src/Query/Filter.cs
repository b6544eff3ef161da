/*
 * A Filter pairs one FilterOperator with an array of Conditions and an array of child Filters, so
 * filters nest into a tree of any depth.
 */
using System.Runtime.Serialization;

namespace Valranor.Cloud.Toolkit.Query
{
    [DataContract(Namespace = "http://valranor.com")]
	public class Filter
	{
		[DataMember]
		public FilterOperator Operator { get; set; }
        [DataMember]
        public Condition[] Conditions { get; set; }
        [DataMember]
        public Filter[] SubFilters { get; set; }
    }

    [DataContract(Namespace = "http://valranor.com")]
    public enum FilterOperator
    {
        [EnumMember]
        And,
        [EnumMember]
        Or
    }
}
