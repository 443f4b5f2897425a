/*
 * Declares a database access contract covering scalar, non-query, table and count queries,
 * transactional and parameterised non-query variants, bulk loading, and explicit connection
 * control. Each query method comes in a pair, with and without a timeout.
 */
using System;
using System.Data;
using System.Data.Sql;
using System.Transactions;

namespace WelneLor.Data
{
    public interface IDBHelper
    {
        object ExecuteScalar(String SQL);
        object ExecuteScalar(String SQL, int timeOut);

        int ExecuteSQL(String SQL);
        int ExecuteSQL(String SQL, int timeOut);

        int ExecuteSQL_InTrans(String SQL);
        int ExecuteSQL_InTrans(String SQL, int timeOut);

        /// <summary>
        /// paras is an untyped Array; the SQL Server implementation passes it to
        /// SqlParameterCollection.AddRange, so its elements must be SqlParameter objects there.
        /// </summary>
        int ExecuteSQL(String SQL, Array paras);
        int ExecuteSQL(String SQL, Array paras, int timeOut);

        int ExecuteSQL_InTrans(String SQL, Array paras);
        int ExecuteSQL_InTrans(String SQL, Array paras, int timeOut);

        DataTable QueryForDataTable(String SQL);
        DataTable QueryForDataTable(String SQL, int timeOut);

        int QueryForCount(String SQL);
        int QueryForCount(String SQL, int timeOut);

        /// <summary>
        /// GetTableColumns returns a comma-separated list of column names, which ExecuteBulkCopy
        /// splits to match DataTable columns.
        /// </summary>
        void ExecuteBulkCopy(string tableName, DataTable dt);
        string GetTableColumns(string tableName);

        ConnectionState OpenConnection();
        ConnectionState CloseConnection();
        bool TestConnection();

    }
}
