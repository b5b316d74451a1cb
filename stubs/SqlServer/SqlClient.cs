// Stand-in for SQL Server, which these machines cannot run: System.Data.SqlClient's SqlConnection over SQLite.
// The database named by Initial Catalog is the file <catalog>.db in the working directory, opened read-write only.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient {
	public class SqlConnection(string connectString) : SqliteConnection($"Data Source={new DbConnectionStringBuilder { ConnectionString = connectString }["Initial Catalog"]}.db;Mode=ReadWrite") {
		public override void Open() {
			try {
				base.Open();
			} catch(SqliteException ex) {
				// Number carries a SQLite error code, not SQL Server's.
				throw new SqlException(ex.Message, ex.SqliteErrorCode, ex);
			}
		}
	}

	public class SqlException(string message, int number, Exception inner) : DbException(message, inner) {
		public int Number => number;
	}
}
