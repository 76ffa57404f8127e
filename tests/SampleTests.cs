/*
 * Tests the Sample tier's queries against the test database. These cover browsing and its
 * restrictions, session data with element lines, repeats and statistics, and refresh by date
 * window or by new samples. They also cover saving and loading query templates, rejecting files
 * that hold other types, and converting older template versions. A last test calls the DiaUtils
 * helpers directly on tables it builds itself.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Sherpa;
using Sherpa.SherpaBSTier;
using Topos.ToposExceptions;
using LorraRio.Data;
using Xunit;

namespace LorraRio.Tests
{
	public class SampleTests
	{
		static int[] Ids(DataTable table)
		{
			// The cast assumes AnalysisNo is an int column. A row with DBNull or another type
			// would throw.
			return table.Rows.Cast<DataRow>().Select(r => (int) r["AnalysisNo"]).ToArray();
		}

		static DataRow Element(DataSet ds, int id, string element)
		{
			// The filter text is built from the id and element name. The caller's element must
			// have no quote, and the row must exist, or [0] throws.
			return ds.Tables["ElementLines"].Select("AnalysisNo = " + id + " AND Element = '" + element + "'")[0];
		}

		static int[] Browse(TestDatabase db, Action<SampleBrowserParam> restrict)
		{
			// Each call opens a new tier, so one case's restriction never carries over into the
			// next case.
			BSTier tier = db.Open("Sample");
			restrict((SampleBrowserParam) tier.SetupParams);
			return Ids(tier.GetBrowserData().Tables["Samples"]);
		}

		[Fact]
		public void BrowseFindsTheAveragesOfTheDatesWithStatusTypeAndIdents()
		{
			using (TestDatabase db = new TestDatabase())
			{
				BSTier tier = db.Open("Sample");
				DataTable samples = tier.GetBrowserData().Tables["Samples"];

				// With no restriction, only samples 3 and 8 are returned. The browse is expected
				// to write those ids back into SampleIDs and to build ManualWhereList from them as
				// "(3,8) ".
				Assert.Equal(new[] { 3, 8 }, Ids(samples));
				Assert.Equal(new object[] { "Concentration", "Average", "A", "H100" },
					new[] { "SampleStatus", "ResultType", "Grade", "Heat_No" }.Select(c => samples.Rows[0][c]));
				Assert.Equal("Raw Intensity", samples.Rows[1]["SampleStatus"]);
				SampleBrowserParam param = (SampleBrowserParam) tier.SetupParams;
				Assert.Equal(new object[] { 3, 8 }, param.SampleIDs.ToArray());
				Assert.Equal("(3,8) ", param.ManualWhereList);
			}
		}

		[Fact]
		public void BrowseRestrictsBySinglesMethodStatusQualityAndDates()
		{
			using (TestDatabase db = new TestDatabase())
			{
				// With singles counted as samples, the single results 1, 2, 6, 7 and 9 join the
				// averages 3 and 8.
				Assert.Equal(new[] { 1, 2, 3, 6, 7, 8, 9 }, Browse(db, p => p.GetSinglesAsSamples = true));
				Assert.Equal(new[] { 8 }, Browse(db, p => p.MethodPropAdd("Al-20")));
				Assert.Equal(new[] { 8 }, Browse(db, p => p.SmplStatusPropAdd("Raw Intensity")));
				// The sample must match both quality entries. Only sample 3 has Q1 with v2, and
				// the test expects it to be kept even though Q2:v9 is also given.
				Assert.Equal(new[] { 3 }, Browse(db, p => { p.QualityPropAdd("Q1:v2"); p.QualityPropAdd("Q2:v9"); }));
				Assert.Equal(new[] { 10 }, Browse(db, p =>
				{
					// With the "Range" type, InitStartEndDate leaves the given dates as they are.
					// InitStartEndDates then applies January 2020, a window that is expected to
					// hold only sample 10.
					p.RefDateTimeParams.BackwardCompInit("Range", 0, 0, new DateTime(2020, 1, 1), new DateTime(2020, 2, 1));
					p.InitStartEndDates();
				}));
			}
		}

		[Fact]
		public void SessionDataHasElementLinesWithFlagsUnitsOrderAndIdents()
		{
			using (TestDatabase db = new TestDatabase())
			{
				DataSet ds = db.Open("Sample").GetSessionData();

				Assert.Equal(new[] { 3, 8 }, Ids(ds.Tables["Samples"]));
				Assert.Equal("H100", ds.Tables["Samples"].Rows[0]["Heat_No"]);
				DataRow carbon = Element(ds, 3, "C");
				Assert.Equal(new object[] { "<0.42", "%", 1, 1 },
					new[] { "RptResults", "Units", "OrderID", "OrderNo" }.Select(c => carbon[c]));
				Assert.Equal(2, Element(ds, 3, "Fe")["OrderNo"]);
				Assert.Equal("Cnt", Element(ds, 8, "Al")["Units"]);
				Assert.Equal(3, ds.Tables["ElementLines"].Rows.Count);

				BSTier tier = db.Open("Sample");
				tier.GetBrowserData();
				SampleBrowserParam param = (SampleBrowserParam) tier.SetupParams;
				// Clearing the picked ids makes the query depend on the date window. A window in
				// 2030 must give both tables with no rows.
				param.SampleIDs.Clear();
				param.RefDateTimeParams.BackwardCompInit("Range", 0, 0, new DateTime(2030, 1, 1), new DateTime(2030, 2, 1));
				param.InitStartEndDates();
				ds = tier.GetSessionData();
				Assert.Equal(0, ds.Tables["Samples"].Rows.Count);
				Assert.Equal(0, ds.Tables["ElementLines"].Rows.Count);
			}
		}

		[Fact]
		public void RepeatsAndStatisticsAreJoinedToTheElementLines()
		{
			using (TestDatabase db = new TestDatabase())
			{
				BSTier tier = db.Open("Sample");
				SampleBrowserParam param = (SampleBrowserParam) tier.SetupParams;
				// Both options add to the element lines: singles as repeats become the Repeats
				// table, and statistics add the deviation columns.
				param.GetSinglesAsRepeats = true;
				param.GetStats = true;
				DataSet ds = tier.GetSessionData();

				Assert.Equal(new[] { 1, 1, 2, 2, 6, 7 }, Ids(ds.Tables["Repeats"]));
				DataRow iron = Element(ds, 3, "Fe");
				Assert.Equal(new object[] { 0.1414, 0.144 }, new[] { iron["StdDeviation"], iron["RSD"] });
				// The Repeats relation links each averaged element line to its single results. For
				// iron on sample 3, these are repeats 1 and 2 with results 98.1 and 98.3.
				DataRow[] repeats = iron.GetChildRows(ds.Relations["Repeats"]);
				Assert.Equal(new object[] { 98.1, 98.3 }, repeats.Select(r => r["Results"]));
				Assert.Equal(new object[] { 1, 2 }, repeats.Select(r => r["Repeat"]));
				Assert.Equal(2, Element(ds, 8, "Al").GetChildRows(ds.Relations["Repeats"]).Length);
			}
		}

		[Fact]
		public void RepeatIdsCoverThePickedAveragesSinglesOnly()
		{
			using (TestDatabase db = new TestDatabase())
			{
				BSTier tier = db.Open("Sample");
				SampleBrowserParam param = (SampleBrowserParam) tier.SetupParams;
				param.GetSinglesAsRepeats = true;
				// Picking only sample 8 limits the repeats to its singles, 6 and 7. RSD is
				// expected to stay DBNull while the standard deviation has a value.
				param.SampleIDs = new ArrayList { 8 };
				DataSet ds = tier.GetSessionData();
				Assert.Equal(new[] { 6, 7 }, Ids(ds.Tables["Repeats"]));
				Assert.Equal(70.7107, Element(ds, 8, "Al")["StdDeviation"]);
				Assert.Equal(DBNull.Value, Element(ds, 8, "Al")["RSD"]);

				param.SampleIDs = new ArrayList { 10 };
				// Sample 10 has no singles, so the Repeats table is expected to be left out
				// entirely rather than added empty.
				Assert.False(tier.GetSessionData().Tables.Contains("Repeats"));
			}
		}

		[Fact]
		public void RefreshAppendsTheDateWindowOrTheNewSamples()
		{
			using (TestDatabase db = new TestDatabase())
			{
				BSTier tier = db.Open("Sample");
				tier.GetSessionData();
				db.AddSample(11, "C");
				// By default, refresh runs the date window again, so sample 11, added today, shows
				// up among the samples.
				Assert.Contains(11, Ids(tier.Refresh().Tables["Samples"]));

				((SampleBrowserParam) tier.SetupParams).IsRefreshNewSamplesState = true;
				// In new-samples mode, a refresh that finds nothing returns null. One that does
				// find samples returns only those added since the last refresh, as 12 shows.
				Assert.Null(tier.Refresh());
				db.AddSample(12, "D");
				DataTable samples = tier.Refresh().Tables["Samples"];
				Assert.Equal(12, Ids(samples).Last());
				Assert.Equal("D", samples.Rows[samples.Rows.Count - 1]["Grade"]);
				Assert.Null(tier.Refresh());
			}
		}

		[Fact]
		public void TemplatesKeepTheQueryAndANewSamplesTemplatePrimesTheRefresh()
		{
			using (TestDatabase db = new TestDatabase())
			{
				string template = db.File + ".template";
				BSTier tier = db.Open("Sample");
				SampleBrowserParam param = (SampleBrowserParam) tier.SetupParams;
				param.MethodPropAdd("Fe-10");
				param.QualityPropAdd("Q1:v2");
				param.SmplStatusPropAdd("Concentration");
				param.GetStats = true;
				param.RefDateTimeParams.WeeksSelected = 3;
				param.IsRefreshNewSamplesState = true;
				// The template holds the methods, qualities, statuses, statistics flag, week count
				// and new-samples mode. The loaded tier is expected to get all of them back.
				tier.SaveSetupParams(template);

				BSTier loaded = db.Open("Sample");
				Assert.True(loaded.RefreshSetupParams(template));
				param = (SampleBrowserParam) loaded.SetupParams;
				Assert.Equal(new object[] { "Fe-10", "Q1:v2", "Concentration", true, 3 }, new object[] { param.MethodPropList()[0],
					param.QualityPropList()[0], param.SmplStatusPropList()[0], param.GetStats, param.RefDateTimeParams.WeeksSelected });
				db.AddSample(11, "C");
				// The template was saved in new-samples mode, so the first refresh after loading
				// is expected to return only sample 11, not the whole date window.
				Assert.Equal(new[] { 11 }, Ids(loaded.Refresh().Tables["Samples"]));

				BSTier monitor = db.Open("Monitor");
				((MonitorBrowserParam) monitor.SetupParams).FilterList.Add("Grade", "= 'A'");
				monitor.SaveSetupParams(template);
				BSTier monitorLoaded = db.Open("Monitor");
				monitorLoaded.RefreshSetupParams(template);
				ColFilterList filters = ((MonitorBrowserParam) monitorLoaded.SetupParams).FilterList;
				Assert.Equal("([Grade] = 'A')", filters.BuildDataViewFilters());

				using (Stream stream = File.Create(template))
					new BinaryFormatter().Serialize(stream, new Intruder());
				foreach (string dataType in new[] { "Sample", "Monitor" })
					Assert.Throws<BSTierException>(() => db.Open(dataType).RefreshSetupParams(template));
				Assert.False(Intruder.Made);
				File.Delete(template);
			}
		}

		/// <summary>A type that no query template holds.</summary>
		[Serializable]
		class Intruder : ISerializable
		{
			/// <summary>
			/// Static, because the only sign that deserialization created an Intruder is this flag.
			/// Its deserialization constructor sets it.
			/// </summary>
			public static bool Made;

			public Intruder() {}

			protected Intruder(SerializationInfo info, StreamingContext context)
			{
				Made = true;
			}

			public void GetObjectData(SerializationInfo info, StreamingContext context) {}
		}

		/// <summary>A template as an older version wrote it.</summary>
		[Serializable]
		class OldTemplate : ISerializable
		{
			public int Version;

			public void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				// SetType makes the formatter record these values as a SampleBrowserParam. Reading
				// the file back then builds a real SampleBrowserParam from the fields of an old
				// version.
				info.SetType(typeof(SampleBrowserParam));
				info.AddValue("StartDate", new DateTime(2020, 1, 1));
				info.AddValue("EndDate", new DateTime(2020, 2, 1));
				info.AddValue("RefreshNewSamples", false);
				// No refresh date parameters are stored. The loaded date choice must come from the
				// older top-level fields below.
				info.AddValue("RefreshDateTimeParams", null);
				info.AddValue("SampleBrowserVersion", Version);
				info.AddValue("MethodNames", new ArrayList());
				info.AddValue("QualityNames", new ArrayList());
				info.AddValue("SampleStyleIds", new ArrayList { 1, 7, 3 });
				info.AddValue("DateSelectType", "Range");
				info.AddValue("DaysSelected", 2);
				info.AddValue("WeeksSelected", 5);
				info.AddValue("GetSinglesAsRepeats", true);
				info.AddValue("GetSinglesAsSamples", false);
				info.AddValue("GetStats", true);
			}
		}

		[Fact]
		public void OlderTemplatesAreConverted()
		{
			using (TestDatabase db = new TestDatabase())
			{
				string template = db.File + ".template";
				foreach (int version in new[] { 1, 3 })
				{
					using (Stream stream = File.Create(template))
						new BinaryFormatter().Serialize(stream, new OldTemplate { Version = version });
					BSTier tier = db.Open("Sample");
					tier.RefreshSetupParams(template);
					SampleBrowserParam param = (SampleBrowserParam) tier.SetupParams;

					// The expected status ids depend on the version: version 1 gives 4 and 1, and
					// version 3 keeps the stored 1, 7 and 3.
					Assert.Equal(version == 1 ? new[] { 4, 1 } : new[] { 1, 7, 3 }, param.SmplStatusPropIDList());
					// Repeats and statistics were stored as true in both files. Only version 3 is
					// expected to keep them.
					Assert.Equal(version == 3, param.GetSinglesAsRepeats && param.GetStats);
					Assert.Equal(new object[] { "Range", 5, new DateTime(2020, 1, 1) }, new object[] { param.RefDateTimeParams.DateSelectType,
						param.RefDateTimeParams.WeeksSelected, param.RefDateTimeParams.StartDate });
					// The date type is "Range", so recomputing keeps the stored range, and EndDate
					// follows its end, 1 February 2020.
					param.InitStartEndDates();
					Assert.Equal(new DateTime(2020, 2, 1), param.EndDate);
				}
				File.Delete(template);
			}
		}

		[Fact]
		public void UnitsTypesAndReportValuesFollowTheDatabaseValues()
		{
			DataSet ds = new DataSet();
			DataTable samples = ds.Tables.Add("Samples");
			samples.Columns.Add("AnalysisNo", typeof(int));
			samples.Columns.Add("Status", typeof(short));
			DataTable lines = ds.Tables.Add("ElementLines");
			lines.Columns.Add("AnalysisNo", typeof(int));
			lines.Columns.Add("Units", typeof(string));
			// Four defined statuses, a value of 20, and, further down, a DBNull status. These test
			// how TranslateUnits treats each kind.
			short[] statuses = { (short) DataDef.SmplStatus.Conc, (short) DataDef.SmplStatus.Ref_Intensity,
				(short) DataDef.SmplStatus.SSEMITRSD, (short) DataDef.SmplStatus.Stdized_Conc, 20 };
			for (int i = 0; i < statuses.Length; i++)
			{
				samples.Rows.Add(i, statuses[i]);
				lines.Rows.Add(i, "ppm");
			}
			samples.Rows.Add(9, DBNull.Value);
			lines.Rows.Add(9, "ppm");
			DataRelation relation = ds.Relations.Add(samples.Columns[0], lines.Columns[0]);

			new DiaUtils().TranslateUnits(samples, "Status", 0, lines, "Units", relation);
			// Each sample's status decides the unit of its element lines. Conc and Stdized_Conc
			// give "%", Ref_Intensity gives "Cnt", and SSEMITRSD gives an empty unit. The status
			// of 20 and the DBNull status leave "ppm" unchanged.
			Assert.Equal(new object[] { "%", "Cnt", "", "%", "ppm", "ppm" }, lines.Rows.Cast<DataRow>().Select(r => r["Units"]));

			// Every defined sample type must survive the trip to its string name and back to the
			// same number.
			foreach (int type in Enum.GetValues(typeof(DataDef.SmplType)))
				Assert.Equal(type, DiaUtils.SmplTypeToInt(DiaUtils.SmplTypeToString(type)));

			DataTable values = new DataTable();
			values.Columns.Add("CalibFlag", typeof(string));
			values.Columns.Add("QualityFlag", typeof(string));
			values.Columns.Add("Results", typeof(double));
			// The calibration flag is DBNull and the quality flag is "*". The report value is
			// expected to be the flag in front of the result, "*1.5".
			values.Rows.Add(DBNull.Value, "*", 1.5);
			new DiaUtils().CreateRptValues(values, 0);
			Assert.Equal("*1.5", values.Rows[0]["RptResults"]);
		}
	}
}
