using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Makes the validator and the actor that an action record names. The actors are the classes of
/// Valranor.Cloud.Core.Actors, found by class name; any other name is an outside actor run by
/// ActorRunner.
/// </summary>
internal static class HandlerFactory
{
    private static readonly Dictionary<string, Type> Actors = typeof(HandlerFactory).Assembly.GetTypes()
        .Where(t => !t.IsNested && t.Namespace != null && t.Namespace.StartsWith("Valranor.Cloud.Core.Actors", StringComparison.Ordinal)
                    && (typeof(IRecordProcessor).IsAssignableFrom(t) || typeof(IRecordValidator).IsAssignableFrom(t)))
        .ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// No name passes the record through; an actor that validates its own input checks it;
    /// any other name is an outside validator.
    /// </summary>
    public static IRecordValidator CreateHandler(string name, RecordData data)
    {
        if (string.IsNullOrEmpty(name) || nameof(PassthroughValidator).Equals(name, StringComparison.OrdinalIgnoreCase))
        {
            return PassthroughValidator.Instance;
        }

        if (Actors.TryGetValue(name, out var type) && typeof(IRecordValidator).IsAssignableFrom(type))
        {
            return (IRecordValidator)Activator.CreateInstance(type, true);
        }

        return new ActorRecordValidator(name, data);
    }

    public static IRecordProcessor PrepareRequest(RecordData data)
    {
        if (data.Owner != null && Actors.TryGetValue(data.Owner, out var type) && typeof(IRecordProcessor).IsAssignableFrom(type))
        {
            return (IRecordProcessor)Activator.CreateInstance(type, true);
        }

        return new ActorRunner(data);
    }
}
