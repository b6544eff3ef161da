using System;

using Valranor.Cloud.Core.Contracts;
using Valranor.Cloud.Core.Providers;
using Valranor.Cloud.Toolkit;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.ExportActors
{
    /// <summary>
    /// Exports Solution to package
    /// </summary>
    internal class ExportSolution : IRecordProcessor, IRecordValidator
    {
        #region Public Methods

        /// <summary>
        /// Validates the input parameters for exporting solution.
        /// </summary>
        /// <param name="data">Input data containing fields solutionid.</param>
        public Record Validate(Record data)
        {
            // No checks are made; Perform uses the record id as supplied.
            return data;
        }

        /// <summary>
        /// Executes the export for solution.
        /// </summary>
        /// <param name="data">Input data containing atleast solutionid</param>
        public object Perform(Record data)
        {
            // The record id serves as the solution id for the related export.
            Byte[] source = DataExporter.ExportRelatedZip(data.GetRecordId());
            data.Fields = new Field[] { new Field { Key = Attributes.data, Value = PayloadCodec.WritePayloadBytes(source, data) } };
            return data;
        }

        #endregion
    }
}
