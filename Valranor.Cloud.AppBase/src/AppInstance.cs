/*
 * Loads an app module by type name, wraps it in a host chosen by app type, and then starts and
 * stops that host; Initialize must run before Start or Stop. Deriving from MarshalByRefObject lets
 * it be called across AppDomain boundaries.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Web;

namespace Valranor.Cloud.AppBase
{
    public class AppInstance : MarshalByRefObject
    {
        private IAppHostHandler _proxyModule;

        public void Initialize(string appType, string moduleTypeName)
        {
            // The text after the last comma names the assembly and the text before it the type:
            // "Sample.Module, SampleLib" loads SampleLib.dll from the domain base directory and
            // looks up Sample.Module in it.
            var modTypeIndex = moduleTypeName.LastIndexOf(',');
            var asmPath = AppDomain.CurrentDomain.BaseDirectory + Path.DirectorySeparatorChar + moduleTypeName.Substring(modTypeIndex + 1).Trim() + ".dll";
            var asm = Assembly.LoadFrom(asmPath);
            var typeToLoad = asm.GetType(moduleTypeName.Substring(0, modTypeIndex));
            if (typeToLoad == null) throw new ArgumentException("Could not obtain instance type", moduleTypeName.Substring(0,modTypeIndex));
            var appModuleInstance = Activator.CreateInstance(typeToLoad);
            // The host takes both the module instance and its assembly, because the routing host
            // looks up handler types in that assembly.
            this._proxyModule = AppHostFactory.CreateHost(appType);
            this._proxyModule.Initialize(appModuleInstance, asm);
        }

        public void Start(string hostUrl, NameValueCollection mimeTypes) {
            this._proxyModule.ApplyHeaders(hostUrl, mimeTypes);
        }

        public void Stop() {
            this._proxyModule.Shutdown();
        }
    }
}
