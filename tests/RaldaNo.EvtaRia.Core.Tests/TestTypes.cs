using System;
using System.Data;
using Dapper;

namespace RaldaNo.EvtaRia.Core.Tests
{
    /// <summary>
    /// A provider without a (string) constructor, declared first, so DBManager reads it before TestProvider.
    /// </summary>
    public class UnnamedProvider : IDBProvider
    {
        public string Name => "unnamed";
    }

    /// <summary>
    /// The provider class that DBManager creates when it reads this assembly.
    /// </summary>
    public class TestProvider : IDBProvider
    {
        public TestProvider(string name) => Name = name;

        public string Name { get; }
    }

    /// <summary>
    /// A provider command over a SqliteCommand; BuildQuery selects DBObjectOutputFields from DBObjectName.
    /// </summary>
    public class TestCommand : TDCommandBase
    {
        public int BuildCount;

        public TestCommand(IDbCommand command) => DbCommand = command;

        public override void BuildQuery()
        {
            BuildCount++;
            DbCommand.CommandText = "SELECT " + DBObjectOutputFields + " FROM " + DBObjectName;
        }

        public override object ExecuteScalar()
        {
            Prepare();
            return DbCommand.ExecuteScalar();
        }

        public override void Dispose() => DbCommand.Dispose();

        public override IDbDataParameter CreateParameter() => throw new NotSupportedException();

        public override SqlMapper.IDynamicParameters GetDynamicParameters() => throw new NotSupportedException();

        protected override ITDParameterCollection GetTDParameters() => throw new NotSupportedException();

        protected override IDataParameterCollection GetDataParameters() => throw new NotSupportedException();

        public override int ExecuteNonQuery() => throw new NotSupportedException();

        public override IDataReader ExecuteReader() => throw new NotSupportedException();

        public override IDataReader ExecuteReader(CommandBehavior behavior) => throw new NotSupportedException();
    }
}
