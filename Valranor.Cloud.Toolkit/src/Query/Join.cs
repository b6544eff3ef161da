/*
 * Describes a join to another entity by its alias, its entity name and the field on each side. The
 * join kind is one of the three JoinOperator values, which are serialized by name.
 */
using System.Runtime.Serialization;

namespace Valranor.Cloud.Toolkit.Query
{
    [DataContract(Namespace = "http://valranor.com")]
    public class Join
    {
        [DataMember]
        public JoinOperator Operator { get; set; }
        [DataMember]
        public string ToAlias { get; set; }
        [DataMember]
        public string ToEntity { get; set; }
        [DataMember]
        public string ToField { get; set; }
        [DataMember]
        public string FromField { get; set; }
    }

    [DataContract(Namespace = "http://valranor.com")]
    public enum JoinOperator
    {
        [EnumMember]
        Inner,
        [EnumMember]
        LeftOuter,
        [EnumMember]
        RightOuter
    }
}
