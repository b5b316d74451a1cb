/*
 * Runs the built AllowRecalc program as a separate dotnet process against a SQLite database file
 * in a temp working directory, then checks its effects through a separate connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dapper;
using Microsoft.Data.Sqlite;
using Xunit;

namespace AllowRecalc.Tests {
	public class ProgramTests {
		/// <summary>
		/// The working directory decides where the program opens its database file.
		/// </summary>
		static Process Start(string dir, string bin) =>
			Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(bin, "AllowRecalc.dll")]) { WorkingDirectory = dir });

		[Fact]
		public void RecalculatesQueuedAllowances() {
			var dir = Directory.CreateTempSubdirectory().FullName;
			using var cn = new SqliteConnection($"Data Source={dir}/SmartGrocer.db");
			// Creates the schema from the SQL script copied next to the test assembly.
			cn.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data/AppDb/AppDb.sql")));
			// Batch 2 overlaps batch 1 in late January and batch 3 does not. UPC '999' has no
			// SupplierProduct row, and its amount is expected to stay at 5.
			cn.Execute(@"
insert into AllowanceBatchHeader values (1, 'S1', '2099-01-01 00:00:00', '2099-01-31 00:00:00'), (2, 'S1', '2099-01-15 00:00:00', '2099-02-15 00:00:00'), (3, 'S1', '2099-03-01 00:00:00', '2099-03-31 00:00:00');
insert into AllowanceBatchDetail values (1, '012345678905', 'N', 8.5, 0), (2, '012345678905', 'S', 0, 1.25), (3, '012345678905', 'S', 0, 2), (1, '999', 'N', 1, 5);
insert into SupplierProduct values ('012345678905', 'S1', 10);
insert into JobQueue (JobType, CreateTmspUtc, StringData1, StringData2) values ('AllowRecalc', '2026-12-10 10:00:00', '012345678905', 'S1'), ('AllowRecalc', '2026-12-10 10:00:00', '999', 'S1');");

			using var app = Start(dir, AppContext.BaseDirectory);
			try {
				// Polls every 100 ms, up to 300 times (about 30 seconds), until the queue is
				// empty.
				for(int i = 0; i < 300 && cn.ExecuteScalar<int>("select count(*) from JobQueue") > 0; i++)
					Thread.Sleep(100);
				// Started while the first instance still runs, so it is expected to exit on its
				// own within 30 seconds.
				using var second = Start(dir, AppContext.BaseDirectory);
				Assert.True(second.WaitForExit(30000));
			} finally {
				// The first instance is stopped in every case, including after a failed wait.
				app.Kill();
			}

			Assert.Equal(0.25m, cn.ExecuteScalar<decimal>("select AllowanceAmount from AllowanceBatchDetail where BatchId = 1 and Upc = '012345678905'"));
			Assert.Equal(5m, cn.ExecuteScalar<decimal>("select AllowanceAmount from AllowanceBatchDetail where Upc = '999'"));
			// The history rows keep the queue's row ids and record OK for both jobs.
			Assert.Equal(new[] { "1 OK", "2 OK" }, cn.Query<string>("select RowId || ' ' || CompletedStatus from JobHistory order by RowId"));
			Assert.Equal(0, cn.ExecuteScalar<int>("select count(*) from JobQueue"));
		}

		[Fact]
		public void RefusesChainStore() {
			var dir = Directory.CreateTempSubdirectory().FullName;
			// Works on a copy so that editing the config leaves the shared build output untouched.
			Process.Start("cp", ["-r", AppContext.BaseDirectory, dir]).WaitForExit();
			var config = Path.Combine(dir, "net10.0/AllowRecalc.dll.config");
			File.WriteAllText(config, File.ReadAllText(config).Replace("SingleStore", "ChainStore"));
			using var app = Start(dir, dir + "/net10.0");
			Assert.True(app.WaitForExit(30000));
		}

		[Fact]
		public void WaitForSqlConnectionGivesUpWhenToldToStop() {
			int calls = 0;
			// No file exists under a fresh Guid name, and the connection opens read-write only, so
			// each attempt fails. The callback returns false first and true second, so the wait
			// gives up with null after two checks.
			Assert.Null(Program.WaitForSqlConnection($"Initial Catalog={Path.GetTempPath()}{Guid.NewGuid()}", () => calls++ > 0));
			Assert.Equal(2, calls);
		}
	}
}
