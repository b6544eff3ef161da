/*
 * Sends each ActionRequest as a JSON POST to one fixed URI and reads the JSON reply back as an
 * ActionResponse. The two serializers are built once per instance and reused for every call. After
 * reading, Perform turns an Output that arrived as a plain object array into a Record array, which
 * is the shape Program casts it to.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;

namespace Zenmero.Solutions.ActionServiceReference
{
    /// <summary>
    /// Provides service methods.
    /// </summary>
    public class ActionServicePerformer : IActionService
    {
        private readonly Uri _restPerformUri;

        private readonly DataContractJsonSerializer _serializer =
            new DataContractJsonSerializer(typeof (ActionRequest));

        private readonly DataContractJsonSerializer _deSerializer =
            new DataContractJsonSerializer(typeof (ActionResponse));

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionServicePerformer"/> class.
        /// </summary>
        /// <param name="restPerformUri">The URI of the service.</param>
        public ActionServicePerformer(Uri restPerformUri)
        {
            _restPerformUri = restPerformUri;
        }

        #region IActionService Members

        /// <summary>
        /// Performs the specified request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>The response.</returns>
        public ActionResponse Perform(ActionRequest request)
        {
            // A new HttpWebRequest is made per call; a non-success HTTP status makes GetResponse
            // throw rather than return an ActionResponse.
            var webRequest = (HttpWebRequest)WebRequest.Create(_restPerformUri);

            webRequest.Accept = "application/json; charset=UTF-8";
            webRequest.ContentType = "application/json; charset=UTF-8";
            webRequest.Method = "POST";

            var requestStream = new MemoryStream();

            // The body is serialized into memory first, so the whole payload exists before the
            // request stream is opened.
            _serializer.WriteObject(requestStream, request);

            byte[] data = requestStream.ToArray();

            using (Stream stream = webRequest.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            ActionResponse response;

            using (var webResponse = webRequest.GetResponse())
            {
                using (Stream stream = webResponse.GetResponseStream())
                {
                    response = _deSerializer.ReadObject(stream) as ActionResponse;
                }
            }

            // Convert an object array output into a Record array.
            if (response.Output != null && response.Output.GetType() == typeof(object[]))
            {
                // Each element is cast to Record, so an element of any other type throws
                // InvalidCastException; an empty array yields an empty Record array.
                var oResult = (object[])response.Output;
                var resRecord = new Record[oResult.Length];

                for (int i = 0; i < oResult.Length; i++)
                    resRecord[i] = (Record)oResult[i];

                response.Output = resRecord;
            }

            return response;
        }

        #endregion
    }
}
