/*
 * Tests the monitor side of the Monitor tier through a Host. The Host registers the new-data,
 * message and pending-count handlers, as the host application would. The handlers run on the
 * monitor's threads and record what they see into lists. WaitFor blocks the test thread on the
 * same lock until an expected entry appears or 30 seconds pass. Release lets a test hold the
 * new-data handler. This makes samples pile up while one set is still being handled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Sherpa.BSTierInterface;
using Sherpa.SherpaBSTier;
using Topos.ToposUtilities;
using Topos.TPDBConnection;
using LorraRio.Data;
using Xunit;

namespace LorraRio.Tests
{
	public class MonitorTests
	{
		/// <summary>What the monitor hands the host, recorded as the host's handlers see it.</summary>
		class Host
		{
			/// <summary>
			/// All three lists are written from monitor threads and read by WaitFor. Any access
			/// must hold the lock on this Host.
			/// </summary>
			public readonly List<string> Messages = new List<string>();
			public readonly List<int> Pending = new List<int>();
			public readonly List<string> Data = new List<string>();
			/// <summary>
			/// The event starts signalled, so the new-data handler returns at once. A test calls
			/// Reset to keep the handler blocked in WaitOne, and Set to let it go.
			/// </summary>
			public ManualResetEvent Release = new ManualResetEvent(true);

			public readonly BSTier Tier;
			public readonly IMonitor Monitor;

			public Host(BSTier tier)
			{
				Tier = tier;
				IMonitor monitor = Monitor = (IMonitor) tier.GetDepSessionObject();
				monitor.SetNewDataDelegate(args =>
				{
					// In realtime mode the handler first calls GetMonitorDataUI. It then reads the
					// Samples table, which the realtime test expects to hold the appended samples
					// by then.
					if (args.AcqType == MonitorAcqType.Realtime)
						monitor.GetMonitorDataUI();
					DataTable samples = tier.SessionData.Tables["Samples"];
					// Records the acquisition type and the sample numbers, for example
					// "DefaultEach 12,13,14". The tests wait for exactly that string.
					Record(Data, args.AcqType + " " + String.Join(",", samples.Rows.Cast<DataRow>().Select(r => r["AnalysisNo"])));
					Release.WaitOne(30000);
				});
				monitor.SetMessageDelegate(args => Record(Messages, (args.IsSampleStatus ? "status: " : "") + args.Message));
				monitor.SetPendingCntDelegate(args => Record(Pending, args.Count));
			}

			void Record<T>(List<T> list, T item)
			{
				lock (this)
				{
					list.Add(item);
					// PulseAll wakes every WaitFor that is blocked on this Host, so each one
					// checks its list again.
					System.Threading.Monitor.PulseAll(this);
				}
			}

			public void WaitFor<T>(List<T> list, T item)
			{
				WaitFor(list, found => found.Equals(item));
			}

			public void WaitFor<T>(List<T> list, Func<T, bool> match)
			{
				// The deadline is fixed once. Each Wait gets only the time left, so repeated
				// wake-ups cannot stretch the total past 30 seconds.
				DateTime end = DateTime.Now.AddSeconds(30);
				lock (this)
				{
					while (!list.Any(match))
						Assert.True(System.Threading.Monitor.Wait(this, end - DateTime.Now), "waited in " + String.Join("; ", list));
				}
			}
		}

		[Fact]
		public void PollingPassesTheNewSamplesOnWhenTheCountIsReached()
		{
			using (TestDatabase db = new TestDatabase())
			{
				Host host = new Host(db.Open("Monitor"));
				BSTier tier = host.Tier;
				IMonitor monitor = host.Monitor;
				// The first argument is false, so the monitor does not run in realtime mode. The
				// test expects sample 11 to be handed on alone, and the next three to come
				// together.
				monitor.SetupMonitor(false, 1, 3);
				Assert.True(monitor.StartMonitoring());
				Assert.True(monitor.MonitorStatus());

				db.AddSample(11, "A");
				// The pending count of 1 is expected to be reported before the data handler sees
				// sample 11.
				host.WaitFor(host.Pending, 1);
				Assert.True(monitor.GetMonitorDataPending());
				host.WaitFor(host.Data, "DefaultEach 11");
				Assert.Equal("Fe", tier.SessionData.Tables["ElementLines"].Rows[0]["Element"]);

				db.AddSample(12, "A");
				db.AddSample(13, "B");
				db.AddSample(14, "C");
				host.WaitFor(host.Data, "DefaultEach 12,13,14");
				Assert.Equal("C", tier.SessionData.Tables["Samples"].Rows[2]["Grade"]);
				Assert.False(monitor.StopMonitoring());
				Assert.False(monitor.MonitorStatus());
			}
		}

		[Fact]
		public void PilingUpSamplesGiveTheProcessingDelayMessage()
		{
			using (TestDatabase db = new TestDatabase())
			{
				Host host = new Host(db.Open("Monitor"));
				IMonitor monitor = host.Monitor;
				// The handler is held, so samples 12 and 13 wait while set 11 is still being
				// handled. With a requested count of 1, the two pending samples should give the
				// processing-delay message.
				host.Release.Reset();
				monitor.SetupMonitor(false, 1, 1);
				monitor.StartMonitoring();

				db.AddSample(11, "A");
				host.WaitFor(host.Data, "DefaultEach 11");
				db.AddSample(12, "A");
				db.AddSample(13, "A");
				host.WaitFor(host.Messages, "Requested sample count of 1 has been exceeded and could result in a processing delay. "
					+ "Samples pending - 2.\nPossible causes - \n1. Something has interupted the processing of the last Monitor set "
					+ "of samples, such as a request for user input, or\n2. Another long-running LabSpeed operation was started in a "
					+ "different Session, such as loading a large number of samples.");
				// Once the handler is released, the two waiting samples are expected to arrive
				// together as one set.
				host.Release.Set();
				host.WaitFor(host.Data, "DefaultEach 12,13");
				monitor.StopMonitoring();
			}
		}

		[Fact]
		public void FiltersSelectTheSamplesByTheirIdentsAndBadFiltersAreReported()
		{
			using (TestDatabase db = new TestDatabase())
			{
				Host host = new Host(db.Open("Monitor"));
				BSTier tier = host.Tier;
				IMonitor monitor = host.Monitor;
				MonitorBrowserParam param = (MonitorBrowserParam) tier.SetupParams;
				// The two filters are joined with AND. A sample must have grade B and the status
				// Concentration to be passed on.
				param.FilterList.Add("Grade", "= 'B'");
				param.FilterList.Add("SampleStatus", "= 'Concentration'");
				monitor.SetupMonitor(false, 1, 1);
				monitor.StartMonitoring();

				// The test adds an ident row for sample 11 before the sample itself. It then
				// expects a "Failed getting Monitor Data" message. Monitoring is expected to go on
				// afterwards, since sample 12 (grade B) still comes through.
				db.Execute("INSERT INTO ANALYSISIDENT VALUES (11, 'status', 'done')");
				db.AddSample(11, "A");
				host.WaitFor(host.Messages, m => m.StartsWith("Failed getting Monitor Data"));
				db.AddSample(12, "B");
				host.WaitFor(host.Data, "DefaultEach 12");

				// BuildDataViewFilters now gives "([Grade] = 'B') AND ([SampleStatus] =
				// 'Concentration') AND ([Grade] = = 'B')". The DataView rejects this as a syntax
				// error. The error must come back as a message while monitoring stays on.
				param.FilterList.Add("Grade", "= = 'B'");
				db.AddSample(13, "B");
				host.WaitFor(host.Messages, m => m.StartsWith("Monitor Filter - Syntax error"));
				Assert.True(monitor.MonitorStatus());

				param.FilterList.Clear();
				param.FilterList.Add("Heat", "= 'H1'");
				db.AddSample(14, "B");
				db.AddSample(15, "B");
				// Samples 14 and 15 have no Heat of H1. The sleep gives the monitor time to poll,
				// so the final check shows they were never passed on.
				Thread.Sleep(3000);
				monitor.StopMonitoring();
				Assert.Equal(new[] { "DefaultEach 12" }, host.Data);
			}
		}

		[Fact]
		public void RealtimeModeAppendsTheNewSamplesToTheSessionData()
		{
			using (TestDatabase db = new TestDatabase())
			{
				Host host = new Host(db.Open("Monitor"));
				BSTier tier = host.Tier;
				IMonitor monitor = host.Monitor;
				// The session data is loaded before monitoring starts. This gives realtime mode a
				// Samples table to append to, so the second set reads "Realtime 11,12".
				tier.GetSessionData();
				monitor.SetupMonitor(true, 1, 5);
				monitor.StartMonitoring();

				db.AddSample(11, "A");
				host.WaitFor(host.Data, "DefaultEach 11");
				db.AddSample(12, "B");
				host.WaitFor(host.Data, "Realtime 11,12");
				Assert.False(monitor.GetMonitorDataPending());
				monitor.StopMonitoring();
				monitor.MonitorDispose();
				Assert.False(monitor.MonitorStatus());
			}
		}

		[Fact]
		public void QueryDialogOkKeepsTheNewQueryCancelRestoresTheSavedOne()
		{
			using (TestDatabase db = new TestDatabase())
			{
				BSTier tier = db.Open("Monitor");
				IMonitor monitor = (IMonitor) tier.GetDepSessionObject();
				((MonitorBrowserParam) tier.SetupParams).MethodPropAdd("Fe-10");

				// SetupMonitorQuery shows the dialog and returns whether OK was pressed. Cancel
				// must bring back the saved query: method Fe-10 and no filters.
				Assert.False(DialogTests.WithDialog<MonitorBrowserDlg, bool>(monitor.SetupMonitorQuery, dlg =>
				{
					DialogTests.Find<TextBox>(dlg, "textMethods").Text = "Al-20";
					DialogTests.Find<DataGridView>(dlg, "gridFilters").Rows.Add("Grade", "= 'A'");
					DialogTests.Click(dlg, "buttonCancel");
				}));
				MonitorBrowserParam param = (MonitorBrowserParam) tier.SetupParams;
				Assert.Equal(new[] { "Fe-10" }, param.MethodPropList());
				Assert.Equal(0, param.FilterList.Count);

				Assert.True(DialogTests.WithDialog<MonitorBrowserDlg, bool>(monitor.SetupMonitorQuery, dlg =>
				{
					DialogTests.Find<TextBox>(dlg, "textMethods").Text = "Al-20";
					DialogTests.Find<DataGridView>(dlg, "gridFilters").Rows.Add("Grade", "= 'A'");
					DialogTests.Click(dlg, "buttonOK");
				}));
				// SetupParams is read again after OK, since the dialog may have put a new
				// parameter object on the tier.
				param = (MonitorBrowserParam) tier.SetupParams;
				Assert.Equal(new[] { "Al-20" }, param.MethodPropList());
				Assert.Equal("([Grade] = 'A')", param.FilterList.BuildDataViewFilters());
			}
		}

		[Fact]
		public void MessagesReachTheHandlerAndAFailedConnectionIsOne()
		{
			using (TestDatabase db = new TestDatabase())
			{
				BSTier tier = new AddInManager().GetBSTier(new BSTierInfo("LorraRio", "Monitor"));
				// The session opens on a file that does not exist. StartMonitoring is expected to
				// fail its connection test and send the failure through the message handler, after
				// the two messages added before it.
				tier.OpenSession(new DBConnection("Data Source=" + db.File + ".missing"));
				Host host = new Host(tier);
				tier.AddMonitorMessage("calibration due");
				tier.AddMonitorSampleStatus("S1 done");
				Assert.False(host.Monitor.StartMonitoring());
				Assert.Equal(new[] { "calibration due", "status: S1 done", "Database Test Connection failure, Make sure SQL "
					+ "Server is running and there are no network problems" }, host.Messages);
			}
		}
	}
}
