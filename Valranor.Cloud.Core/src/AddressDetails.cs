/// <summary>
/// A mail server read from the domain settings: host, port, implicit TLS, the UID to start
/// reading at, the account and its password.
/// </summary>
internal class AddressDetails
{
    public string Line1 { get; set; }

    public string Line2 { get; set; }

    public string Line3 { get; set; }

    public string Town { get; set; }

    public string ZipCode { get; set; }

    public string County { get; set; }

    public string Province { get; set; }
}
