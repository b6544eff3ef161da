/*
 * Push message for one recipient, carrying a NotificationContent and a priority defaulting to 10.
 * ToJson serializes it through one shared serializer.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;


[DataContract()]
internal class PushNotificationMessage
{
    [DataMember(Name = "to")]
    public string Recipient;

    [DataMember(Name = "priority")]
    public int Priority = 10;

    [DataMember(Name = "notification")]
    public NotificationContent Notification;

    private static readonly DataContractJsonSerializer ser =
        new DataContractJsonSerializer(typeof(PushNotificationMessage));

    public string ToJson()
    {
        MemoryStream stream = new MemoryStream();
        try
        {
            // The bytes are decoded as UTF-8 because the JSON serializer writes UTF-8 to streams.
            ser.WriteObject(stream, this);
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }
        finally
        {
            if (stream != null)
                ((IDisposable)stream).Dispose();
        }
    }
}
