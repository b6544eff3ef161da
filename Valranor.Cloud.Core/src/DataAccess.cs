/*
 * Runs SQL text against the database whose connection string is held in
 * NamedCache.Current.FolderPath, and returns the results as Record/Field arrays, string rows or
 * scalars. Each public method builds a fresh command through PrepareCommand, which calls
 * CreateCommand. CreateCommand chooses SqlClient, ODBC, or a provider assembly loaded from the
 * Providers folder, based on a leading provider=...; prefix. Each loaded provider is cached by
 * name in providerFactories as emitted constructor delegates, so its assembly loads once. Every
 * query opens the connection, executes, and closes it in a finally block, while ReadFields and
 * ReadValue normalise the column values that readers return.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using Valranor.Cloud.Toolkit.Data;

internal static class DataAccess
{
    /// <summary>
    /// Calls a provider's parameterless command constructor, emitted in LoadProviderFactory; it
    /// returns object so that one delegate type serves every provider.
    /// </summary>
    private delegate object CommandFactory();

    /// <summary>
    /// Calls a provider's connection constructor that takes the connection string; it is also
    /// emitted in LoadProviderFactory.
    /// </summary>
    private delegate object ConnectionFactory(string connectionString);

    /// <summary>
    /// Holds the pair of constructor delegates for one provider, stored in providerFactories under
    /// the lowercase provider name.
    /// </summary>
    private class ProviderFactory
    {
        public CommandFactory CreateCommand;

        public ConnectionFactory CreateConnection;
    }

    /// <summary>
    /// Keyed by the trimmed, lowercased text between provider= and the first ';'; sqlserver and
    /// ODBC commands are built directly and never stored here.
    /// </summary>
    private static IDictionary<string, ProviderFactory> providerFactories = new ConcurrentDictionary<string, ProviderFactory>();

    public static void ExecuteCommand(StringBuilder Query)
    {
        IDbCommand cmd = PrepareCommand(Query);
        try
        {
            cmd.Connection.Open();
            cmd.ExecuteNonQuery();
        }
        finally
        {
            // Runs in finally so the connection is closed even when the statement throws.
            cmd.Connection.Close();
        }
    }

    public static Valranor.Cloud.Toolkit.Data.Record QuerySingleRecord(StringBuilder Query, string entityName)
    {
        IDbCommand cmd = PrepareCommand(Query);
        try
        {
            cmd.Connection.Open();
            IDataReader drTasks = cmd.ExecuteReader();
            bool hasRow = drTasks.Read();
            // Only the first row is read and any further rows are ignored; when there are no rows
            // the method returns null instead of a Record.
            Valranor.Cloud.Toolkit.Data.Field[] array = hasRow ? ReadFields(drTasks) : null;
            if (!hasRow)
            {
                return null;
            }
            return new Valranor.Cloud.Toolkit.Data.Record
            {
                EntityName = entityName,
                Fields = array
            };
        }
        finally
        {
            cmd.Connection.Close();
        }
    }

    /// <summary>
    /// Builds one Record per row, each with the same entityName; an empty result gives an empty
    /// array, not null.
    /// </summary>
    public static Valranor.Cloud.Toolkit.Data.Record[] QueryRecords(StringBuilder Query, string entityName)
    {
        List<Valranor.Cloud.Toolkit.Data.Record> list = new List<Valranor.Cloud.Toolkit.Data.Record>();
        IDbCommand cmd = PrepareCommand(Query);
        try
        {
            cmd.Connection.Open();
            IDataReader drTasks = cmd.ExecuteReader();
            while (drTasks.Read())
            {
                list.Add(new Valranor.Cloud.Toolkit.Data.Record
                {
                    EntityName = entityName,
                    Fields = ReadFields(drTasks)
                });
            }
        }
        finally
        {
            cmd.Connection.Close();
        }
        return list.ToArray();
    }

    /// <summary>
    /// The default dateFormat writes DateTime columns as a four-digit year, two-digit month and
    /// day, and 24-hour time, with a literal T between date and time and a literal Z appended as
    /// text, without converting the value to UTC.
    /// </summary>
    public static string[][] QueryStringRows(StringBuilder Query, string dateFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'")
    {
        List<string[]> list = new List<string[]>();
        IDbCommand cmd = PrepareCommand(Query);
        try
        {
            cmd.Connection.Open();
            IDataReader drTasks = cmd.ExecuteReader();
            // The column count is read once and sizes every row array.
            int fieldCount = drTasks.FieldCount;
            while (drTasks.Read())
            {
                string[] array = new string[fieldCount];
                for (int i = 0; i < fieldCount; i++)
                {
                    // Convert.ToString turns the null that ReadValue returns for DBNull into an
                    // empty string, and booleans into True or False.
                    array[i] = Convert.ToString(ReadValue(drTasks, i, dateFormat));
                }
                list.Add(array);
            }
        }
        finally
        {
            cmd.Connection.Close();
        }
        return list.ToArray();
    }

    /// <summary>
    /// Convert.ToInt32 gives 0 when ExecuteScalar returns null because the query produced no rows.
    /// </summary>
    public static int ExecuteScalarInt(StringBuilder Query)
    {
        object obj = ExecuteScalar(Query);
        return Convert.ToInt32(obj);
    }

    public static object ExecuteScalar(StringBuilder Query)
    {
        IDbCommand cmd = PrepareCommand(Query);
        try
        {
            cmd.Connection.Open();
            return cmd.ExecuteScalar();
        }
        finally
        {
            cmd.Connection.Close();
        }
    }

    /// <summary>
    /// Example: "provider=MySql; Server=x" yields the provider "mysql", and " Server=x" (text after
    /// the first ';') is passed to the MySQL connection. A string that does not start with
    /// provider, or has no '=' before its first ';', goes unchanged to ODBC.
    /// </summary>
    public static IDbCommand CreateCommand(string connectionString)
    {
        if (connectionString.StartsWith("provider", StringComparison.OrdinalIgnoreCase))
        {
            int equalsIndex;
            int separatorIndex;
            if ((equalsIndex = connectionString.IndexOf('=')) > 0 && (separatorIndex = connectionString.IndexOf(';')) > equalsIndex)
            {
                string provider = connectionString.Substring(equalsIndex + 1, separatorIndex - equalsIndex - 1).Trim().ToLowerInvariant();
                connectionString = connectionString.Substring(separatorIndex + 1);
                ProviderFactory factory;
                // A cache hit skips the switch, so a provider is resolved from its assembly only
                // once.
                if (providerFactories.TryGetValue(provider, out factory))
                {
                    IDbCommand cachedCommand = (IDbCommand)factory.CreateCommand();
                    cachedCommand.Connection = (IDbConnection)factory.CreateConnection(connectionString);
                    return cachedCommand;
                }
                string assemblyName;
                string className;
                switch (provider)
                {
                    case "mysql":
                        assemblyName = "MySql.Data.dll";
                        className = "MySql.Data.MySqlClient.MySql";
                        break;
                    case "npgsql":
                        assemblyName = "Npgsql.dll";
                        className = "Npgsql.Npgsql";
                        break;
                    case "oracle":
                        assemblyName = "Oracle.ManagedDataAccess.dll";
                        className = "Oracle.ManagedDataAccess.Client.Oracle";
                        break;
                    case "sqlserver":
                        // SQL Server uses the referenced SqlClient types directly, so it needs no
                        // assembly load and no cache entry.
                        SqlCommand sqlCommand = new SqlCommand();
                        sqlCommand.Connection = new SqlConnection(connectionString);
                        return sqlCommand;
                    default:
                        // An unknown name after provider= throws instead of falling back to ODBC.
                        throw new ArgumentException("Unsupported database provider: " + provider);
                }
                if (!providerFactories.TryGetValue(provider, out factory))
                {
                    // On first use the provider assembly is loaded and its factory is stored for
                    // later calls.
                    factory = LoadProviderFactory(assemblyName, className);
                    providerFactories[provider] = factory;
                }
                IDbCommand command = (IDbCommand)factory.CreateCommand();
                command.Connection = (IDbConnection)factory.CreateConnection(connectionString);
                return command;
            }
        }
        // Default path: the whole connection string, including any provider text that was not
        // parsed above, goes to ODBC.
        OdbcCommand odbcCommand = new OdbcCommand();
        odbcCommand.Connection = new OdbcConnection(connectionString);
        return odbcCommand;
    }

    private static IDbCommand PrepareCommand(StringBuilder Query)
    {
        // Every query in this class targets the connection string in
        // NamedCache.Current.FolderPath, and each call builds a new command and a new connection.
        IDbCommand command = CreateCommand(NamedCache.Current.FolderPath);
        command.CommandText = Query.ToString();
        return command;
    }

    /// <summary>
    /// Loads pAssemblyName from the Providers subfolder of the application base directory. It then
    /// emits IL that calls the command's parameterless constructor and the connection's string
    /// constructor, so later calls need no reflection. Type names are pClassName plus Command or
    /// Connection: for example, MySql.Data.MySqlClient.MySql becomes
    /// MySql.Data.MySqlClient.MySqlCommand.
    /// </summary>
    private static ProviderFactory LoadProviderFactory(string pAssemblyName, string pClassName)
    {
        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        string providerFolder = "Providers";
        char directorySeparatorChar = Path.DirectorySeparatorChar;
        string assemblyPath = string.Concat(baseDirectory, providerFolder, directorySeparatorChar.ToString(), pAssemblyName);
        Assembly assembly = Assembly.LoadFrom(assemblyPath);
        Type commandType = assembly.GetType(pClassName + "Command");
        if (commandType == null)
        {
            // Returns null when the assembly has no type with the command name.
            return null;
        }
        Type connectionType = assembly.GetType(pClassName + "Connection");
        ProviderFactory factory = new ProviderFactory();
        ConstructorInfo commandConstructor = commandType.GetConstructor(Type.EmptyTypes);
        DynamicMethod commandMethod = new DynamicMethod("CreateCommand", commandType, Type.EmptyTypes);
        ILGenerator commandGenerator = commandMethod.GetILGenerator();
        commandGenerator.Emit(OpCodes.Newobj, commandConstructor);
        commandGenerator.Emit(OpCodes.Ret);
        factory.CreateCommand = (CommandFactory)commandMethod.CreateDelegate(typeof(CommandFactory));
        Type[] parameterTypes = new Type[1] { typeof(string) };
        ConstructorInfo connectionConstructor = connectionType.GetConstructor(parameterTypes);
        DynamicMethod connectionMethod = new DynamicMethod("CreateConnection", connectionType, parameterTypes);
        ILGenerator connectionGenerator = connectionMethod.GetILGenerator();
        // Ldarg_0 pushes the connection-string argument, and Newobj passes it to the connection
        // constructor.
        connectionGenerator.Emit(OpCodes.Ldarg_0);
        connectionGenerator.Emit(OpCodes.Newobj, connectionConstructor);
        connectionGenerator.Emit(OpCodes.Ret);
        factory.CreateConnection = (ConnectionFactory)connectionMethod.CreateDelegate(typeof(ConnectionFactory));
        return factory;
    }

    /// <summary>
    /// Keys and order follow the reader's columns, and dates always use the fixed format here
    /// rather than one chosen by the caller.
    /// </summary>
    private static Valranor.Cloud.Toolkit.Data.Field[] ReadFields(IDataRecord drTasks)
    {
        List<Valranor.Cloud.Toolkit.Data.Field> list = new List<Valranor.Cloud.Toolkit.Data.Field>();
        int num = drTasks.FieldCount;
        for (int i = 0; i < num; i++)
        {
            list.Add(new Valranor.Cloud.Toolkit.Data.Field
            {
                Key = drTasks.GetName(i),
                Value = ReadValue(drTasks, i, "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'")
            });
        }
        return list.ToArray();
    }

    /// <summary>
    /// DBNull becomes null, Guid becomes its string form, sbyte and short become bool (0 is false,
    /// any other value true), and DateTime becomes a string in dateformat; other types pass through
    /// unchanged. The branch is chosen by the declared column type from GetFieldType, not by the
    /// runtime value.
    /// </summary>
    private static object ReadValue(IDataRecord dr, int j, string dateformat)
    {
        object obj = dr[j];
        if (obj == DBNull.Value)
        {
            return null;
        }
        Type type = dr.GetFieldType(j);
        if (type == typeof(Guid))
        {
            return Convert.ToString(obj);
        }
        if (type == typeof(sbyte) || type == typeof(short))
        {
            return Convert.ToBoolean(obj);
        }
        if (type == typeof(DateTime))
        {
            return ((DateTime)obj).ToString(dateformat);
        }
        return obj;
    }
}
