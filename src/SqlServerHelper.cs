/*
 * Runs SQL Server statements over one SqlConnection kept for the object's lifetime. Each query
 * method builds a new SqlCommand into the shared Command field, opens the connection through
 * OpenConnection, runs the command, and closes the connection in a finally block, so it is closed
 * between calls. Overloads without a timeout pass DefaultTimeOut. The _InTrans methods wrap
 * ExecuteSQL in a TransactionScope. ExecuteBulkCopy first reads the destination schema through
 * GetTableColumns, then maps matching columns and loads the DataTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;

namespace WelneLor.Data
{
    public class SqlServerHelper : IDBHelper
    {
        /// <summary>
        /// Within this class, its state changes only through OpenConnection and CloseConnection.
        /// </summary>
        public SqlConnection Connection;
        /// <summary>
        /// Each call replaces this with a new SqlCommand, so nothing set on it survives into the
        /// next call.
        /// </summary>
        public SqlCommand Command;
        /// <summary>
        /// Measured in seconds, as CommandTimeout is, so 3600 gives one hour.
        /// </summary>
        private int DefaultTimeOut = 3600;

        public SqlServerHelper(string connStr)
        {
            this.Connection = new SqlConnection(connStr);
        }

        /// <summary>
        /// Without a database key, the login's default database applies.
        /// </summary>
        public SqlServerHelper(string server, string uid, string pwd)
        {
            this.Connection = new SqlConnection("server=" + server + ";uid=" + uid + ";pwd=" + pwd);
        }

        public SqlServerHelper(string server, string database, string uid, string pwd)
        {
            this.Connection = new SqlConnection("server=" + server + ";database=" + database + ";uid=" + uid + ";pwd=" + pwd);
        }

        #region IDBHelper 成员

        public object ExecuteScalar(string SQL)
        {
            return this.ExecuteScalar(SQL, DefaultTimeOut);
        }
        public object ExecuteScalar(string SQL, int timeOut)
        {
            try
            {
                Command = new SqlCommand(SQL, Connection);
                Command.CommandTimeout = timeOut;
                OpenConnection();
                // Returns the first column of the first row, or null when there are no rows.
                return Command.ExecuteScalar();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs on success and on exception, so the connection ends closed after every
                // call.
                CloseConnection();
            }
        }

        public int ExecuteSQL(string SQL)
        {
            return this.ExecuteSQL(SQL, DefaultTimeOut);
        }
        public int ExecuteSQL(string SQL, int timeOut)
        {
            try
            {
                Command = new SqlCommand(SQL, Connection);
                Command.CommandTimeout = timeOut;
                OpenConnection();
                // Returns the affected row count, which ExecuteNonQuery reports as -1 for
                // statements other than INSERT, UPDATE and DELETE.
                return Command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                CloseConnection();
            }
        }

        public int ExecuteSQL_InTrans(string SQL)
        {
            return this.ExecuteSQL_InTrans(SQL, DefaultTimeOut);
        }
        public int ExecuteSQL_InTrans(string SQL, int timeOut)
        {
            int val = 0;
            // ExecuteSQL opens the connection inside the scope, so by default it enlists in the
            // ambient transaction. Complete before disposal commits it; an exception skips
            // Complete, and disposal rolls back.
            using (TransactionScope scope = new TransactionScope())
            {
                val = ExecuteSQL(SQL, timeOut);
                scope.Complete();
            }
            return val;
        }

        public int ExecuteSQL(string SQL, Array paras)
        {
            return ExecuteSQL(SQL, paras, DefaultTimeOut);
        }
        public int ExecuteSQL(string SQL, Array paras, int timeOut)
        {
            try
            {
                Command = new SqlCommand(SQL, Connection);
                Command.CommandTimeout = timeOut;
                // A SqlParameter can belong to only one collection at a time, so passing objects
                // still held by an earlier Command makes AddRange throw.
                Command.Parameters.AddRange(paras);
                OpenConnection();
                return Command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                CloseConnection();
            }
        }

        public int ExecuteSQL_InTrans(string SQL, Array paras)
        {
            return this.ExecuteSQL_InTrans(SQL, paras, DefaultTimeOut);
        }
        public int ExecuteSQL_InTrans(string SQL, Array paras, int timeOut)
        {
            int val = 0;
            using (TransactionScope scope = new TransactionScope())
            {
                val = ExecuteSQL(SQL, paras, timeOut);
                scope.Complete();
            }
            return val;
        }

        public DataTable QueryForDataTable(string SQL)
        {
            return QueryForDataTable(SQL, DefaultTimeOut);
        }
        public DataTable QueryForDataTable(string SQL, int timeOut)
        {
            try
            {
                Command = new SqlCommand(SQL, Connection);
                Command.CommandTimeout = timeOut;
                DataTable dt = new DataTable();
                OpenConnection();
                // Disposes the command after loading; the Command field still references it until
                // the next call replaces it.
                using (Command)
                {
                    // Load builds the columns from the reader's schema and reads every row before
                    // finally closes the connection.
                    dt.Load(Command.ExecuteReader());
                }
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                CloseConnection();
            }
        }

        public int QueryForCount(string SQL)
        {
            return this.QueryForCount(SQL, DefaultTimeOut);
        }
        public int QueryForCount(string SQL, int timeOut)
        {
            try
            {
                Command = new SqlCommand(SQL, Connection);
                Command.CommandTimeout = timeOut;
                OpenConnection();
                // The scalar is unboxed directly, so the query must yield an int, as COUNT(*)
                // does; a bigint or a null result makes this throw.
                return (int)Command.ExecuteScalar();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                CloseConnection();
            }
        }

        public void ExecuteBulkCopy(string tableName, DataTable dt)
        {
            try
            {
                // GetTableColumns opens and then closes the connection itself, which is why the
                // connection is reopened below.
                string sqlColumnStr = this.GetTableColumns(tableName);
                IList<string> columns = sqlColumnStr.Split(',');
                // With UseInternalTransaction, each batch runs in its own transaction, so a
                // failure rolls back only the batch in progress.
                SqlBulkCopy bulkCopy = new SqlBulkCopy(this.Connection, SqlBulkCopyOptions.UseInternalTransaction, null);
                this.OpenConnection();
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    //DataTable的列名和数据库表的列名相同时才允许导入
                    for (int j = 0; j < columns.Count; j++)
                    {
                        // Matching ignores case, and the mapping uses the table's spelling for
                        // both sides: a DataTable column userid against table column UserId maps
                        // UserId to UserId. DataTable columns without a match are not copied. If
                        // no column matches, SqlBulkCopy maps by ordinal.
                        if (columns[j].ToUpper().Equals(dt.Columns[i].ColumnName.ToUpper()))
                        {
                            bulkCopy.ColumnMappings.Add(columns[j], columns[j]);
                        }
                    }
                }
                // Zero removes the time limit; rows are sent in batches of 50000.
                bulkCopy.BulkCopyTimeout = 0;
                bulkCopy.BatchSize = 50000;
                bulkCopy.DestinationTableName = tableName;
                bulkCopy.WriteToServer(dt);
            }
            catch
            {
                throw;
            }
            finally
            {
                this.CloseConnection();
            }
        }

        public string GetTableColumns(string tableName)
        {
            DataTable dt = new DataTable();
            try
            {
                this.OpenConnection();
                // The false condition returns no rows, but the reader still carries the schema, so
                // only the columns are loaded.
                string sql = "select * from " + tableName + " where 1=2";
                this.Command = new SqlCommand(sql, this.Connection);
                dt.Load(this.Command.ExecuteReader());
                string columnStr = "";
                foreach (DataColumn col in dt.Columns)
                {
                    columnStr += col.ColumnName + ",";
                }

                // Joins the names in table order and drops the trailing comma; columns Id and Name
                // give Id,Name.
                return columnStr.TrimEnd(',');
            }
            finally
            {
                // Closes the connection even on success, so a connection the caller had open ends
                // up closed.
                this.CloseConnection();
            }
        }

        public ConnectionState OpenConnection()
        {
            try
            {
                // Only a Closed connection is opened; any other state is returned unchanged.
                if (Connection.State == ConnectionState.Closed)
                {
                    Connection.Open();
                }
                return Connection.State;
            }
            catch
            {
                throw;
            }
        }
        public ConnectionState CloseConnection()
        {
            try
            {
                // Only an Open connection is closed; any other state is returned unchanged.
                if (Connection.State == ConnectionState.Open)
                {
                    Connection.Close();
                }
                return Connection.State;
            }
            catch
            {
                throw;
            }
        }

        public bool TestConnection()
        {
            try
            {
                // Opens through OpenConnection, so a connection that is already open also tests
                // true.
                OpenConnection();
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Closes the connection whatever the result, so a connection that was open before
                // the test is closed afterwards.
                CloseConnection();
            }
        }
        #endregion
    }
}
