/*
 * Drives the real WinForms setup dialogs from tests, as a user would. WithDialog sets a timer
 * going, then calls a blocking show method. The timer finds the open dialog and runs the test's
 * actions on it: typing, checking, picking rows and clicking buttons. The tests then check what OK
 * and Cancel leave in the tier's query parameters and the monitor's filter list.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Sherpa.BSTierInterface;
using Sherpa.SherpaBSTier;
using LorraRio.Data;
using Xunit;

namespace LorraRio.Tests
{
	public class DialogTests
	{
		/// <summary>Shows a dialog through show() and, once it is open, acts on it as a user would.</summary>
		public static R WithDialog<T, R>(Func<R> show, Action<T> act) where T : Form
		{
			Exception failure = null;
			// This WinForms timer ticks on the message loop that the modal dialog pumps. So the
			// tick can find the dialog while show() is still blocked, and it acts on the dialog on
			// the UI thread.
			Timer timer = new Timer { Interval = 50 };
			timer.Tick += delegate
			{
				T dlg = Application.OpenForms.OfType<T>().FirstOrDefault();
				if (dlg == null)
					return;
				// The timer stops before act runs, so the actions run once only. A later tick
				// cannot start them again while act is still clicking, or while a nested dialog it
				// opened is up.
				timer.Stop();
				try
				{
					act(dlg);
				}
				catch (Exception ex)
				{
					// Closing the dialog lets show() return. Without it, a failed assertion would
					// leave the modal loop waiting forever. The exception is kept here and thrown
					// again after show() returns, so it fails the test.
					failure = ex;
					dlg.Close();
				}
			};
			timer.Start();
			R result = show();
			timer.Dispose();
			if (failure != null)
				throw failure;
			return result;
		}

		public static T Find<T>(Form dlg, string name) where T : Control
		{
			// Controls.Find searches all child controls. An unknown name gives an empty array, so
			// [0] throws instead of returning null.
			return (T) dlg.Controls.Find(name, true)[0];
		}

		public static void Click(Form dlg, string name)
		{
			Find<Button>(dlg, name).PerformClick();
		}

		/// <summary>
		/// Fills the query the same way each time: two weeks, the given methods, two quality
		/// entries, two statuses and statistics. Browse then runs the query, so the records grid is
		/// filled before OK is pressed.
		/// </summary>
		static void Fill(SampleBrowserDlg dlg, string methods)
		{
			Find<RadioButton>(dlg, "radioWeeks").Checked = true;
			Find<NumericUpDown>(dlg, "numericWeeks").Value = 2;
			Find<TextBox>(dlg, "textMethods").Lines = methods.Split(',');
			Find<TextBox>(dlg, "textQualities").Lines = new[] { "Q1:v2", "Q2:v1" };
			CheckedListBox statuses = Find<CheckedListBox>(dlg, "listStatus");
			statuses.SetItemChecked(statuses.Items.IndexOf("Concentration"), true);
			statuses.SetItemChecked(statuses.Items.IndexOf("Raw Intensity"), true);
			Find<CheckBox>(dlg, "checkStats").Checked = true;
			Click(dlg, "buttonBrowse");
		}

		[Fact]
		public void SampleSetupOkWritesTheQueryAndPickedRecordsCancelLeavesIt()
		{
			using (TestDatabase db = new TestDatabase())
			{
				BSTier tier = db.Open("Sample");
				SampleBrowserParam param = (SampleBrowserParam) tier.SetupParams;

				Assert.False(WithDialog<SampleBrowserDlg, bool>(tier.ShowSetup, dlg =>
				{
					Fill(dlg, "Al-20");
					Click(dlg, "buttonCancel");
				}));
				// Cancel must leave every part of the query at its default: no methods, statuses
				// or samples, no statistics, and the "Days" date type.
				Assert.Equal(new object[] { 0, 0, 0, false, "Days" }, new object[] { param.MethodPropCount(),
					param.SmplStatusPropCount(), param.SampleIDs.Count, param.GetStats, param.RefDateTimeParams.DateSelectType });

				Assert.True(WithDialog<SampleBrowserDlg, bool>(tier.ShowSetup, dlg =>
				{
					Fill(dlg, "Fe-10,Al-20");
					DataGridView records = Find<DataGridView>(dlg, "gridRecords");
					// Methods Fe-10 and Al-20 over two weeks are expected to find two records.
					// Selecting the second one makes id 8 the only picked sample.
					Assert.Equal(2, records.Rows.Count);
					records.Rows[1].Selected = true;
					Click(dlg, "buttonOK");
				}));
				Assert.Equal(new[] { "Fe-10", "Al-20" }, param.MethodPropList());
				Assert.Equal(new[] { "Q1:v2", "Q2:v1" }, param.QualityPropList());
				Assert.Equal(new[] { "Concentration", "Raw Intensity" }, param.SmplStatusPropList());
				Assert.Equal(new object[] { 8 }, param.SampleIDs.ToArray());
				Assert.True(param.GetStats);
				// A choice of 2 weeks gives 14 days. InitStartEndDate sets StartDate =
				// Today.AddDays(1 - 14), which is Today minus 13 days.
				Assert.Equal(DateTime.Today.AddDays(-13), param.StartDate);

				// Pressing OK at once, without browsing again, must keep the earlier pick of
				// sample 8.
				Assert.True(WithDialog<SampleBrowserDlg, bool>(tier.ShowSetup, dlg => Click(dlg, "buttonOK")));
				Assert.Equal(new object[] { 8 }, param.SampleIDs.ToArray());
			}
		}

		[Fact]
		public void MonitorDialogOkReportsTheChangeAndTheFilterEntered()
		{
			using (TestDatabase db = new TestDatabase())
			{
				BSTier tier = db.Open("Monitor");
				MonitorBrowserParam param = (MonitorBrowserParam) tier.SetupParams;
				MonitorBrowserDlg dlg = new MonitorBrowserDlg(tier, param, (IMonitorBrowser) tier);
				dlg.FilterList = param.FilterList;

				WithDialog<MonitorBrowserDlg, DialogResult>(dlg.ShowDialog, shown =>
				{
					Find<DataGridView>(shown, "gridFilters").Rows.Add("Grade", "= 'B'");
					Click(shown, "buttonOK");
				});
				Assert.True(dlg.GetChangeStatus());
				Assert.Equal("([Grade] = 'B')", dlg.FilterList.BuildDataViewFilters());
			}
		}
	}
}
