using System.Data.Common;

namespace Quantum.Framework.Core.NetCore.DBContextBase;

public enum DataBaseType
{
    Unknown,
    MySql,
    SqlServer,
    Oracle
}

public static class DatabaseTool
{
    /// <summary>
    /// Tells the database kind from the ADO.NET connection class (MySqlConnector's or MySql.Data's
    /// MySqlConnection, SqlConnection, OracleConnection).
    /// </summary>
    public static DataBaseType GetDbType(DbConnection connection)
    {
        return connection.GetType().Name switch
        {
            "MySqlConnection" => DataBaseType.MySql,
            "SqlConnection" => DataBaseType.SqlServer,
            "OracleConnection" => DataBaseType.Oracle,
            _ => DataBaseType.Unknown
        };
    }
}
