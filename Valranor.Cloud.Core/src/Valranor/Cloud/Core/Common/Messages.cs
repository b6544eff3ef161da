namespace Valranor.Cloud.Core.Common
{
    internal static class Messages
    {
        public const string AccessibilityNotGrantedFromIpAddress = "Access is not granted from IP address {0}.";
    }
}
