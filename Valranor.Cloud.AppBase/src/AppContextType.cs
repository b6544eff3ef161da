/*
 * Enumerates two context kinds: Web as 0 and Net as 1.
 */
namespace Valranor.Cloud.AppBase
{
    public enum AppContextType
    {
        Web = 0,
        Net = 1,
    }
}
