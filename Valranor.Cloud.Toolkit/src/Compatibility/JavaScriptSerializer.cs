namespace Valranor.Cloud.Toolkit.Compatibility
{
    /// <summary>
    /// The framework's JSON serializer, under the name the token validator uses.
    /// </summary>
    public class JavaScriptSerializer : System.Web.Script.Serialization.JavaScriptSerializer
    {
    }
}
