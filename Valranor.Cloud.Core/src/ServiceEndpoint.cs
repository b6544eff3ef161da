using System;

/// <summary>
/// A gateway read from the domain settings: its host address and the query that it is called
/// with, the text its answer holds on success and its default scheme, and its credentials.
/// </summary>
internal class ServiceEndpoint
{
    public string Host { get; set; }

    public string Path { get; set; }

    public string Query { get; set; }

    public string Scheme { get; set; }

    public string UserName { get; set; }

    public string Password { get; set; }

    /// <summary>
    /// Set only when a host is configured.
    /// </summary>
    public UriBuilder Builder { get; set; }
}
