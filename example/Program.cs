// The start: a short console host that loads the LorraRio add-in, opens a session of one of its data types
// on a database file, and reads commands from standard input that mirror the host's buttons.
using System;
using System.Data;
using Sherpa.BSTierInterface;
using Sherpa.DataTierInterface;
using Sherpa.SherpaBSTier;
using Topos.SherpaExceptions;
using Topos.ToposExceptions;
using Topos.ToposUtilities;
using Topos.TPDBConnection;
using LorraRio.Data;

namespace LorraRioHost
{
	public static class Program
	{
		/// <summary>
		/// Both fields are set once in Main and read by the command handlers and the monitor
		/// callbacks.
		/// </summary>
		static BSTier sTier;
		static IMonitor sMonitor;
		/// <summary>
		/// Both Print overloads take this lock, so a callback's output and the loop's output never
		/// split each other's lines, and a DataSet prints as one block.
		/// </summary>
		static readonly object sPrintLock = new object();

		[STAThread]
		public static int Main(string[] args)
		{
			// The exit code is 2 for a wrong argument count, 1 when the add-in refuses the type,
			// and 0 after the loop ends.
			if (args.Length != 2)
			{
				Console.WriteLine("usage: LorraRioHost DATABASE TYPE");
				return 2;
			}
			IAddInMgr addIn = new AddInManager();
			Console.WriteLine("Data types: " + String.Join(", ", addIn.GetDataTypeList().ToArray()));
			try
			{
				// Only AddInException is caught; errors from OpenSession end the program.
				sTier = addIn.GetBSTier(new BSTierInfo("LorraRio", args[1]));
			}
			catch (AddInException ex)
			{
				Console.WriteLine(ex.Message);
				return 1;
			}
			sTier.OpenSession(new DBConnection("Data Source=" + args[0]));
			// Only a session object that implements IMonitor enables the monitor commands and
			// callbacks; otherwise sMonitor stays null and RunMonitor is never called.
			sMonitor = sTier.GetDepSessionObject() as IMonitor;
			if (sMonitor != null)
			{
				sMonitor.SetNewDataDelegate(OnNewData);
				sMonitor.SetMessageDelegate(OnMessage);
				sMonitor.SetPendingCntDelegate(OnPendingCount);
			}
			Console.WriteLine("Session open: " + args[1] + " on " + args[0]);

			string line;
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
			{
				// Splitting on single spaces turns doubled spaces into empty words; a blank line
				// gives words[0] as "", which Run ignores.
				string[] words = line.Trim().Split(' ');
				try
				{
					// rest is the trimmed line without its first word, so "save a.tpl" gives
					// "a.tpl". BSTierException and FormatException from start's numbers are
					// reported and the loop goes on.
					Run(words, line.Trim().Substring(words[0].Length).Trim());
				}
				catch (BSTierException ex)
				{
					Print("Error: " + Describe(ex));
				}
				catch (FormatException ex)
				{
					Print("Error: " + ex.Message);
				}
			}
			if (sMonitor != null)
				sMonitor.StopMonitoring();
			return 0;
		}

		static void Run(string[] words, string rest)
		{
			switch (words[0])
			{
				case "":
					break;
				case "setup":
					// With a monitor this opens its query dialog, otherwise the tier's setup
					// dialog; either way the true or false result is printed.
					Print("Setup: " + (sMonitor != null ? sMonitor.SetupMonitorQuery() : sTier.ShowSetup()));
					break;
				case "save":
					sTier.SaveSetupParams(rest);
					Print("Saved " + rest);
					break;
				case "load":
					// RefreshSetupParams returns false when the file does not exist.
					Print("Loaded: " + sTier.RefreshSetupParams(rest));
					break;
				case "test":
					sTier.TestConnection();
					Print("Connection OK");
					break;
				case "browse":
					Print(sTier.GetBrowserData());
					break;
				case "get":
					Print(sTier.GetSessionData());
					break;
				case "refresh":
					if (rest == "new")
						((BrowserParam) sTier.SetupParams).IsRefreshNewSamplesState = true;
					// Null means nothing new arrived, and the session data is kept as it was.
					DataSet ds = sTier.Refresh();
					if (ds == null)
						Print("Refresh: no new data");
					else
						Print(ds);
					break;
				case "message":
					sTier.AddMonitorMessage(rest);
					break;
				default:
					if (sMonitor == null || !RunMonitor(words))
						Print("Unknown command: " + words[0]);
					break;
			}
		}

		static bool RunMonitor(string[] words)
		{
			switch (words[0])
			{
				case "start":
					// Syntax is start [rt] [seconds [count]]: "start rt 10" gives true, 10, 1, and
					// plain "start" gives false, 4, 1.
					bool rt = words.Length > 1 && words[1] == "rt";
					int first = rt ? 2 : 1;
					int seconds = words.Length > first ? Int32.Parse(words[first]) : 4;
					int count = words.Length > first + 1 ? Int32.Parse(words[first + 1]) : 1;
					sMonitor.SetupMonitor(rt, seconds, count);
					Print("Monitoring: " + sMonitor.StartMonitoring());
					break;
				case "stop":
					Print("Monitoring: " + sMonitor.StopMonitoring());
					break;
				case "status":
					Print("Monitoring: " + sMonitor.MonitorStatus());
					break;
				case "pending":
					Print("Pending data: " + sMonitor.GetMonitorDataPending());
					break;
				case "dispose":
					sMonitor.MonitorDispose();
					Print("Disposed");
					break;
				default:
					return false;
			}
			return true;
		}

		static void OnNewData(MonitorDataEventArg args)
		{
			Print("New data: " + args.AcqType);
			// Realtime data is appended by calling GetMonitorDataUI, and then the whole session
			// data is printed.
			if (args.AcqType == MonitorAcqType.Realtime)
				Print("Appended: " + sMonitor.GetMonitorDataUI());
			Print(sTier.SessionData);
		}

		static void OnMessage(MonitorMsgEventArg args)
		{
			Print((args.IsSampleStatus ? "Sample status: " : "Message: ")
				+ (args.Error != null ? Describe(args.Error) : args.Message));
		}

		static void OnPendingCount(MonitorStatEventArg args)
		{
			Print("Samples pending: " + args.Count);
		}

		static string Describe(Exception ex)
		{
			string text = ex.Message;
			// Joins the exception chain, so an error wrapping B wrapping C prints "A - B - C".
			for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
				text += " - " + inner.Message;
			return text;
		}

		static void Print(string text)
		{
			lock (sPrintLock)
				Console.WriteLine(text);
		}

		/// <summary>Prints the DataSet table by table: name, columns, rows.</summary>
		static void Print(DataSet ds)
		{
			lock (sPrintLock)
			{
				foreach (DataTable table in ds.Tables)
				{
					Console.WriteLine("Table " + table.TableName + " (" + table.Rows.Count + " rows)");
					string[] cells = new string[table.Columns.Count];
					foreach (DataColumn column in table.Columns)
						cells[column.Ordinal] = column.ColumnName;
					Console.WriteLine("  " + String.Join(" | ", cells));
					foreach (DataRow row in table.Rows)
					{
						for (int i = 0; i < cells.Length; i++)
							cells[i] = row[i] is DateTime ? ((DateTime) row[i]).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(row[i]);
						Console.WriteLine("  " + String.Join(" | ", cells));
					}
				}
			}
		}
	}
}
