/*
 * Names an action to run within a session and carries its input as a Data.Record, all serialized
 * as data members.
 */
using System.Runtime.Serialization;

namespace Valranor.Cloud.Toolkit.Transport
{
    [DataContract(Namespace = "http://valranor.com")]
	public class ActionRequest
	{
		[DataMember]
		public string SessionId { get; set; }
		[DataMember]
		public string ActionName { get; set; }
		[DataMember]
		public Data.Record Input { get; set; }
	}
}
