namespace Valranor.Cloud.Core
{
    /// <summary>
    /// Messages of the action director, by area.
    /// </summary>
    internal static class Map
    {
        internal static class ActionDirector
        {
            internal static class Strings
            {
                public const string DomainNameMustBeSpecified = "Domain name must be specified.";
                public const string InvalidSessionId = "Invalid session id.";
                public const string InvalidActionName = "Invalid action name.";
            }
        }

        internal static class Actions
        {
            internal static class ErrorMessages
            {
                public const string DomainNameMismatch = "The action does not belong to this domain.";
            }
        }

        internal static class Security
        {
            internal static class Authentication
            {
                internal static class ErrorMessages
                {
                    public const string UserNameNotSpecified = "User name must be specified.";
                    public const string UserNameNotSpecifiedInCredentials = "User name or password is not valid.";
                    public const string AccountDisabled = "The account is disabled.";
                }
            }
        }
    }
}
