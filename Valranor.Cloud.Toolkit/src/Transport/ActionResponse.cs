/*
 * Carries an error message and an untyped Output value back from an action call.
 */
using System.Runtime.Serialization;

namespace Valranor.Cloud.Toolkit.Transport
{
    [DataContract(Namespace = "http://valranor.com")]
    public class ActionResponse
	{
		[DataMember]
		public string ErrorMessage { get; set; }
		[DataMember]
		public object Output { get; set; }
	}
}
