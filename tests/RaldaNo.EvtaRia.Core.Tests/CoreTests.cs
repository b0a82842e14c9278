/*
 * Runs xUnit tests of DBManager, CommandError, ColorTypeHandler, ServerObjectParameter and a
 * TDCommandBase subclass against an in-memory SQLite database, capturing log4net output in one
 * static MemoryAppender. xUnit builds a new instance per test, so each test gets a fresh open
 * connection and an emptied appender, and Dispose closes the connection. The provider registry,
 * Dapper type handlers and ColorTypeHandler delegates are process-wide and are never reset.
 * Assertions about their initial state therefore hold only if nothing earlier in the process has
 * changed them.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Dapper;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Microsoft.Data.Sqlite;
using RaldaNo.Logger;
using Xunit;

namespace RaldaNo.EvtaRia.Core.Tests
{
    /// <summary>
    /// One class, so the tests run one at a time over the process-wide registry, converters and log.
    /// </summary>
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// Static so that every test instance logs into the same appender, which is attached once
        /// in the static constructor.
        /// </summary>
        private static readonly MemoryAppender m_Appender = new MemoryAppender();

        /// <summary>
        /// Each instance has its own in-memory database, so tables created by one test never exist
        /// in another.
        /// </summary>
        private readonly SqliteConnection m_Connection = new SqliteConnection("Data Source=:memory:");

        static CoreTests() => BasicConfigurator.Configure(LogManager.GetRepository(typeof(CoreTests).Assembly), m_Appender);

        public CoreTests()
        {
            m_Connection.Open();
            // Clearing here means PopAllEvents returns only events raised by the current test.
            m_Appender.Clear();
        }

        public void Dispose() => m_Connection.Dispose();

        /// <summary>
        /// The command is returned unexecuted; callers run it themselves.
        /// </summary>
        private SqliteCommand Command(string sql)
        {
            var cmd = m_Connection.CreateCommand();
            cmd.CommandText = sql;
            return cmd;
        }

        [Fact]
        public void RegistersProvidersFromAssemblies()
        {
            // Only this test registers providers, so no default exists yet and Provider throws.
            Assert.Equal("Default provider is not registered.", Assert.Throws<Exception>(() => DBManager.Provider).Message);

            var assembly = typeof(TestProvider).Assembly;
            // UnnamedProvider comes first but has no (string) constructor, so a TestProvider is
            // created. It becomes the default, and registering the same name again returns the
            // same instance.
            var first = DBManager.RegisterProvider("first", assembly);
            Assert.IsType<TestProvider>(first);
            Assert.Equal("first", first.Name);
            Assert.Same(first, DBManager.Provider);
            Assert.Same(first, DBManager.RegisterProvider("first", assembly));

            // An assembly can be given by simple name or by file name; later registrations leave
            // the default as "first".
            Assert.Equal(assembly.GetName().Name, DBManager.RegisterProvider(assembly.GetName().Name).Name);
            Assert.Equal("byPath", DBManager.RegisterProvider("byPath", Path.GetFileName(assembly.Location)).Name);
            Assert.Same(first, DBManager.Provider);

            // Dapper loads but contains no IDBProvider, so a plain Exception carrying this message
            // is thrown.
            Assert.Equal("Is not assembly that is implemented interface IDBProvider in library Dapper",
                         Assert.Throws<Exception>(() => DBManager.RegisterProvider("Dapper")).Message);
            // A load failure escapes as FileNotFoundException, and the same object is attached to
            // the last logged event.
            var loadError = Assert.Throws<FileNotFoundException>(() => DBManager.RegisterProvider("No.Such.Assembly"));
            Assert.Same(loadError, m_Appender.PopAllEvents().Last().ExceptionObject);
        }

        [Fact]
        public void PrintsAndLogsCommands()
        {
            // Worked example: runs of whitespace collapse to one space and "f( a ,b)" becomes
            // "f(a, b)". Parameter values follow in order: the string quoted, the DateTime as
            // yyyy-MM-dd HH:mm:ss, DBNull as null and the int bare.
            var cmd = Command("SELECT *\n  FROM t\n WHERE f( a ,b) = @s AND d = @d AND n IS @n AND i = @i");
            cmd.Parameters.AddWithValue("@s", "x");
            cmd.Parameters.AddWithValue("@d", new DateTime(2020, 1, 31, 13, 5, 0));
            cmd.Parameters.AddWithValue("@n", DBNull.Value);
            cmd.Parameters.AddWithValue("@i", 7);
            const string line = "SELECT * FROM t WHERE f(a, b) = @s AND d = @d AND n IS @n AND i = @i('x', '2020-01-31 13:05:00', null, 7)";
            Assert.Equal(line, DBManager.BuildCommandError(cmd));

            var log = LogWrapperManager.GetLogWrapper(typeof(CoreTests));
            var ex = new InvalidOperationException("boom");
            // LogCommand writes at Debug with the label, a colon and a newline; LogCommandError
            // writes at Error with ": " and attaches the exception.
            DBManager.LogCommand("run", cmd, log);
            DBManager.LogCommandError("failed", ex, cmd, log);
            var events = m_Appender.PopAllEvents();
            Assert.Equal(new[] { Level.Debug, Level.Error }, events.Select(e => e.Level));
            Assert.Equal("run:" + Environment.NewLine + line, events[0].RenderedMessage);
            Assert.Equal("failed: " + line, events[1].RenderedMessage);
            Assert.Same(ex, events[1].ExceptionObject);

            ((log4net.Repository.Hierarchy.Logger)LogManager.GetLogger(typeof(TestCommand)).Logger).Level = Level.Off;
            // That logger is set to Off, so error logging is disabled for it and nothing reaches
            // the appender.
            DBManager.LogCommandError("failed", ex, cmd, LogWrapperManager.GetLogWrapper(typeof(TestCommand)));
            Assert.Empty(m_Appender.PopAllEvents());
        }

        [Fact]
        public void MapsTypeNamesToDBType()
        {
            // Every enum name parses back to itself without logging a warning.
            foreach (var type in Enum.GetValues<DBType>())
                Assert.Equal(type, DBManager.ToDBType(type.ToString()));
            Assert.Equal(DBType.DateTime, DBManager.ToDBType("  dateTime "));
            Assert.Empty(m_Appender.PopAllEvents());

            // Null is treated like an unknown name; it maps to VarChar and the warning shows empty
            // brackets.
            Assert.Equal(DBType.VarChar, DBManager.ToDBType("blob"));
            Assert.Equal(DBType.VarChar, DBManager.ToDBType(null));
            var events = m_Appender.PopAllEvents();
            Assert.All(events, e => Assert.Equal(Level.Warn, e.Level));
            Assert.Equal(new[] { "Could not cast [blob] to DBType!", "Could not cast [] to DBType!" }, events.Select(e => e.RenderedMessage));
        }

        [Fact]
        public void TextHelpers()
        {
            // Matching ignores case ("ID" against "id"). When there is no match or the group index
            // is too high, an empty string is returned.
            Assert.Equal("42", DBManager.GetRegexResult("ID = 42;", @"id\s*=\s*(\d+)", 1));
            Assert.Equal("", DBManager.GetRegexResult("none", @"id=(\d+)", 1));
            Assert.Equal("", DBManager.GetRegexResult("id=42", @"id=(\d+)", 2));
            Assert.True(DBManager.SameText("Abc", "aBC"));
            Assert.False(DBManager.SameText("Abc", "Abd"));
            // Each evaluator keeps groups 1 and 2 and puts a placeholder where the quoted value
            // was.
            Assert.Equal("d = [DATETIME];", Regex.Replace("d = '2020-01-31';", @"(=\s*)'[^']*'(;)", DBManager.ReplaceDatetimeField));
            Assert.Equal("c = [DESCRIPTION];", Regex.Replace("c = 'text';", @"(=\s*)'[^']*'(;)", DBManager.ReplaceDescriptionField));
        }

        [Fact]
        public void AddColumnFillsEveryRow()
        {
            var table = new DataTable();
            table.Columns.Add("a");
            table.Rows.Add("x");
            table.Rows.Add("y");
            // Every existing row receives the default value. Reusing an existing column name
            // throws DuplicateNameException.
            DBManager.AddColumn(table, "n", typeof(int), 5);
            Assert.Equal(typeof(int), table.Columns["n"].DataType);
            Assert.All(table.Rows.Cast<DataRow>(), r => Assert.Equal(5, r["n"]));
            Assert.Throws<DuplicateNameException>(() => DBManager.AddColumn(table, "a", typeof(int), 1));
        }

        [Fact]
        public void ColorTypeHandlerRoundTripsThroughDapper()
        {
            // These default results hold only before the delegates are set below, and those
            // delegates then stay set for the rest of the process.
            var handler = new ColorTypeHandler();
            var parameter = new SqliteParameter { Value = "x" };
            handler.SetValue(parameter, Color.Red);
            Assert.Null(parameter.Value);
            Assert.Equal(Color.Black, handler.Parse("Red"));

            SqlMapper.AddTypeHandler(handler);
            ColorTypeHandler.FindColorName = c => c.Name;
            ColorTypeHandler.FromDbToColorConverter = v => Color.FromName((string)v);
            m_Connection.Execute("CREATE TABLE c (v TEXT)");
            m_Connection.Execute("INSERT INTO c (v) VALUES (@v)", new[] { new { v = Color.Red }, new { v = Color.Teal } });
            // Color.FromName("Red") equals Color.Red, so the stored names read back as the same
            // colours in insertion order.
            Assert.Equal(new[] { Color.Red, Color.Teal }, m_Connection.Query<Color>("SELECT v FROM c"));
        }

        [Fact]
        public void CommandErrorKeepsFirstError()
        {
            var cmd = Command("SELECT * FROM missing");
            // Querying a missing table fails with SQLite error code 1.
            var sqlError = Assert.Throws<SqliteException>(() => cmd.ExecuteScalar());
            var error = new CommandError();
            error.SetError(DBManager.BuildCommandError(cmd), sqlError.Message, sqlError, sqlError.SqliteErrorCode, sqlError.SqliteErrorCode.ToString());
            // The first error is kept, so this second call changes nothing.
            error.SetError("other", "other", null, 0, "0");
            Assert.Equal(new object[] { true, "SELECT * FROM missing", sqlError, "1" },
                         new object[] { error.IsNotEmpty, error.CommandQuery, error.Exception, error.ExceptionCode });

            var ex = new CommandErrorException(error, sqlError);
            Assert.Equal(sqlError.Message, ex.Message);
            Assert.Same(error, ex.CommandError);
            Assert.Same(sqlError, ex.InnerException);
        }

        [Fact]
        public void IsCursorOnlyForRefCursor()
        {
            // The match is exact and case-sensitive, so "ref cursor" and "CURSOR" are false.
            Assert.True(new ServerObjectParameter { Type = "REF CURSOR" }.IsCursor);
            Assert.False(new ServerObjectParameter { Type = "ref cursor" }.IsCursor);
            Assert.False(new ServerObjectParameter { Type = "CURSOR" }.IsCursor);
        }

        [Fact]
        public void CommandBuildsQueryFromDBObject()
        {
            // SQLite runs both statements from one command text.
            Command("CREATE TABLE t (a INTEGER, b INTEGER); INSERT INTO t VALUES (1, 2)").ExecuteNonQuery();
            var inner = m_Connection.CreateCommand();
            // Before any DBObject property is set, CommandText passes straight through to the
            // inner command.
            var cmd = new TestCommand(inner) { CommandText = "SELECT 3" };
            Assert.Equal("SELECT 3", inner.CommandText);

            cmd.DBObjectName = " t ";
            cmd.DBObjectOutputFields = "a";
            // The name is trimmed and upper-cased; SQLite table names ignore case, so "T" still
            // finds t.
            Assert.Equal("T", cmd.DBObjectName);
            // Once DBObjectName is set, the query can only come from BuildQuery, and assigning
            // CommandText throws.
            Assert.Throws<Exception>(() => { cmd.CommandText = "SELECT 4"; });
            Assert.Equal(1L, cmd.ExecuteScalar());
            // Nothing changed since the build in ExecuteScalar, so Prepare does not rebuild and
            // the count stays 1.
            cmd.Prepare();
            Assert.Equal(1, cmd.BuildCount);

            cmd.DBObjectOutputFields = "b";
            // The new field list triggers build 2. Assigning the name again triggers build 3 in
            // Prepare, even though the stored "T" stays the same.
            Assert.Equal(2L, cmd.ExecuteScalar());
            cmd.DBObjectName = "t";
            cmd.Prepare();
            Assert.Equal(3, cmd.BuildCount);
        }
    }
}
