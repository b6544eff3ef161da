/*
 * Sends each ActionRequest as a JSON POST to one fixed URI and deserializes the reply as an
 * ActionResponse. It then turns an object[] Output into a Record[] for callers.
 */
namespace RalvoRia.ActionServiceReference
{
	using System;
	using System.Runtime.Serialization.Json;
	using System.Net;
	using System.IO;


	public class ActionServicePerformer : IActionService
	{
		private readonly Uri _restPerformUri;
		/// <summary>
		/// Both serializers are built once per instance and reused for every call to Perform.
		/// </summary>
		private readonly DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(ActionRequest));
		private readonly DataContractJsonSerializer _deSerializer = new DataContractJsonSerializer(typeof(ActionResponse));


		public ActionServicePerformer(Uri restPerformUri)
		{
			this._restPerformUri = restPerformUri;
		}

		public ActionResponse Perform(ActionRequest request)
		{
			HttpWebRequest reqptr = (HttpWebRequest)HttpWebRequest.Create(_restPerformUri);
			reqptr.Accept = "application/json; charset=UTF-8";
			reqptr.ContentType = "application/json; charset=UTF-8";
			reqptr.Method = "POST";

			MemoryStream ms = new MemoryStream();
			_serializer.WriteObject(ms, request);
			byte[] data = ms.ToArray();

			ActionResponse response;
			// The request body must be written and its stream closed before GetResponse sends the
			// request. GetResponse throws a WebException for an error HTTP status.
			using (Stream reqStrm = reqptr.GetRequestStream())
			{
				reqStrm.Write(data, 0, data.Length);
			}
			using (WebResponse respptr = reqptr.GetResponse())
			{
				using (Stream respStrm = respptr.GetResponseStream())
				{
					response = _deSerializer.ReadObject(respStrm) as ActionResponse;
				}
			}

			// The check matches only exactly object[]. Each element is cast to Record, so an
			// element of any other type throws InvalidCastException.
			if (response.Output != null && response.Output.GetType() == typeof(object[]))
			{
				object[] objs = (object[])response.Output;
				Record[] records = new Record[objs.Length];
				for (int i = 0; i < objs.Length; i++)
					records[i] = (Record)objs[i];
				response.Output = records;
			}

			return response;
		}
	}
}
