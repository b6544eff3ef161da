using System;
using Valranor.Cloud.Toolkit.Data;

/// <summary>
/// The values of an action or plug-in record that say how it runs: Id names its plug-ins, Kind
/// their ordering and the actor's log, Owner the actor (an actor class name, or a File\, Url\ or S3\
/// source), Label the input format, Summary the input template, Enabled whether it is queued.
/// </summary>
internal class RecordData
{
    public RecordData(Record action)
    {
        Id = Convert.ToString(action.GetFieldValue("Id"));
        Kind = action.GetFieldValue("Kind") as string;
        Owner = action.GetFieldValue("Owner") as string;
        Label = action.GetFieldValue("Label") as string;
        Summary = action.GetFieldValue("Summary") as string;
        Enabled = Convert.ToBoolean(action.GetFieldValue("Enabled"));
    }

    public string Id { get; }

    public string Kind { get; }

    public string Owner { get; set; }

    public string Label { get; }

    public string Summary { get; }

    public bool Enabled { get; set; }
}
