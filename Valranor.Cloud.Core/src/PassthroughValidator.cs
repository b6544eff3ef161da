using Valranor.Cloud.Toolkit.Data;

/// <summary>
/// A singleton validator that returns each record unchanged.
/// </summary>
internal class PassthroughValidator : IRecordValidator
{
    private PassthroughValidator()
    {
    }

    public static PassthroughValidator Instance { get; } = new PassthroughValidator();

    public Record Validate(Record data)
    {
        return data;
    }
}
