// Stand-in for the host framework (Sherpa): the business tier base class that the add-in's tiers derive from,
// the add-in manager's interface, and the few calls the host makes on a tier.
using System.Collections;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Sherpa.BSTierInterface;
using Topos.DatabaseTypes;
using Topos.TPDataTier;
using Topos.TPDBConnection;

namespace Sherpa.SherpaBSTier
{
	/// <summary>What the host asks a tier's data for: a new session, or rows appended to the session.</summary>
	public enum AcquisitionType { LIMSSessionSamples, LimsSamples, ShowMe, RefreshAppend, RefreshAppendForward }

	public class BSTierInfo
	{
		public BSTierInfo(string addInName, string dataTypeName)
		{
			AddInName = addInName;
			DataTypeName = dataTypeName;
		}

		public string AddInName { get; private set; }
		public string DataTypeName { get; private set; }
	}

	/// <summary>The entry point of an add-in: its data types and a tier for each.</summary>
	public interface IAddInMgr
	{
		BSTier GetBSTier(BSTierInfo bsTierInfo);
		ArrayList GetDataTypeList();
		byte[] GetWhat();
	}

	public abstract class BSTier
	{
		protected DataSet mDataSet;
		protected AcquisitionType mAcquisitionType;
		protected bool mDeleteEnabled;
		protected bool mRequeryEnable;
		protected bool mAppendEnable;
		protected bool mRefreshEnable;
		protected bool mIsMonitorMode;
		protected bool mIsMonitorRT;
		protected bool mIsMonitorStarted;

		protected abstract Provider ProviderRef { get; }
		protected ISetupParams BaseISetupParams { get; set; }

		/// <summary>The number of the rows appended last.</summary>
		protected int AppendId { get; set; }

		protected abstract void EstablishDataTiers();
		protected abstract IBSTierSetup InvokeBSTierSetup();
		protected abstract ISetupParams EstablishSetupParams();
		protected abstract ISetupParams EstablishSetupParams(Stream stream);
		protected abstract void EstablishDepSessionObjects();
		protected abstract DataSet GetData();
		protected abstract DataSet GetRefreshData();
		public abstract DataSet GetBrowserData();
		public abstract void EstablishProvider(DBConnection dbCon);
		public abstract ProviderType[] GetProviderList();
		public abstract void TestConnection();

		public virtual object GetDepSessionObject()
		{
			return null;
		}

		public virtual void AddMonitorMessage(string msg) {}

		public virtual void AddMonitorSampleStatus(string msg) {}

		/// <summary>Reads the query parameters from a template file.</summary>
		public virtual bool RefreshSetupParams(string templateName)
		{
			if (!File.Exists(templateName))
				return false;
			using (Stream stream = File.OpenRead(templateName))
				BaseISetupParams = EstablishSetupParams(stream);
			return true;
		}

		/// <summary>Relates two tables of the DataSet, unless a relation of that name is there.</summary>
		protected void AddRelation(DataSet ds, string parentTable, string parentCol, string childTable,
			string childCol, string relationName, bool createConstraints)
		{
			if (!ds.Relations.Contains(relationName))
				ds.Relations.Add(relationName, ds.Tables[parentTable].Columns[parentCol],
					ds.Tables[childTable].Columns[childCol], createConstraints);
		}

		/// <summary>The next data is appended to the session data.</summary>
		protected void AppendState()
		{
			mAcquisitionType = AcquisitionType.RefreshAppend;
		}

		protected void AppendSetup()
		{
			if (mDataSet == null)
				mDataSet = new DataSet();
		}

		/// <summary>The host shows the appended rows in its default view; there is no view here.</summary>
		protected void AppendDefault() {}

		#region the host's calls

		/// <summary>Opens a session of this tier on the database connection.</summary>
		public void OpenSession(DBConnection dbCon)
		{
			EstablishProvider(dbCon);
			ProviderRef.Open(dbCon);
			BaseISetupParams = EstablishSetupParams();
			EstablishDataTiers();
			EstablishDepSessionObjects();
			mDataSet = new DataSet();
		}

		public ISetupParams SetupParams
		{
			get { return BaseISetupParams; }
		}

		/// <summary>The session's data.</summary>
		public DataSet SessionData
		{
			get { return mDataSet; }
		}

		/// <returns>true if the tier has a setup dialog and the user left it with OK</returns>
		public bool ShowSetup()
		{
			IBSTierSetup setup = InvokeBSTierSetup();
			return setup != null && setup.ShowDialog() == DialogResult.OK;
		}

		public DataSet GetSessionData()
		{
			mAcquisitionType = AcquisitionType.LIMSSessionSamples;
			mDataSet = GetData();
			return mDataSet;
		}

		/// <returns>the session data with the refreshed rows appended; null if there were none</returns>
		public DataSet Refresh()
		{
			mAcquisitionType = AcquisitionType.RefreshAppend;
			DataSet ds = GetRefreshData();
			if (ds != null)
				mDataSet = ds;
			return ds;
		}

		public void SaveSetupParams(string templateName)
		{
			using (Stream stream = File.Create(templateName))
				BaseISetupParams.Save(stream);
		}

		#endregion
	}
}
