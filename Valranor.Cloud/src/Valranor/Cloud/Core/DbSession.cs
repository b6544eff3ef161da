/*
 * Wraps one database command built from a connection string and runs text on it in three ways: a
 * check that expects a single scalar, a whole script, or one formatted statement per dictionary
 * entry. Each public run method sets the command text and waits briefly if the connection is still
 * connecting. It then opens the connection if it is not open, executes, and closes it in a finally
 * block, so the connection is open only during a call. Only the connection string is serialized,
 * and OnDeserialization builds a fresh command from it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;
using System.Text;

namespace Valranor.Cloud.Core
{
	[Serializable]
	internal class DbSession : IDeserializationCallback
	{
		/// <summary>
		/// Reads and writes the timeout on the current command. Because the command is rebuilt
		/// after deserialization, a value set before serialization is not restored.
		/// </summary>
		public int CommandTimeout
		{
			get
			{
				return GetCommandTimeout(_command);
			}
			set
			{
				SetCommandTimeout(_command, value);
			}
		}

		public DbSession(string connectionString)
		{
			// Stored before the command is created because OnDeserialization needs it to rebuild
			// the command later.
			_connectionString = connectionString;
			_command = CreateCommand(CreateDirector(), _connectionString);
		}

		public void OnDeserialization(object sender)
		{
			// Without this, a deserialized instance would keep a null command and every run method
			// would throw.
			_command = CreateCommand(CreateDirector(), _connectionString);
		}

		/// <summary>
		/// Returns true only when the scalar converts to exactly 1. Any exception while waiting,
		/// opening, executing or converting returns false with the exception's message, and the
		/// connection is still closed by the finally block.
		/// </summary>
		public bool TryVerifyConnection(out string errorMessage)
		{
			SetCommandText(_command, Module.ba<string>(2892411731u));
			int result;
			try
			{
				if (GetConnectionState(GetConnection(_command)) == ConnectionState.Connecting)
				{
					WaitWhileConnecting();
				}
				if (GetConnectionState(GetConnection(_command)) != ConnectionState.Open)
				{
					OpenConnection(GetConnection(_command));
				}
				// A null scalar converts to 0 and gives false. A scalar that cannot be converted
				// throws, and that exception is reported through errorMessage.
				result = ToInt32Result(ExecuteScalar(_command));
			}
			catch (Exception ex)
			{
				errorMessage = GetErrorMessage(ex);
				return false;
			}
			finally
			{
				CloseConnection(GetConnection(_command));
			}
			errorMessage = "";
			return result == 1;
		}

		public void ExecuteScript(StringBuilder script)
		{
			SetCommandText(_command, ToText(script));
			try
			{
				if (GetConnectionState(GetConnection(_command)) == ConnectionState.Connecting)
				{
					WaitWhileConnecting();
				}
				if (GetConnectionState(GetConnection(_command)) != ConnectionState.Open)
				{
					OpenConnection(GetConnection(_command));
				}
				ExecuteNonQuery(_command);
			}
			finally
			{
				CloseConnection(GetConnection(_command));
			}
		}

		/// <summary>
		/// Opens the connection once and runs one statement per entry. The format gets {0} as name,
		/// {1} as a fresh GUID string, {2} as the key, and {3} as the value after a text
		/// replacement. Exceptions propagate, and nothing here undoes statements already run for
		/// earlier entries. An empty dictionary opens and closes the connection without running
		/// anything.
		/// </summary>
		public void ExecuteFormatted(string commandFormat, string name, Dictionary<string, string> values)
		{
			try
			{
				if (GetConnectionState(GetConnection(_command)) == ConnectionState.Connecting)
				{
					WaitWhileConnecting();
				}
				if (GetConnectionState(GetConnection(_command)) != ConnectionState.Open)
				{
					OpenConnection(GetConnection(_command));
				}
				foreach (KeyValuePair<string, string> pair in values)
				{
					_command.CommandText = string.Format(commandFormat, new object[]
					{
						name,
						Guid.NewGuid().ToString(Module.az<string>(212593335u)),
						pair.Key,
						pair.Value.Replace(Module.ay<string>(3503972410u), Module.az<string>(784436147u))
					});
					_command.ExecuteNonQuery();
				}
			}
			finally
			{
				_command.Connection.Close();
			}
		}

		/// <summary>
		/// Polls every 100 ms for at most about 4 seconds, which is roughly 40 checks. If the
		/// connection is still connecting at the deadline, this returns anyway and the caller goes
		/// on to call Open.
		/// </summary>
		private void WaitWhileConnecting()
		{
			DateTime deadline = DateTime.UtcNow.AddSeconds(4.0);
			while (_command.Connection.State == ConnectionState.Connecting && DateTime.UtcNow < deadline)
			{
				System.Threading.Thread.Sleep(100);
			}
		}

		internal static int GetCommandTimeout(IDbCommand command)
		{
			return command.CommandTimeout;
		}

		internal static void SetCommandTimeout(IDbCommand command, int timeout)
		{
			command.CommandTimeout = timeout;
		}

		internal static ActionDirector CreateDirector()
		{
			return new ActionDirector();
		}

		/// <summary>
		/// Each command comes from a new ActionDirector, and GetDbCommand decides how it is set up.
		/// </summary>
		internal static IDbCommand CreateCommand(ActionDirector director, string connectionString)
		{
			return director.GetDbCommand(connectionString);
		}

		internal static void SetCommandText(IDbCommand command, string text)
		{
			command.CommandText = text;
		}

		internal static IDbConnection GetConnection(IDbCommand command)
		{
			return command.Connection;
		}

		internal static ConnectionState GetConnectionState(IDbConnection connection)
		{
			return connection.State;
		}

		internal static void OpenConnection(IDbConnection connection)
		{
			connection.Open();
		}

		internal static object ExecuteScalar(IDbCommand command)
		{
			return command.ExecuteScalar();
		}

		internal static int ToInt32Result(object value)
		{
			return Convert.ToInt32(value);
		}

		internal static string GetErrorMessage(Exception ex)
		{
			return ex.Message;
		}

		internal static void CloseConnection(IDbConnection connection)
		{
			connection.Close();
		}

		internal static string ToText(object value)
		{
			return value.ToString();
		}

		internal static int ExecuteNonQuery(IDbCommand command)
		{
			return command.ExecuteNonQuery();
		}

		/// <summary>
		/// Rebuilt from _connectionString in the constructor and in OnDeserialization rather than
		/// serialized.
		/// </summary>
		[NonSerialized]
		private IDbCommand _command;

		private readonly string _connectionString;
	}
}
