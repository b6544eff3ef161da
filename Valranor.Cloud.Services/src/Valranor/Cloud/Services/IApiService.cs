using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Valranor.Cloud.Services
{
    /// <summary>
    /// The API: {domain}/{entity}/{action} under the instance's api/ address, the body read raw and
    /// the query string taken as further fields; any method, so that a preflight is answered.
    /// </summary>
    [ServiceContract(Namespace = "http://valranor.com")]
    public interface IApiService
    {
        [OperationContract]
        [WebInvoke(Method = "*", UriTemplate = "{domain}/{entity}/{action}", BodyStyle = WebMessageBodyStyle.Bare)]
        Stream Perform(string domain, string entity, string action, Stream inputStream);
    }
}
