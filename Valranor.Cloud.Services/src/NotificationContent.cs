/*
 * Notification payload serialized as a JSON data contract, with icon and sound defaulting to
 * resource values.
 */
using System.Runtime.Serialization;

[DataContract]
internal class NotificationContent
{
    [DataMember(Name = "title")]
    public string Title;

    [DataMember(Name = "body")]
    public string Body;

    [DataMember(Name = "icon")]
    public string Icon = Resources.icon;

    [DataMember(Name = "sound")]
    public string Sound = Resources.sound;
}
