/*
 * Rebuilds a Products table on the SQL Server named by the first command-line argument and shows
 * IDBHelper's calls on it. It inserts one row as literal SQL, one through parameters and two by
 * bulk copy, then prints the column list, the row count, one scalar and every row.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace WelneLor.Data.Example
{
    /// <summary>
    /// Usage: dotnet run --project example -- "server=127.0.0.1,1433;uid=sa;pwd=sa"
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // With no argument, args[0] throws IndexOutOfRangeException before any connection is
            // tried.
            IDBHelper helper = new SqlServerHelper(args[0]);
            Console.WriteLine("TestConnection: " + helper.TestConnection());
            helper.ExecuteSQL("drop table if exists Products");
            helper.ExecuteSQL("create table Products (Id int, Name nvarchar(50), Price float)");
            Console.WriteLine("inserted: " + helper.ExecuteSQL("insert into Products values (1, 'Tea', 2.5)"));
            Console.WriteLine("inserted: " + helper.ExecuteSQL("insert into Products values (@id, @name, @price)",
                new[] { new SqlParameter("@id", 2), new SqlParameter("@name", "Coffee"), new SqlParameter("@price", 3.75) }));

            DataTable dt = new DataTable();
            dt.Columns.Add("id", typeof(int));
            dt.Columns.Add("name", typeof(string));
            dt.Columns.Add("price", typeof(double));
            dt.Rows.Add(3, "Juice", 4.0);
            dt.Rows.Add(4, "Water", 1.0);
            // These DataTable column names differ from Products' Id, Name and Price only in case.
            helper.ExecuteBulkCopy("Products", dt);

            Console.WriteLine("GetTableColumns: " + helper.GetTableColumns("Products"));
            // On the freshly recreated table this prints 4: one literal insert, one parameterized
            // insert and two bulk rows.
            Console.WriteLine("QueryForCount: " + helper.QueryForCount("select count(*) from Products"));
            Console.WriteLine("ExecuteScalar: " + helper.ExecuteScalar("select Name from Products where Id = 2"));
            foreach (DataRow row in helper.QueryForDataTable("select * from Products order by Id").Rows)
            {
                Console.WriteLine(string.Join(" | ", row.ItemArray));
            }
        }
    }
}
