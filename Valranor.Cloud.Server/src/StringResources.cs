using System;

[System.Diagnostics.DebuggerNonUserCode()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
internal class StringResources {
    
    private static global::System.Resources.ResourceManager resourceMan;

    private static global::System.Globalization.CultureInfo resourceCulture;

    internal StringResources() {
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager ResourceManager {
        get {
            if (AreSame(resourceMan, null)) {
                global::System.Resources.ResourceManager temp = CreateResourceManager(Module.cf<string>(2587413894u), GetAssembly(GetTypeFromHandle(typeof(StringResources).TypeHandle)));
                resourceMan = temp;
            }
            return resourceMan;
        }
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo Culture {
        get {
            return resourceCulture;
        }
        set {
            resourceCulture = value;
        }
    }

    internal static string LocalizedText01 {
        get {
            return GetString(ResourceManager, Module.cf<string>(2761919630u), resourceCulture);
        }
    }

    internal static string LocalizedText02 {
        get {
            return GetString(ResourceManager, Module.cf<string>(1443338228u), resourceCulture);
        }
    }

    internal static string LocalizedText03 {
        get {
            return GetString(ResourceManager, Module.cf<string>(609541791u), resourceCulture);
        }
    }

    internal static string LocalizedText04 {
        get {
            return GetString(ResourceManager, Module.cd<string>(4287521052u), resourceCulture);
        }
    }

    internal static string LocalizedText05 {
        get {
            return GetString(ResourceManager, Module.ch<string>(3733440624u), resourceCulture);
        }
    }

    internal static string LocalizedText06 {
        get {
            return GetString(ResourceManager, Module.cd<string>(1976494122u), resourceCulture);
        }
    }

    internal static string LocalizedText07 {
        get {
            return GetString(ResourceManager, Module.cd<string>(4276151268u), resourceCulture);
        }
    }

    internal static string LocalizedText08 {
        get {
            return GetString(ResourceManager, Module.ce<string>(3545952883u), resourceCulture);
        }
    }

    internal static string LocalizedText09 {
        get {
            return GetString(ResourceManager, Module.cg<string>(2527664493u), resourceCulture);
        }
    }

    internal static string LocalizedText10 {
        get {
            return GetString(ResourceManager, Module.ce<string>(3207762243u), resourceCulture);
        }
    }

    internal static string LocalizedText11 {
        get {
            return GetString(ResourceManager, Module.cd<string>(358775271u), resourceCulture);
        }
    }

    internal static string LocalizedText12 {
        get {
            return GetString(ResourceManager, Module.cg<string>(3506717787u), resourceCulture);
        }
    }

    internal static string LocalizedText13 {
        get {
            return GetString(ResourceManager, Module.cd<string>(2280841118u), resourceCulture);
        }
    }

    internal static string LocalizedText14 {
        get {
            return GetString(ResourceManager, Module.ce<string>(975730935u), resourceCulture);
        }
    }

    internal static string LocalizedText15 {
        get {
            return GetString(ResourceManager, Module.cf<string>(3624659928u), resourceCulture);
        }
    }

    internal static string LocalizedText16 {
        get {
            return GetString(ResourceManager, Module.cd<string>(2269471334u), resourceCulture);
        }
    }

    internal static bool AreSame(object first, object second) {
        return object.ReferenceEquals(first, second);
    }

    internal static global::System.Type GetTypeFromHandle(global::System.RuntimeTypeHandle handle) {
        return global::System.Type.GetTypeFromHandle(handle);
    }

    internal static global::System.Reflection.Assembly GetAssembly(global::System.Type type) {
        return type.Assembly;
    }

    internal static global::System.Resources.ResourceManager CreateResourceManager(string baseName, global::System.Reflection.Assembly assembly) {
        return new global::System.Resources.ResourceManager(baseName, assembly);
    }

    internal static string GetString(global::System.Resources.ResourceManager manager, string name, global::System.Globalization.CultureInfo culture) {
        return manager.GetString(name, culture);
    }
}
