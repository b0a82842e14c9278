using System.Data;

namespace RaldaNo.EvtaRia.Core
{
    /// <summary>
    /// A database provider; DBManager creates one through its public (string name) constructor.
    /// </summary>
    public interface IDBProvider
    {
        /// <summary>
        /// The registry key.
        /// </summary>
        string Name { get; }
    }

    public interface ITDCommand : IDbCommand
    {
        new ITDParameterCollection Parameters { get; }
    }

    public interface ITDParameterCollection
    {
    }

    public enum TDCommandType
    {
    }

    public enum DBType
    {
        Array,
        BigInt,
        Binary,
        Boolean,
        Char,
        Date,
        Decimal,
        Double,
        Float,
        Guid,
        Integer,
        Numeric,
        SmallInt,
        Text,
        Time,
        VarChar,
        DateTime,
        Image,
        Cursor,
        Clob,
        Money,
    }
}
