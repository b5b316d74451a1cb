/*
 * Runs as a polling console service that drains "AllowRecalc" jobs from a queue table and
 * recomputes the stored net-cost allowance amounts of matching allowance batch rows. Main guards
 * the run with a mutex and a store-type check, then hands control to ProcessLoop, which calls
 * CheckforJobs on a five-second cadence indefinitely. CheckforJobs opens a connection through
 * WaitForSqlConnection and takes jobs one at a time until the queue returns none. For each job it
 * updates the affected detail rows, then moves the job into history. Failures inside a polling
 * pass are logged, and the next pass starts normally.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using WELVANIX;
using WELVANIX.Common;
using Dapper;
using SmartGrocer;
using SmartGrocer.Data.AppDb;
using Serilog;

namespace AllowRecalc {
	class Program {
		static void Main(string[] args) {
			using(var ca = new ConsoleApp(args, false)) {

				try {

					if(!ca.AcquireMutex())
						return;

					if(Settings.Licensing.StoreType == StoreType.ChainStore) {
						Log.Information("Not allowed for InstallType 'ChainStore");
						return;
					}
										
					ProcessLoop(ca);

				} catch(Exception ex) {
					// Exceptions thrown by CheckforJobs never reach here, because ProcessLoop
					// catches them for each pass itself.
					ca.ExitFatal(ex);
				}
			}//using
		}

		static int CheckforJobs() {
			int jobCount = 0;
			DateTime quitTime = DateTime.Now.AddMinutes(5);

			// shouldStop is consulted only by WaitForSqlConnection, so it caps the wait for the
			// database at five minutes per pass and does not limit how long job processing runs.
			Func<bool> shouldStop = () => DateTime.Now > quitTime;

			using(var cn = WaitForSqlConnection(App.Instance.Connection.AppConnectString, shouldStop))
			using(var db = new AppDb(cn, App.Instance.EntryAssemblyName)) {

				while(true) {

					JobQueue job = null;
					try {
						job = db.JobQueue.GetNext("AllowRecalc", null);

					} catch(SqlException ex) {
						// Only deadlock-victim (1205) and timeout (-2) errors are tolerated: job
						// stays null, the loop breaks, and the queue is read again on the next
						// pass. Any other SQL error propagates to ProcessLoop.
						if(ex.Number != 1205 && ex.Number != -2)
							throw;

						Log.Error("sql error {0}: {1}", ex.Number, ex.Message);
						Log.Error("will try again next time");
					}

					if(job == null) {
						break; //no more jobs
					}

					jobCount++;
					Log.Debug("{0} Upc:{1} Supp:{2} (JobId={3})", job.JobType, job.StringData1.FormatUpc(), job.StringData2, job.RowId);

					// Selects type 'N' allowances for the job's UPC (StringData1) and supplier
					// (StringData2) whose end date is later than one second before today's
					// midnight, so allowances ending today still qualify.
					string q =
@"select
	abd.BatchId
	,abh.AllowanceStartDate
	,abh.AllowanceEndDate
	,abh.SupplierId
	,abd.Upc
	,abd.AllowancePercent
	,abd.AllowanceAmount
from
	AllowanceBatchDetail abd
inner join AllowanceBatchHeader abh on
	abh.BatchId = abd.BatchId
	and abh.AllowanceEndDate > @p1
where
	abd.AllowanceType = 'N'
	and abd.Upc = @p2
	and abh.SupplierId = @p3";

					var rows = cn.Query<NetCostAllow>(q, new { p1 = DateTime.Today.AddSeconds(-1), p2 = job.StringData1, p3 = job.StringData2 })
						.ToList()
					;

					Log.Debug("\t{0} allowances to recalc", rows.Count);
					foreach(var allow in rows) {
						Log.Debug("\t\trecalc BatchId {0}, Supplier {1} Start {2:ddd M/d/y}, End {3:ddd M/d/y}, NetCost {4:n2}, Current {5:n2}",
							allow.BatchId, allow.SupplierId, allow.AllowanceStartDate, allow.AllowanceEndDate, allow.AllowancePercent, allow.AllowanceAmount);

						var bd = db.AllowanceBatchDetail.Get(allow.BatchId, allow.Upc);
						if(bd == null) {
							Log.Error("\t\tAllowanceBatchDetail not found, skipping recalc");
							continue;
						}

						var sp = db.SupplierProduct.Get(allow.Upc, allow.SupplierId);
						if(sp == null) {
							Log.Error("\t\tSupplierProduct not found, skipping recalc");
							continue;
						}

						var sumconcurrent = db.AllowanceBatchDetail.GetTotalConcurrentAllowances(
							allow.BatchId,
							allow.SupplierId,
							allow.AllowanceStartDate,
							allow.AllowanceEndDate,
							allow.Upc);

						// Example: ProductCost 10.00, a concurrent total of 1.50 and
						// AllowancePercent 0.75 give 10.00 - 1.50 - 0.75 = 7.75.
						var NewNetCost = sp.ProductCost - sumconcurrent - allow.AllowancePercent;

						// Only a changed value is written, through the separately loaded row bd,
						// and that update happens outside the transaction below.
						if(NewNetCost != allow.AllowanceAmount) {
							Log.Debug("\t\tnew allowance is {0:n2}, was {1:n2} ({2})", NewNetCost, allow.AllowanceAmount, (NewNetCost - allow.AllowanceAmount).ToString("+#.00;-#.00"));
							bd.AllowanceAmount = NewNetCost;
							db.AllowanceBatchDetail.Update(bd);

						} else
							Log.Debug("\t\tno change, still {0:n2}", bd.AllowanceAmount);
					}

					// The history insert and the queue delete commit together. If either fails,
					// disposing the uncommitted transaction rolls both back, leaving the job
					// queued for a later pass.
					using(var tx = db.Cn.BeginTransaction()) {

						db.JobHistory.Insert(new JobHistory {
							CompletedTmspUtc = DateTime.UtcNow,
							CompletedStatus = "OK",
							CreateTmspUtc = job.CreateTmspUtc,
							JobType = job.JobType,
							StringData1 = job.StringData1,
							StringData2 = job.StringData2,
							StringData3 = job.StringData3,
							StringData4 = job.StringData4,
							StringData5 = job.StringData5,
							IntData1 = job.IntData1,
							IntData2 = job.IntData2,
							IntData3 = job.IntData3,
							IntData4 = job.IntData4,
							IntData5 = job.IntData5,
							RowId = job.RowId
						}, tx);

						db.JobQueue.Delete(job, tx);
						tx.Commit();
					}
				}

				return jobCount;
			} //using
		}

		/// <summary>
		/// Dapper fills these properties from the query's columns by matching names.
		/// </summary>
		class NetCostAllow {
			public int BatchId { get; set; }
			public DateTime AllowanceStartDate { get; set; }
			public DateTime AllowanceEndDate { get; set; }
			public string SupplierId { get; set; }
			public string Upc { get; set; }
			public decimal AllowancePercent { get; set; }
			public decimal AllowanceAmount { get; set; }
		}

		static void ProcessLoop(ConsoleApp ca) {

			int idleSeconds = 900;//15 min, 15 sec on debug
			int busySeconds = 5; //5 sec
			if(System.Diagnostics.Debugger.IsAttached)
				idleSeconds = 15;

			var lastMsg = DateTime.MinValue;
			var lastLoop = DateTime.MinValue;

			while(true) {

				if(lastLoop != DateTime.MinValue) {

					//sync start of next loop to the "busy" cadence interval

					var now = DateTime.Now;
					// Rounds up to the next multiple of busySeconds, ignoring milliseconds. At
					// second 12, (12+5)/5*5 = 15 gives a 3000 ms sleep; at second 57 the result is
					// 60, also giving 3000 ms.
					int nextSecond = (now.Second + busySeconds) / busySeconds * busySeconds;

					int sleepMs = ((nextSecond - now.Second) * 1000);

					if(sleepMs < 1) {
						Log.Debug("correcting sleepMs from {0} to {1}", sleepMs, busySeconds * 1000);
						sleepMs = busySeconds * 1000;
					}

					Thread.Sleep(sleepMs);
				}

				var loopWaitTime = DateTime.Now.Subtract(lastMsg);
				// Because lastMsg starts at MinValue, the heartbeat dot appears on the first pass
				// after startup and then about once every idleSeconds.
				if(lastLoop != DateTime.MinValue && loopWaitTime.TotalSeconds >= idleSeconds) {
					Log.Debug(".");
					lastMsg = DateTime.Now;
				}

				try {
					var started = DateTime.Now;
					var count = CheckforJobs();
					var rt = DateTime.Now.Subtract(started);

					if(lastLoop == DateTime.MinValue)
						Log.Debug("===== {0} jobs processed at startup, elapsed time:{1} =====", count, rt.ToString("g"));
					else if(count > 0)
						Log.Debug("===== {0} jobs processed, elapsed time:{1} =====", count, rt.ToString("g"));

				} catch(Exception ex) {
					Log.Error(ex, ex.Message, ex);
				}
				lastLoop = DateTime.Now;
				GC.Collect(2); //release resources held by unused SqlConnection objects ("tcp is closed" on remote machines)
			}
		}


		public static SqlConnection WaitForSqlConnection(string connectString, Func<bool> shouldStop) {

			// lastConnect is when this call began, so the reported downtime spans all failed
			// attempts. Setting wait to now means the first attempt runs without delay.
			var lastConnect = DateTime.Now;
			var wait = DateTime.Now;
			int attempt = 0;
			while(!shouldStop()) {
				try {
					var remaining = wait.Subtract(DateTime.Now);
					if(remaining.TotalSeconds > 0)
						System.Threading.Thread.Sleep(Convert.ToInt32(remaining.TotalMilliseconds));

					attempt++;
					var cn = new SqlConnection(connectString);
					cn.Open();
					if(attempt > 1) {
						var downTime = DateTime.Now.Subtract(lastConnect);
						Serilog.Log.Warning("connected to database after {0}h {1}m {2}s downtime", downTime.Hours, downTime.Minutes, downTime.Seconds);
					}
					return cn;

				} catch(SqlException ex) {
					Log.Error(ex, $"{ex.Message} ({ex.Number}), next attempt in 15s", ex);
					// Each failure pushes the next attempt 15 seconds out. Once shouldStop returns
					// true, the loop ends and the method returns null.
					wait = DateTime.Now.AddSeconds(15);

				} catch(Exception ex) {
					Log.Error("{msg}, next attempt in 15s", ex.Message);
					wait = DateTime.Now.AddSeconds(15);
				}
			}
			return null;
		}
	}
}
