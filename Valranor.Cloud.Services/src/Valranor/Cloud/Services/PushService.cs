using System;
using System.Configuration;
using System.IO;

namespace Valranor.Cloud.Services
{
    /// <summary>
    /// Takes a custom action's assembly sent to the API as base64 and stores it under the installation
    /// root, in CustomActions/&lt;action&gt;/, where the upload that follows finds it by the action's name.
    /// </summary>
    internal static class PushService
    {
        internal static bool StoreAssembly(string customAction, string dllBase64, string dllName)
        {
            string root = ConfigurationManager.AppSettings["Valranor.Cloud.InstallationRootPath"];
            if (string.IsNullOrEmpty(root))
            {
                return false;
            }
            try
            {
                byte[] bytes = Convert.FromBase64String(dllBase64);
                string folder = Path.Combine(root, "CustomActions", customAction);
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, dllName), bytes);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
