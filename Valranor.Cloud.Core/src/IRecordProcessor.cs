using Valranor.Cloud.Toolkit.Data;

/// <summary>
/// An actor: performs an action on the request record and returns its output.
/// </summary>
internal interface IRecordProcessor
{
    object Perform(Record data);
}
