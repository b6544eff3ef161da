using Valranor.Cloud.Toolkit.Data;

/// <summary>
/// Checks the request record before the actor runs and returns the record the actor gets.
/// </summary>
internal interface IRecordValidator
{
    Record Validate(Record data);
}
