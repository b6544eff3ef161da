/*
 * Declares an internal host contract that initializes from a context object and assembly, applies
 * a named set of headers, and shuts down.
 */
using System.Collections.Specialized;
using System.Reflection;

internal interface IAppHostHandler
{
    void Initialize(object context, Assembly assembly);

    void ApplyHeaders(string name, NameValueCollection headers);

    void Shutdown();
}
