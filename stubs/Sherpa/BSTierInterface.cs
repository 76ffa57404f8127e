// Stand-in for the host framework (Sherpa): the interfaces between the host and a business tier, and the
// monitor's events.
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Topos.ToposUtilities;

namespace Sherpa.BSTierInterface
{
	/// <summary>A tier's query parameters; the host saves them as a template.</summary>
	public interface ISetupParams
	{
		void Save(Stream stream);
	}

	/// <summary>A tier's setup dialog, shown by the host.</summary>
	public interface IBSTierSetup
	{
		DialogResult ShowDialog();
	}

	public delegate void MonNewDataHandler(MonitorDataEventArg args);
	public delegate void MonMessageHandler(MonitorMsgEventArg args);
	public delegate void MonPendingCntHandler(MonitorStatEventArg args);

	/// <summary>A monitoring tier, as the host drives it.</summary>
	public interface IMonitor
	{
		bool SetNewDataDelegate(MonNewDataHandler newdata);
		bool SetMessageDelegate(MonMessageHandler messageHandle);
		bool SetPendingCntDelegate(MonPendingCntHandler cntHandler);
		void SetupMonitor(bool isMonRT, int interval, int sampleCnt);
		bool SetupMonitorQuery();
		bool StartMonitoring();
		bool StopMonitoring();
		bool MonitorStatus();
		bool GetMonitorDataUI();
		bool GetMonitorDataPending();
		void MonitorDispose();
	}

	/// <summary>The monitor's query dialog hands its results back through this.</summary>
	public interface IMonitorBrowser
	{
		void MonitorBrowser(DataSet ds);
		void MonitorSaveBrParams(DataSet ds);
	}

	/// <summary>New monitor data: DefaultEach (the session data is new) or Realtime (the host appends it).</summary>
	public class MonitorDataEventArg : EventArgs
	{
		public MonitorAcqType AcqType { get; private set; }
		public bool IsAppend { get; private set; }

		public void Init(MonitorAcqType acqType, bool isAppend)
		{
			AcqType = acqType;
			IsAppend = isAppend;
		}
	}

	public class MonitorMsgEventArg : EventArgs
	{
		public MonitorMsgEventArg(string message) : this(message, false) {}

		public MonitorMsgEventArg(string message, bool isSampleStatus)
		{
			Message = message;
			IsSampleStatus = isSampleStatus;
		}

		public MonitorMsgEventArg(Exception error) : this(error.Message, false)
		{
			Error = error;
		}

		public string Message { get; private set; }
		public bool IsSampleStatus { get; private set; }
		public Exception Error { get; private set; }
	}

	/// <summary>The number of samples waiting.</summary>
	public class MonitorStatEventArg : EventArgs
	{
		public MonitorStatEventArg(int count)
		{
			Count = count;
		}

		public int Count { get; private set; }
	}
}
