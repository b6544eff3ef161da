/*
 * Holds a table as two jagged string arrays, both serialized as data members.
 */
using System.Runtime.Serialization;

namespace Valranor.Cloud.Toolkit.Data
{
    [DataContract(Namespace = "http://valranor.com")]
	public class DataSheet
	{
		[DataMember]
		public string[][] Schema { get; set; }
		[DataMember]
		public string[][] Data { get; set; }
	}
}
