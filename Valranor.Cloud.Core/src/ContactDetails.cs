/// <summary>
/// A token issuer read from the domain settings: its name, issuer, audience, key set address and
/// limits.
/// </summary>
internal class ContactDetails
{
    public string Name { get; set; }

    public string Email { get; set; }

    public string Phone { get; set; }

    public string Street { get; set; }

    public string City { get; set; }

    public string Region { get; set; }

    public string PostalCode { get; set; }
}
