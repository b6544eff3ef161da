/*
 * Changes a column's definition, first resolving the record and database type as column creation
 * does. When CheckRecordExists asks for a schema check, it only compares type fields. Otherwise it
 * builds description, rename and field-check work through CommandScripts. Every path returns an
 * empty string.
 */
using System;
using System.Text;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.TableActors
{
    internal class UpdateColumn : IRecordProcessor
    {
        public object Perform(Record data)
        {
            string originalTable;
            var modifiedData = CommandScripts.ResolveRecordFields(data, out originalTable);
            bool requiresInformationSchemaCheck;
            var dbType = CommandScripts.CheckRecordExists(modifiedData, originalTable, out requiresInformationSchemaCheck);
            // In this mode, data type, maximum length, precision or scale, when supplied
            // non-empty, must equal the resolved value, ignoring case. "int" against "INT" passes,
            // while "varchar" against "int" or against a missing value throws ArgumentException.
            // No statements are built here.
            if (requiresInformationSchemaCheck)
            {
                var recordedTypeFields = new[] { Field.DataType, Field.MaximumLength, Field.Precision, Field.Scale };
                foreach (var field in recordedTypeFields)
                {
                    var firstValue = data.GetFieldValue(field) as string;
                    if (string.IsNullOrEmpty(firstValue) == false)
                    {
                        var secondValue = modifiedData.GetFieldValue(field) as string;
                        if (firstValue.Equals(secondValue, StringComparison.OrdinalIgnoreCase) == false)
                            throw new ArgumentException("Data type of column cannot be changed. " +
                                                        "The value provided is equal to already persisted type.");
                    }
                }

                return string.Empty;
            }

            if (data.ContainsField(Field.ColumnDescription))
            {
                var sbSql = new StringBuilder(CommandScripts.LookupCachedValue(SchemaHandler.Queries.ModifyTable));
                CommandScripts.AppendRecordStatements(modifiedData, sbSql, originalTable, dbType);
            }

            // Name, data type and maximum length changes share the rename template path, and both
            // this block and the description block can run for one record.
            if (data.ContainsAnyField(new[] { Field.Name, Field.DataType, Field.MaximumLength }))
            {
                var sbSql = new StringBuilder(CommandScripts.LookupCachedValue(SchemaHandler.Queries.RenameColumn));
                CommandScripts.AppendRecordBlock(modifiedData, sbSql, originalTable, dbType);
            }

            CommandScripts.QueueFieldChecks(data, dbType);

            return string.Empty;
        }
    }
}
