/*
 * Runs a console demo over an in-memory SQLite database. It registers a provider found in this
 * assembly, reads a table through a TDCommandBase subclass, and stores and reads back Color values
 * through a Dapper type handler. It then turns a failing command into a logged
 * CommandErrorException and maps type strings to DBType. Every step uses the one open connection,
 * so all tables exist only while Main runs, and the ColorTypeHandler delegates must be set before
 * any Color is written or read.
 */
using System;
using System.Data;
using System.Drawing;
using Dapper;
using log4net;
using log4net.Config;
using Microsoft.Data.Sqlite;
using RaldaNo.EvtaRia.Core;
using RaldaNo.Logger;

namespace RaldaNo.EvtaRia.Example
{
    /// <summary>
    /// The caller's provider: DBManager finds it in this assembly and creates it by name.
    /// </summary>
    public class SqliteProvider : IDBProvider
    {
        public SqliteProvider(string name) => Name = name;

        public string Name { get; }
    }

    /// <summary>
    /// The caller's command over a SqliteCommand: it selects DBObjectOutputFields from DBObjectName.
    /// </summary>
    public class SqliteTableCommand : TDCommandBase
    {
        public SqliteTableCommand(SqliteCommand command) => DbCommand = command;

        /// <summary>
        /// With the values set in Main this builds "SELECT name, people FROM city"; both parts are
        /// joined unquoted, so each must already be valid SQL text.
        /// </summary>
        public override void BuildQuery() => DbCommand.CommandText = "SELECT " + DBObjectOutputFields + " FROM " + DBObjectName;

        public override IDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);

        public override IDataReader ExecuteReader(CommandBehavior behavior)
        {
            // Prepare runs BuildQuery from the DBObject properties, so the inner command has its
            // SELECT text before it executes.
            Prepare();
            return DbCommand.ExecuteReader(behavior);
        }

        public override object ExecuteScalar() => throw new NotSupportedException();

        public override int ExecuteNonQuery() => throw new NotSupportedException();

        public override void Dispose() => DbCommand.Dispose();

        public override IDbDataParameter CreateParameter() => DbCommand.CreateParameter();

        public override SqlMapper.IDynamicParameters GetDynamicParameters() => throw new NotSupportedException();

        protected override ITDParameterCollection GetTDParameters() => throw new NotSupportedException();

        /// <summary>
        /// Parameters live on the wrapped SqliteCommand, so CreateParameter and this collection
        /// refer to the same command.
        /// </summary>
        protected override IDataParameterCollection GetDataParameters() => DbCommand.Parameters;
    }

    internal static class Program
    {
        private static void Main()
        {
            // Attaches a console appender, so the error that DBManager logs further down is
            // printed alongside the demo output.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Program).Assembly));

            // The tests show that the first registration becomes DBManager.Provider, and that
            // reading Provider before any registration throws, so this call must come before the
            // next line.
            DBManager.RegisterProvider(typeof(Program).Assembly.GetName().Name);
            Console.WriteLine("Default provider: " + DBManager.Provider.Name);

            // An in-memory database exists only while this connection is open; disposing it at the
            // end of Main drops every table.
            using var connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            connection.Execute("CREATE TABLE city (name TEXT, people INTEGER)");
            connection.Execute("INSERT INTO city VALUES (@name, @people)",
                               new[] { new { name = "Oslo", people = 709000 }, new { name = "Bergen", people = 291000 } });
            using (var command = new SqliteTableCommand(connection.CreateCommand()) { DBObjectName = "city", DBObjectOutputFields = "name, people" })
            using (var reader = command.ExecuteReader())
            {
                Console.WriteLine("Provider command: " + command.CommandText);
                while (reader.Read())
                    Console.WriteLine($"  {reader.GetString(0)}: {reader.GetInt64(1)}");
            }

            // The handler is registered for the whole process. The tests show that without the two
            // delegates SetValue stores null and Parse returns Black, so they must be set before
            // the insert.
            SqlMapper.AddTypeHandler(new ColorTypeHandler());
            ColorTypeHandler.FindColorName = c => c.Name;
            ColorTypeHandler.FromDbToColorConverter = v => Color.FromName((string)v);
            connection.Execute("CREATE TABLE palette (color TEXT)");
            connection.Execute("INSERT INTO palette VALUES (@color)",
                               new[] { new { color = Color.Red }, new { color = Color.SeaGreen }, new { color = Color.Navy } });
            Console.WriteLine("Colours read back:");
            foreach (var color in connection.Query<Color>("SELECT color FROM palette"))
                Console.WriteLine($"  {color.Name} #{color.R:X2}{color.G:X2}{color.B:X2}");

            using (var failing = connection.CreateCommand())
            {
                // No table named town exists, so executing this fails. BuildCommandError collapses
                // the line breaks and appends the parameter value, giving "SELECT name FROM town
                // WHERE people > @people(300000)".
                failing.CommandText = "SELECT name\n  FROM town\n WHERE people > @people";
                failing.Parameters.AddWithValue("@people", 300000);
                try
                {
                    try
                    {
                        failing.ExecuteNonQuery();
                    }
                    catch (SqliteException ex)
                    {
                        var error = new CommandError();
                        // Sets the query text, message, exception and SQLite code in that order.
                        // ExceptionCode is the code as text, which the tests show is "1" for a
                        // missing table.
                        error.SetError(DBManager.BuildCommandError(failing), ex.Message, ex, ex.SqliteErrorCode, ex.SqliteErrorCode.ToString());
                        // Logs at Error level as "Command failed: " plus the one-line query, with
                        // ex attached as the entry's exception.
                        DBManager.LogCommandError("Command failed", ex, failing, LogWrapperManager.GetLogWrapper(typeof(Program)));
                        // The tests show that the message comes from ex and that ex becomes the
                        // InnerException.
                        throw new CommandErrorException(error, ex);
                    }
                }
                catch (CommandErrorException ex)
                {
                    Console.WriteLine("Caught error of query: " + ex.CommandError.CommandQuery);
                    Console.WriteLine($"  SQLite code {ex.CommandError.ExceptionCode}: {ex.Message}");
                }
            }

            Console.WriteLine("Server object parameters:");
            // The tests show that ToDBType trims and ignores case, so " DateTime " maps to
            // DateTime. They also show that an unknown name such as "blob" falls back to VarChar
            // and logs a warning, and that IsCursor is true only for exactly "REF CURSOR".
            foreach (var type in new[] { "integer", " DateTime ", "REF CURSOR", "geometry" })
            {
                var parameter = new ServerObjectParameter { Type = type };
                Console.WriteLine($"  [{parameter.Type}] -> {DBManager.ToDBType(parameter.Type)}, cursor: {parameter.IsCursor}");
            }
        }
    }
}
