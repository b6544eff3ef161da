using System;
using Valranor.Cloud.Toolkit.Data;

internal class ActorRecordValidator : IRecordValidator
{
    private readonly ActorRunner _actor;

    /// <summary>
    /// Builds the actor with the operation name as its source and parallel output off, so it always
    /// returns a direct result, then restores the caller's record fields.
    /// </summary>
    public ActorRecordValidator(string operationName, RecordData xml)
    {
        var source = xml.Owner;
        var parallelWithOutput = xml.Enabled;
        xml.Owner = operationName;
        xml.Enabled = false;
        _actor = new ActorRunner(xml);
        xml.Owner = source;
        xml.Enabled = parallelWithOutput;
    }

    public Record Validate(Record data)
    {
        string output;
        try
        {
            output = _actor.Perform(data) as string;
        }
        catch (ArgumentException ex)
        {
            if ("ResolvePath under-run".Equals(ex.Message, StringComparison.Ordinal))
            {
                throw new ArgumentException("Invalid Input configuration for actor");
            }

            throw;
        }

        if (string.IsNullOrEmpty(output))
        {
            throw new ArgumentException("Serializer output required");
        }

        // Whitespace-only output is rejected as empty; the first non-space character decides XML
        // or JSON.
        output = output.Trim();
        if (output.Length == 0)
        {
            throw new ArgumentException("Serializer output required");
        }

        string fileType;
        switch (output[0])
        {
            case '<':
                fileType = "XML";
                break;
            case '{':
                fileType = "JSON";
                break;
            default:
                throw new ArgumentException("Serializer output is not XML nor JSON");
        }

        return TemplateHelper.DeserializeRecord(output, fileType);
    }
}
