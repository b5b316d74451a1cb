/*
 * Gives each table a small helper class that runs Dapper SQL over the one connection passed to
 * AppDb. AppDb does not open or close that connection, because its Dispose is empty, so the caller
 * owns the connection's lifetime. JobQueue and JobHistory calls take a transaction, so a caller
 * can read the next job, record it and delete it as one unit. The allowance and supplier calls run
 * without a transaction. Row classes map columns to properties by name.
 */
using System;
using System.Data;
using System.Linq;
using Dapper;

namespace SmartGrocer.Data.AppDb {
	public class AppDb(IDbConnection cn, string appName) : IDisposable {
		public IDbConnection Cn => cn;
		public JobQueueTable JobQueue { get; } = new(cn);
		public JobHistoryTable JobHistory { get; } = new(cn);
		public AllowanceBatchDetailTable AllowanceBatchDetail { get; } = new(cn);
		public SupplierProductTable SupplierProduct { get; } = new(cn);

		public void Dispose() { }
	}

	public class JobQueueTable(IDbConnection cn) {
		/// <summary>
		/// The subquery picks the lowest RowId for the job type, so jobs come out oldest-inserted
		/// first. The result is null when no job of that type is queued.
		/// </summary>
		public JobQueue GetNext(string jobType, IDbTransaction tx) =>
			cn.QuerySingleOrDefault<JobQueue>("select * from JobQueue where RowId = (select min(RowId) from JobQueue where JobType = @jobType)", new { jobType }, tx);

		public void Delete(JobQueue job, IDbTransaction tx) => cn.Execute("delete from JobQueue where RowId = @RowId", job, tx);
	}

	public class JobHistoryTable(IDbConnection cn) {
		public void Insert(JobHistory row, IDbTransaction tx) {
			// The columns and the parameters come from the same property list, including those
			// inherited from JobQueue. Their order therefore never mismatches, and RowId is
			// written explicitly.
			var cols = typeof(JobHistory).GetProperties().Select(p => p.Name).ToList();
			cn.Execute($"insert into JobHistory ({string.Join(",", cols)}) values (@{string.Join(",@", cols)})", row, tx);
		}
	}

	public class AllowanceBatchDetailTable(IDbConnection cn) {
		public AllowanceBatchDetail Get(int batchId, string upc) =>
			cn.QuerySingleOrDefault<AllowanceBatchDetail>("select * from AllowanceBatchDetail where BatchId = @batchId and Upc = @upc", new { batchId, upc });

		public void Update(AllowanceBatchDetail detail) =>
			cn.Execute("update AllowanceBatchDetail set AllowanceType = @AllowanceType, AllowancePercent = @AllowancePercent, AllowanceAmount = @AllowanceAmount where BatchId = @BatchId and Upc = @Upc", detail);

		/// <summary>
		/// Other batches count only if they have the same UPC and supplier and their date ranges
		/// overlap, with inclusive ends. In the test data, batch 2 (Jan 15 to Feb 15) counts for
		/// batch 1 but batch 3 (March) does not, giving 1.25. When nothing matches, coalesce
		/// returns 0.
		/// </summary>
		public decimal GetTotalConcurrentAllowances(int batchId, string supplierId, DateTime start, DateTime end, string upc) =>
			cn.ExecuteScalar<decimal>(@"select coalesce(sum(abd.AllowanceAmount), 0)
from AllowanceBatchDetail abd
inner join AllowanceBatchHeader abh on abh.BatchId = abd.BatchId
where abd.BatchId <> @batchId and abd.Upc = @upc and abh.SupplierId = @supplierId
	and abh.AllowanceStartDate <= @end and abh.AllowanceEndDate >= @start", new { batchId, supplierId, start, end, upc });
	}

	public class SupplierProductTable(IDbConnection cn) {
		public SupplierProduct Get(string upc, string supplierId) =>
			cn.QuerySingleOrDefault<SupplierProduct>("select * from SupplierProduct where Upc = @upc and SupplierId = @supplierId", new { upc, supplierId });
	}

	public class JobQueue {
		public int RowId { get; set; }
		public string JobType { get; set; }
		public DateTime CreateTmspUtc { get; set; }
		public string StringData1 { get; set; }
		public string StringData2 { get; set; }
		public string StringData3 { get; set; }
		public string StringData4 { get; set; }
		public string StringData5 { get; set; }
		public int? IntData1 { get; set; }
		public int? IntData2 { get; set; }
		public int? IntData3 { get; set; }
		public int? IntData4 { get; set; }
		public int? IntData5 { get; set; }
	}

	/// <summary>
	/// Carries every queue column plus the completion fields, so a dequeued job can be copied into
	/// history.
	/// </summary>
	public class JobHistory : JobQueue {
		public DateTime CompletedTmspUtc { get; set; }
		public string CompletedStatus { get; set; }
	}

	public class AllowanceBatchDetail {
		public int BatchId { get; set; }
		public string Upc { get; set; }
		public string AllowanceType { get; set; }
		public decimal AllowancePercent { get; set; }
		public decimal AllowanceAmount { get; set; }
	}

	public class SupplierProduct {
		public string Upc { get; set; }
		public string SupplierId { get; set; }
		public decimal ProductCost { get; set; }
	}
}
