// Stand-in for the host framework (Sherpa): the data tier interfaces and the host's query parameters.
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Runtime.Serialization;
using Sherpa.BSTierInterface;

namespace Sherpa.DataTierInterface
{
	public interface IGetData
	{
		void GetSessionData(DataSet dataSet, ISetupParams brParam);
		void GetBrowserData(DataSet dataSet, ISetupParams brParam);
		bool RestrictConnectionErrorMsg { get; set; }
	}

	public interface IGenPurpose
	{
		void TestConnection();
		bool RestrictConnectionErrorMsg { get; set; }
	}

	/// <summary>A browser's query: the date range, the picked sample ids and the refresh settings.</summary>
	[Serializable]
	public abstract class BrowserParam : ISetupParams, ISerializable
	{
		protected BrowserParam()
		{
			SampleIDs = new ArrayList();
			RefDateTimeRefreshParams = new DateTimeParams();
			RefDateTimeRefreshParams.InitStartEndDate();
			StartDate = RefDateTimeRefreshParams.StartDate;
			EndDate = RefDateTimeRefreshParams.EndDate;
		}

		protected BrowserParam(SerializationInfo info, StreamingContext ctxt)
		{
			SampleIDs = new ArrayList();
			StartDate = info.GetDateTime("StartDate");
			EndDate = info.GetDateTime("EndDate");
			IsRefreshNewSamplesState = info.GetBoolean("RefreshNewSamples");
			RefDateTimeRefreshParams = (DateTimeParams) info.GetValue("RefreshDateTimeParams", typeof(DateTimeParams));
		}

		public virtual void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{
			info.AddValue("StartDate", StartDate);
			info.AddValue("EndDate", EndDate);
			info.AddValue("RefreshNewSamples", IsRefreshNewSamplesState);
			info.AddValue("RefreshDateTimeParams", RefDateTimeRefreshParams);
		}

		public DateTime StartDate { get; set; }
		public DateTime EndDate { get; set; }

		/// <summary>The samples picked; none: all that the query finds.</summary>
		public ArrayList SampleIDs { get; set; }

		/// <summary>Refresh fetches the samples added since the last one, not the date window.</summary>
		public bool IsRefreshNewSamplesState { get; set; }

		/// <summary>The date window of a refresh.</summary>
		public DateTimeParams RefDateTimeRefreshParams { get; set; }

		public abstract void Save(Stream stream);
	}

	/// <summary>A date choice: the last days, the last weeks, or a range.</summary>
	[Serializable]
	public class DateTimeParams
	{
		public DateTimeParams()
		{
			BackwardCompInit("Days", 7, 1, DateTime.Today, DateTime.Today);
		}

		/// <summary>"Days", "Weeks" or "Range"</summary>
		public string DateSelectType { get; set; }
		public int DaysSelected { get; set; }
		public int WeeksSelected { get; set; }
		public DateTime StartDate { get; set; }
		public DateTime EndDate { get; set; }

		/// <summary>Sets the dates of a days or weeks choice, back from the end of today.</summary>
		/// <returns>true if the dates make a range</returns>
		public bool InitStartEndDate()
		{
			if (DateSelectType != "Range")
			{
				int days = DateSelectType == "Weeks" ? 7 * WeeksSelected : DaysSelected;
				EndDate = DateTime.Today.AddDays(1).AddSeconds(-1);
				StartDate = DateTime.Today.AddDays(1 - days);
			}
			return StartDate <= EndDate;
		}

		public void BackwardCompInit(string selectDateType, int daysSelected, int weeksSelected,
			DateTime startDate, DateTime endDate)
		{
			DateSelectType = selectDateType;
			DaysSelected = daysSelected;
			WeeksSelected = weeksSelected;
			StartDate = startDate;
			EndDate = endDate;
		}

		public void SaveItems(SerializationInfo info)
		{
			info.AddValue("DateSelectType", DateSelectType);
			info.AddValue("DaysSelected", DaysSelected);
			info.AddValue("WeeksSelected", WeeksSelected);
			info.AddValue("RangeStartDate", StartDate);
			info.AddValue("RangeEndDate", EndDate);
		}

		public void LoadItems(SerializationInfo info)
		{
			BackwardCompInit(info.GetString("DateSelectType"), info.GetInt32("DaysSelected"),
				info.GetInt32("WeeksSelected"), info.GetDateTime("RangeStartDate"), info.GetDateTime("RangeEndDate"));
		}
	}
}
