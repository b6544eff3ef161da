using System;
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Query;

namespace Valranor.Cloud.Install
{
    /// <summary>
    /// Steps 13 to 19 of the system install: the option set and option entities, their relations to
    /// each other and to the attributes, their first records, and their link to the System solution.
    /// Every step goes to the director in the install session, through DirectorGateway.
    /// </summary>
    [Serializable]
    public class OptionSetInstaller
    {
        private readonly string _sessionId;
        private string _optionSetEntityId;
        private string _optionSetId;
        private string _optionId;

        public OptionSetInstaller(string sessionId)
        {
            _sessionId = sessionId;
        }

        public void CreateOptionSet()
        {
            _optionSetEntityId = DirectorGateway.RegisterAccount(_sessionId, "cloud_optionset", "Option Set", "Option Sets", 5);
        }

        public void CreateOption()
        {
            DirectorGateway.RegisterAccount(_sessionId, "cloud_option", "Option", "Options", 6);
        }

        public void RelateOptionSetToOption()
        {
            int order = 1;
            DirectorGateway.AddColumnRecord(_sessionId, "cloud_optionsetid", "Option Set", "cloud_option", "cloud_optionset", _optionSetEntityId, "cloud_option", ref order);
        }

        public void RelateOptionSetToAttribute()
        {
            int order = 1;
            DirectorGateway.AddColumnRecord(_sessionId, "cloud_optionsetid", "Option Set", "cloud_option", "cloud_optionset", _optionSetEntityId, "cloud_attribute", ref order);
        }

        public void InsertOptionSet()
        {
            _optionSetId = DirectorGateway.SaveOptionalRecord(_sessionId, "cloud_optionset", null) as string;
        }

        public void InsertOption()
        {
            _optionId = DirectorGateway.SaveOptionalRecord(_sessionId, "cloud_option", _optionSetId) as string;
        }

        /// <summary>
        /// Points every attribute of the option type at the option set.
        /// </summary>
        public void UpdateAttributeOptionSet()
        {
            var filter = new Filter
            {
                Conditions = new[] { new Condition { FieldName = "cloud_attribute_type", Operator = ConditionOperator.Equal, Values = new object[] { "cloud_option" } } }
            };
            foreach (var attribute in DirectorGateway.QueryRecords(_sessionId, "cloud_attribute", "cloud_attributeid", filter))
            {
                attribute.SetFieldValue("cloud_optionsetid", _optionSetId, true);
                DirectorGateway.SendDirective(_sessionId, ExtensionInstaller.UpdateDirective, attribute);
            }
        }

        public void RelateSolutionToOptionSetAndOption()
        {
            var solutionId = DirectorGateway.QueryRecord(_sessionId, "cloud_solution", "cloud_solutionid", "System").GetRecordId();
            foreach (var pair in new[] { new[] { "cloud_optionset", _optionSetId }, new[] { "cloud_option", _optionId } })
            {
                var record = new Record
                {
                    EntityName = pair[0],
                    Fields = new[] { DirectorGateway.CreateField(pair[0] + "id", pair[1]), DirectorGateway.CreateField("cloud_solutionid", solutionId) }
                };
                DirectorGateway.SendDirective(_sessionId, ExtensionInstaller.UpdateDirective, record);
            }
        }
    }
}
