/*
 * Checks the health of the database behind an EF Core DbContext in two stages. First it reads the
 * latest version number from the upgrade history table to prove the database can be reached. Then
 * it compares each mapped entity type's columns with the physical table's columns. TestDbContext
 * stops after the connection stage if that result is not Healthy. Otherwise, no model findings
 * yields Healthy, and any findings yield Degraded with the per-table messages as data.
 */
using System;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Quantum.Framework.Core.NetCore.DBContextBase;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Encrypt;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Plus;

namespace Quantum.Framework.Core.NetCore.HealthCheck
{
    class DbTestService
    {
        public HealthCheckResult TestDbContext(DbContext dbContext, IEntityType[] mEntityTypes, string ttid = "")
        {
            var mResTestConnection = TestConnection(dbContext, ttid);
            if (mResTestConnection.Status != HealthStatus.Healthy)
            {
                return mResTestConnection;
            }

            var mResTestModel = TestModel(dbContext, mEntityTypes);
            // An empty dictionary means no table was missing, no column was missing and no table
            // check threw.
            if (mResTestModel.Count == 0)
            {
                return HealthCheckResult.Healthy(mResTestConnection.Description + ",数据库结构正常", null);
            }
            else
            {
                // The connection description becomes the Degraded message, and the table-keyed
                // findings become its data.
                return HealthCheckResult.Degraded(mResTestConnection.Description ?? "",
                    null,
                    mResTestModel);
            }
        }

        private HealthCheckResult TestConnection(DbContext dbContext, string ttid = "")
        {
            // For example, ttid "7" gives the prefix "租户7,", while an empty or whitespace ttid
            // gives no prefix.
            var tenantPrefix = string.IsNullOrWhiteSpace(ttid) ? "" : "租户" + ttid + ",";

            try
            {
                // Sorts sys_upgrade_history by UPDATE_DATE descending and takes VERSION_NO of the
                // first row; an empty table gives a null version, so the message ends at "版本". Any
                // exception, including a missing table or a failed connection, goes to the catch.
                var version = (dbContext.SetDynamic("sys_upgrade_history")
                .OrderByDescendingDynamic(x => "x.UPDATE_DATE")
                .SelectDynamic(y => "y.VERSION_NO")
                .FirstOrDefault())
                as string;

                return HealthCheckResult.Healthy(tenantPrefix + dbContext.GetType().Name + "数据库访问正常,版本" + version, null);
            }
            catch (Exception ex)
            {
                // The message includes the connection string after it passes through
                // SaltEncryptString, and the exception is attached to the result.
                return HealthCheckResult.Unhealthy($"{tenantPrefix}{dbContext.GetType().Name}数据库访问报错：{ex.Message}，ConnectionString:{SaltEncrypt.SaltEncryptString(dbContext.Database.GetDbConnection().ConnectionString)}", ex, null);
            }
        }

        private Dictionary<string, object> TestModel(DbContext dbContext, IEntityType[] mEntityTypes)
        {
            var dic = new Dictionary<string, object>();

            foreach (var e in mEntityTypes)
            {
                var mTableName = e.GetTableName();
                // An entity type mapped to no table (a view or a query) has no table to check.
                if (mTableName == null)
                {
                    continue;
                }

                try
                {
                    // These are the column names the model expects for this table.
                    var mEntityColumnNames = e.GetProperties().Select(p => p.GetColumnName()).ToArray();

                    #region 获取物理表集
                    // The catalogue query depends on the database type: syscolumns with object_id
                    // on SQL Server, user_tab_columns on Oracle, and information_schema limited to
                    // the current DATABASE() otherwise. Dapper binds tableName in each case.
                    var query = dbContext.Database.GetDbConnection().Query<string>(DatabaseTool.GetDbType(dbContext.Database.GetDbConnection()) switch
                    {
                        DataBaseType.SqlServer => "SELECT name as COLUMN_NAME FROM syscolumns WHERE id = object_id (@tableName)",
                        DataBaseType.Oracle => "SELECT COLUMN_NAME from user_tab_columns where table_name=:tableName",
                        _ => "SELECT COLUMN_NAME FROM information_schema.columns  Where TABLE_NAME = @tableName  And TABLE_SCHEMA = (SELECT DATABASE())"
                    }, new { tableName = mTableName });
                    var mDataBaseColumnNames = query.ToArray();
                    // No columns returned is taken to mean the table does not exist; entity types
                    // sharing the table report it once.
                    if (mDataBaseColumnNames.Length == 0)
                    {
                        dic.TryAdd(mTableName, "表：" + mTableName + "不存在！");
                        continue;
                    }
                    #endregion

                    // Names are compared with exact, case-sensitive matching. Extra columns in the
                    // database are not reported. Entity types sharing a table add their missing
                    // columns to the table's one entry.
                    var mNotExistColumNames = mEntityColumnNames.Where(p => mDataBaseColumnNames.Contains(p) == false).ToArray();
                    if (mNotExistColumNames != null && mNotExistColumNames.Length > 0)
                    {
                        // For example, an entity type missing column X on table A gives
                        // "表：A,缺少字段:X". A second entity type on A that is missing Y extends the
                        // entry to "表：A,缺少字段:X,Y".
                        dic[mTableName] = (dic.TryGetValue(mTableName, out var mReported) ? mReported + "," : "表：" + mTableName + ",缺少字段:") + string.Join(",", mNotExistColumNames);
                    }
                }
                catch (Exception ex)
                {
                    // An error on one table is recorded under its name unless the table already has
                    // an entry, and the loop goes on.
                    dic.TryAdd(mTableName, $"表：{mTableName},报错：{ex.Message}，StackTrace：{ex.FullMessageAndStackTrace()}");
                }
            }

            return dic;
        }
    }
}
