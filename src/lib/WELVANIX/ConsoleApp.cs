/*
 * Sets up debug-level console logging and lets a program claim a machine-wide mutex named after
 * its entry assembly, so only one copy runs. Dispose releases the mutex only if it was acquired,
 * then flushes the logs and optionally waits for a key.
 */
using System;
using System.Threading;
using Serilog;

namespace WELVANIX {
	public class ConsoleApp : IDisposable {
		readonly bool pauseOnExit;
		Mutex mutex;

		public ConsoleApp(string[] args, bool pauseOnExit) {
			this.pauseOnExit = pauseOnExit;
			Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
		}

		public bool AcquireMutex() {
			// When created is false, another process already holds the name. The mutex is then not
			// kept, so Dispose will not release it.
			var m = new Mutex(true, @"Global\" + App.Instance.EntryAssemblyName, out bool created);
			if(created)
				mutex = m;
			else
				Log.Warning("{0} is already running", App.Instance.EntryAssemblyName);
			return created;
		}

		public void ExitFatal(Exception ex) {
			Log.Fatal(ex, ex.Message);
			// Sets the exit code only, so the caller must still return.
			Environment.ExitCode = 1;
		}

		public void Dispose() {
			mutex?.ReleaseMutex();
			Log.CloseAndFlush();
			if(pauseOnExit)
				Console.ReadKey();
		}
	}
}
