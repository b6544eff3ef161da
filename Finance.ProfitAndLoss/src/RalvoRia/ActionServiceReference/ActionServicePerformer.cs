/*
 * Sends each ActionRequest as a JSON POST to one fixed URI and reads the JSON body back as an
 * ActionResponse. The request and response serializers are built once per instance and reused on
 * every call. Bare object arrays in the output are retyped so callers can cast them to Record[].
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;

namespace RalvoRia.ActionServiceReference
{
    public class ActionServicePerformer : IActionService
    {
        private readonly Uri _restPerformUri;
        private readonly DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(ActionRequest));
        private readonly DataContractJsonSerializer _deSerializer = new DataContractJsonSerializer(typeof(ActionResponse));

        public ActionServicePerformer(Uri restPerformUri)
        {
            _restPerformUri = restPerformUri;
        }

        public ActionResponse Perform(ActionRequest request)
        {
            var webRequest = (HttpWebRequest)WebRequest.Create(_restPerformUri);
            webRequest.Accept = "application/json; charset=UTF-8";
            webRequest.ContentType = "application/json; charset=UTF-8";
            webRequest.Method = "POST";
            var mStream = new MemoryStream();

            // The whole request is serialized into memory first so the byte count is known before
            // writing the request stream.
            _serializer.WriteObject(mStream, request);
            byte[] data = mStream.ToArray();

            using (Stream stream = webRequest.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            ActionResponse response;
            // GetResponse throws a WebException on an HTTP error status, so transport failures
            // surface as exceptions, not as ErrorMessage.
            using (WebResponse webResponse = webRequest.GetResponse())
            {
                using (Stream stream = webResponse.GetResponseStream())
                {
                    response = _deSerializer.ReadObject(stream) as ActionResponse;
                }
            }

            // A bare object[] output is copied into a Record[] so callers such as
            // GetTopAccountGroups can cast Output directly. Each element must already be a Record,
            // or the cast throws. Other outputs, such as a DataSheet, pass through unchanged.
            if (response.Output != null && response.Output.GetType() == typeof(object[]))
            {
                var outputs = (object[])response.Output;
                var records = new Record[outputs.Length];

                for (int i = 0; i < outputs.Length; i++)
                    records[i] = (Record)outputs[i];

                response.Output = records;
            }

            return response;
        }

    }
}
