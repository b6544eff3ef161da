/*
 * Turns a table name and a column-to-value map into a sequence of text commands and runs each one
 * through DbSession. The table command comes first, built from CreateTableCommandFormat with a
 * placeholder replaced by the table name. Then one command per column is built from
 * CreateColumnCommandFormat, with placeholders replaced by the table name, the column key and the
 * column value. Each command is a separate ExecuteScript call, so a failure partway leaves earlier
 * commands already run.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Valranor.Cloud.Core
{
	[Serializable]
	internal class SettingsWriter
	{
		public SettingsWriter(DbSession database, CommandLoader commandSettings)
		{
			_database = database;
			_commandSettings = commandSettings;
		}

		public void SaveSettings(string tableName, Dictionary<string, string> columns, List<string> requiredColumns)
		{
			StringBuilder tableCommand = CreateBuilder(_commandSettings.CreateTableCommandFormat);
			// StringBuilder.Replace changes every occurrence of the placeholder, not only the
			// first.
			ReplaceInBuilder(tableCommand, Module.ax<string>(2195176731u), tableName);
			_database.ExecuteScript(tableCommand);
			foreach (KeyValuePair<string, string> column in columns)
			{
				StringBuilder columnCommand = CreateBuilder(_commandSettings.CreateColumnCommandFormat);
				ReplaceInBuilder(columnCommand, Module.ay<string>(1601640629u), tableName);
				ReplaceInBuilder(columnCommand, Module.ba<string>(1613215555u), column.Key);
				ReplaceInBuilder(columnCommand, Module.ba<string>(859272775u), column.Value);
				// Contains is a linear, case-sensitive scan. Names in requiredColumns that match
				// no column key have no effect.
				if (requiredColumns.Contains(column.Key))
				{
					AppendToBuilder(columnCommand, Module.az<string>(3646723310u));
					AppendToBuilder(columnCommand, _commandSettings.NotNullColumnPrefix);
				}
				// Appended to every column command, after the optional required-column text, so
				// that text always comes before this closing suffix.
				AppendToBuilder(columnCommand, Module.ax<string>(2313732008u));
				_database.ExecuteScript(columnCommand);
			}
		}

		internal static StringBuilder CreateBuilder(string text)
		{
			return new StringBuilder(text);
		}

		internal static StringBuilder ReplaceInBuilder(StringBuilder builder, string oldValue, string newValue)
		{
			return builder.Replace(oldValue, newValue);
		}

		internal static StringBuilder AppendToBuilder(StringBuilder builder, string text)
		{
			return builder.Append(text);
		}

		private readonly DbSession _database;

		private readonly CommandLoader _commandSettings;
	}
}
