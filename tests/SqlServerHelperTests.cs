/*
 * Drives SqlServerHelper through System.Data.SqlClient against the in-process SqlServerStandIn
 * server. The static Server field starts that server once, on a free loopback port with a new
 * database file in the temp folder, before any test reads ConnStr. All tests share that one server
 * and file, so each test that needs data creates its own differently named table through Helper.
 * That keeps the tests independent of run order. Each test checks its expected values through the
 * helper's own query methods against the rows it inserted.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace WelneLor.Data.Tests
{
    /// <summary>
    /// Runs SqlServerHelper against the SQL Server stand-in, started in-process on a free port
    /// with a fresh database file.
    /// </summary>
    public class SqlServerHelperTests
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free port. The Guid file name gives each run
        /// an empty database, so the create table calls in Helper meet no tables left from earlier
        /// runs.
        /// </summary>
        static readonly string Server = "127.0.0.1," + SqlServerStandIn.Server.Start(0, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
        /// <summary>
        /// This field must stay after Server because static fields initialize in textual order.
        /// Swapped, ConnStr would be built with an empty server.
        /// </summary>
        static readonly string ConnStr = "server=" + Server + ";uid=sa;pwd=sa";

        /// <summary>
        /// Because the database file lasts the whole run, a table name passed here twice would fail
        /// on the second create table.
        /// </summary>
        static SqlServerHelper Helper(string table)
        {
            SqlServerHelper helper = new SqlServerHelper(ConnStr);
            helper.ExecuteSQL("create table " + table + " (Id int, Name nvarchar(50), Price float)");
            return helper;
        }

        [Fact]
        public void ConstructorsReachTheServer()
        {
            // The server accepts any login, so each constructor form only has to produce a
            // connection that reaches it.
            Assert.True(new SqlServerHelper(ConnStr).TestConnection());
            Assert.True(new SqlServerHelper(Server, "sa", "sa").TestConnection());
            Assert.True(new SqlServerHelper(Server, "master", "sa", "sa").TestConnection());

            // TestConnection must also succeed on a helper whose connection is already open.
            SqlServerHelper open = new SqlServerHelper(ConnStr);
            open.OpenConnection();
            Assert.True(open.TestConnection());

            // Binding port 0 and stopping at once yields a port with no listener, so the connect
            // is refused. Connect Timeout=2 keeps that failing attempt short.
            TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            int port = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            Assert.False(new SqlServerHelper("server=127.0.0.1," + port + ";uid=sa;pwd=sa;Connect Timeout=2").TestConnection());
        }

        [Fact]
        public void OpenAndCloseConnection()
        {
            SqlServerHelper helper = new SqlServerHelper(ConnStr);
            Assert.Equal(ConnectionState.Open, helper.OpenConnection());
            Assert.Equal(ConnectionState.Closed, helper.CloseConnection());
        }

        [Fact]
        public void ExecuteSQLReturnsRowsAffected()
        {
            SqlServerHelper helper = Helper("Affected");
            // Both rows of the multi-row insert count, so 2 is reported; the following update
            // matches only Id 2, giving 1.
            Assert.Equal(2, helper.ExecuteSQL("insert into Affected values (1, 'a', 1), (2, 'b', 2)"));
            Assert.Equal(1, helper.ExecuteSQL("update Affected set Price = 5 where Id = 2"));
        }

        [Fact]
        public void ExecuteSQLStoresParameters()
        {
            SqlServerHelper helper = Helper("Params");
            helper.ExecuteSQL("insert into Params values (@id, @name, @price)",
                new[] { new SqlParameter("@id", 7), new SqlParameter("@name", "Tea"), new SqlParameter("@price", 2.5) });
            // 7 reads back as int and 2.5 as double because the server derives result types from
            // the declared column types int and float.
            Assert.Equal(new object[] { 7, "Tea", 2.5 }, helper.QueryForDataTable("select * from Params").Rows[0].ItemArray);
        }

        [Fact]
        public void ExecuteSQLInTransCommitsOrRollsBack()
        {
            SqlServerHelper helper = Helper("Trans");
            // The first call commits one row. The second call inserts a row and then fails on the
            // table Missing, so the rollback must remove that inserted row too, and the count
            // stays 1.
            Assert.Equal(1, helper.ExecuteSQL_InTrans("insert into Trans values (1, 'kept', 1)"));
            Assert.Throws<SqlException>(() => helper.ExecuteSQL_InTrans("insert into Trans values (2, 'lost', 2); insert into Missing values (3)"));
            Assert.Equal(1, helper.QueryForCount("select count(*) from Trans"));
        }

        [Fact]
        public void ExecuteScalarReturnsFirstColumnOfFirstRow()
        {
            SqlServerHelper helper = Helper("Scalar");
            helper.ExecuteSQL("insert into Scalar values (1, 'first', 1), (2, 'second', 2)");
            // Name is the first selected column, so the scalar is the first row's Name, "first",
            // not its Id.
            Assert.Equal("first", helper.ExecuteScalar("select Name, Id from Scalar order by Id"));
        }

        [Fact]
        public void QueryForDataTableReturnsTypedRows()
        {
            SqlServerHelper helper = Helper("Query");
            helper.ExecuteSQL("insert into Query values (1, 'a', 1.5), (2, null, 3)");
            DataTable dt = helper.QueryForDataTable("select * from Query order by Id");
            // Column types follow the declared types, so the null Name in row two still leaves a
            // string column.
            Assert.Equal(new[] { typeof(int), typeof(string), typeof(double) }, new[] { dt.Columns[0].DataType, dt.Columns[1].DataType, dt.Columns[2].DataType });
            // The null Name reads back as DBNull, and the 3 stored in the float column reads back
            // as 3.0.
            Assert.Equal(new object[] { 2, DBNull.Value, 3.0 }, dt.Rows[1].ItemArray);
        }

        [Fact]
        public void QueryForCountReturnsCount()
        {
            SqlServerHelper helper = Helper("Counted");
            helper.ExecuteSQL("insert into Counted values (1, 'a', 1), (2, 'b', 2), (3, 'c', 3)");
            Assert.Equal(3, helper.QueryForCount("select count(*) from Counted"));
        }

        [Fact]
        public void GetTableColumnsJoinsNames()
        {
            // The expected names come in declared order, joined by commas without spaces.
            Assert.Equal("Id,Name,Price", Helper("Columns").GetTableColumns("Columns"));
        }

        [Fact]
        public void ExecuteBulkCopyMatchesColumnNames()
        {
            SqlServerHelper helper = Helper("Bulk");
            DataTable dt = new DataTable();
            dt.Columns.Add("NAME", typeof(string));
            dt.Columns.Add("id", typeof(int));
            dt.Columns.Add("Extra", typeof(string));
            dt.Rows.Add("Tea", 1, "x");
            dt.Rows.Add("Juice", 2, "y");
            helper.ExecuteBulkCopy("Bulk", dt);
            DataTable copied = helper.QueryForDataTable("select * from Bulk order by Id");
            // NAME and id land in Name and Id despite the case difference. Extra, which Bulk
            // lacks, is dropped, and Price gets no value, so it reads as DBNull.
            Assert.Equal(new object[] { 2, "Juice", DBNull.Value }, copied.Rows[1].ItemArray);
            Assert.Equal(2, copied.Rows.Count);
        }

        [Fact]
        public void RejectedStatementThrowsServerMessage()
        {
            SqlException ex = Assert.Throws<SqlException>(() => new SqlServerHelper(ConnStr).ExecuteSQL("select * from Nowhere"));
            // The server's own error text must surface in SqlException.Message.
            Assert.Contains("no such table: Nowhere", ex.Message);
        }
    }
}
