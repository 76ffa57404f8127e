/*
 * Loads sample results for a sample browser into an ADO.NET DataSet: a Samples table, optional
 * ElementLines per sample, and optional Repeats per element line, with identifier rows from an
 * IDENT query folded into the samples and then dropped. GetData runs the query objects obtained
 * from the ProviderDia in a fixed order. On refresh-append requests it reuses the existing DataSet
 * and records the row counts first, so later steps touch only appended rows. For repeats,
 * BuildRepeatIds fills the shared mAvgRptList with each Average sample followed by its run of
 * Single repeats and any Std or RelStd rows; BuildElemRepRelation and CalculateRepeatValues then
 * walk that list in step with the Samples and Repeats rows, and their scans assume ascending
 * AnalysisNo order. GetRefreshData either re-reads the browser list or, in new-samples mode, uses
 * a monitor query and the last seen monitor row ID in mRefreshLastID to select only new samples
 * before calling GetData.
 */
using System;
using System.Data;
using System.IO;
using System.Collections;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;

using Sherpa.SherpaBSTier;
using Sherpa.BSTierInterface;
using Sherpa.DataTierInterface;

using Topos.TPDataTier;
using Topos.TPDBConnection;
using Topos.DatabaseTypes;
using Topos.ToposExceptions;
using Topos.Utility;

namespace LorraRio.Data
{
	/// <summary>
	/// Business tier for the sample browser, tied by the overrides below to the Oracle-only
	/// ProviderDia, the SampleBrowserParam setup object and the SampleBrowserDlg setup dialog.
	/// </summary>
	public class BSTSample  : BSTier
	{
        /// <summary>
        /// Provider object reference for this BSTierObject
        /// </summary>
        private ProviderDia mProviderDia;

        /// <summary>
        /// Object to handle DB access stuff
        /// </summary>
        private DiaUtils mDiaUtils;

        /// <summary>
        /// Object to Get Samples
        /// </summary>
        private IGetData mIGetDataSample;

        /// <summary>
        /// Object to Get Elements
        /// </summary>
        private IGetData mIGetDataElements;

        /// <summary>
        /// Object to Get Idents
        /// </summary>
        private IGetData mIGetDataIdent;

        /// <summary>
        /// List of Sample Averages to be displayed
        /// </summary>
        private ArrayList mAvgRptList;

        /// <summary>
        /// Index of current sample list position
        /// </summary>
        private int mSmplListIdx;

        /// <summary>
        /// Setup object for this BSTier
        /// </summary>
        protected ISetupParams mISetupParams;

        /// <summary>
        /// Row counts of Samples, ElementLines and Repeats taken before the current query; zero for
        /// a fresh DataSet, so translation and repeat passes start at the first appended row.
        /// </summary>
        protected int mStartingSamplesRow;
        protected int mStartingElementRow;
        protected int mStartRepeatsRow;
        /// <summary>
        /// Column that GetRefreshData reads sample IDs from when it builds SampleIDs.
        /// </summary>
        protected string mIdColName = "AnalysisNo";

        /// <summary>
        /// Highest monitor row ID already seen in new-samples refresh mode; -1 means no baseline
        /// has been taken yet, and GetRefreshData then only records one and returns null.
        /// </summary>
        protected int mRefreshLastID = -1;

		public BSTSample() : base()
		{
            // Delete is turned off while requery, append and refresh are turned on; mAvgRptList is
            // created here so BuildRepeatIds can always Clear it.
            mDeleteEnabled = false;
            mRequeryEnable = true;
            mAppendEnable = true;
            mRefreshEnable = true;
            mDiaUtils = new DiaUtils();
            mAvgRptList = new ArrayList();
		}

        /// <summary>
        /// Exposes the provider to the base class; it is null until EstablishProvider runs.
        /// </summary>
        protected override Provider ProviderRef
        {
            get { return mProviderDia; }
        }

        /// <summary>
        /// Looks for findID in an ascending ID list by walking down from its end with the cursor
        /// mSmplListIdx, which persists between calls, so a series of descending findIDs costs one
        /// pass in total. Returns 1 when found (the cursor moves past it), 0 when a smaller entry
        /// is reached first so findID is absent, and -1 when the list is used up without a match.
        /// Example: list [3,5,9]: find 9 gives 1, find 7 gives 0, find 5 gives 1, find 2 gives -1.
        /// </summary>
        private int FindRepeatAvgID(ArrayList list, int findID, ref bool init)
        {
            int ci;
            int retVal = 0;

            // The caller's init flag resets the cursor to the last entry on the first call only;
            // an empty list leaves the cursor at -1 and the result is -1.
            if (init)
            {
                mSmplListIdx = list.Count - 1;
                init = false;
            }

            while (mSmplListIdx >= 0)
            {
                ci = (int)list[mSmplListIdx];
                if (ci < findID)
                {
                    retVal = 0;
                    break;
                }
                else if (ci == findID)
                {
                    retVal = 1;
                    mSmplListIdx--;
                    break;
                }
                else
                    mSmplListIdx--;
            }

            // A match at index 0 leaves the cursor at -1 yet still returns 1; -1 is kept for an
            // exhausted list with no match.
            if (mSmplListIdx < 0 && retVal != 1)
                retVal = -1;

            return retVal;
        }

        /// <summary>
        /// Scans the SmplRpts rows from last to first. It groups each Average whose ID is in
        /// smplBrwParam.SampleIDs with the Single rows just before it that have consecutive IDs and
        /// the same SampleNo, plus the Std and RelStd rows just after it. Each group is inserted at
        /// the front of mAvgRptList, so groups end up ascending, each ordered Average, Singles
        /// ascending, then the Std/RelStd rows. Example: rows 10 Single, 11 Single, 12 Average, 13
        /// Std with 12 selected give list 12, 10, 11, 13 and repeat IDs 13, 11, 10.
        /// </summary>
        private void BuildRepeatIds(DataTable smplRpts, SampleBrowserParam smplBrwParam)
        {
            DataRow irow;
            bool bFirst = true;
            bool bInit = true;
            int foundId;
            int prevType = -1, currType = -1;
            int lastSmplId = -1;
            int currSmplId;
            string smplNo;
            string currSmplNo = "";
            SampleData smplData;
            ArrayList savedXSmplIds = new ArrayList();
            // True while the current average has Std or RelStd rows; this keeps it in the list
            // even when no Single repeat follows.
            bool bIsSpecAvgRpt = false;
            ArrayList repeatIds = new ArrayList();

            // Cleared first so an early return leaves no groups from a previous query; an empty
            // table returns before RepeatWhereList is touched.
            mAvgRptList.Clear();

            if (smplRpts == null || smplRpts.Rows.Count == 0)
                return;

            int typeOrdinal = smplRpts.Columns.IndexOf("Type");
            int smplNoOrdinal = smplRpts.Columns.IndexOf("SampleNo");
            int smplIDOrdinal = smplRpts.Columns.IndexOf("AnalysisNo");

            // Missing columns clear RepeatWhereList so GetData skips the repeats query.
            if (typeOrdinal == -1 || smplNoOrdinal == -1 || smplIDOrdinal == -1)
            {
                smplBrwParam.RepeatWhereList = null;
                return;
            }

            for (int i = smplRpts.Rows.Count - 1; i >= 0; i--)
            {
                irow = smplRpts.Rows[i];
                // prevType is updated for every row, including skipped ones, so it is the type of
                // the row scanned just before this one, which is the next higher row.
                prevType = currType;
                // The Type column must hold Int16 values for this unboxing cast to succeed.
                currType = (Int16)irow[typeOrdinal];
                currSmplId = (int)irow[smplIDOrdinal];
                // SampleData is a value type, since its fields are set without construction, so
                // each Add or Insert below stores its own boxed copy and reusing smplData is fine.
                smplData.mId = currSmplId;
                smplData.mType = currType;

                // Std and RelStd rows sit after their average in table order, so in this reverse
                // scan they are met first and held until the average is reached.
                if (currType == (int)DataDef.SmplType.Std || currType == (int)DataDef.SmplType.RelStd)
                {
                    savedXSmplIds.Add(smplData);
                    continue;
                }
                else if (currType != (int)DataDef.SmplType.Single && currType != (int)DataDef.SmplType.Average)
                    continue;

                smplNo = irow[smplNoOrdinal].ToString();

                // A row continues the current group only if it is a Single whose ID is exactly one
                // below the last grouped ID and whose SampleNo matches the average's.
                if (!bFirst && currType == (int)DataDef.SmplType.Single && currSmplId == (lastSmplId - 1) 
                    && currSmplNo == smplNo)
                {
                    lastSmplId = currSmplId;
                    repeatIds.Add(currSmplId);
                    // Inserting at index 1 keeps the average at the front while the reverse scan
                    // puts each earlier single ahead of the later ones.
                    mAvgRptList.Insert(1, smplData);
                    continue;
                }
                else if (!bFirst)
                {
                    // Any other row ends the group; if the row scanned before was the average
                    // itself, no single followed it, so the average is dropped unless it carries
                    // Std/RelStd rows.
                    bFirst = true;
                    if (prevType == (int)DataDef.SmplType.Average && currType == (int)DataDef.SmplType.Single 
                        && mAvgRptList.Count > 0 && !bIsSpecAvgRpt)
                        mAvgRptList.RemoveAt(0);
                }

                //Average repeat
		        if (bFirst &&  currType == (int)DataDef.SmplType.Average)
				{
                    // Two averages in a row mean the one scanned earlier got no singles, so it is
                    // dropped on the same terms.
                    if (prevType == (int)DataDef.SmplType.Average && mAvgRptList.Count > 0
                        && !bIsSpecAvgRpt)
                        mAvgRptList.RemoveAt(0);
						
                    // SampleIDs is read as ascending ints, and this reverse scan passes descending
                    // IDs, which matches FindRepeatAvgID's forward-only cursor.
                    foundId = FindRepeatAvgID(smplBrwParam.SampleIDs, currSmplId, ref bInit);
                    if (foundId == 1)
                    {
                        currSmplNo = smplNo;
                        lastSmplId = currSmplId;
                        bFirst = false;
                        // The average opens a new group at the front of the list, and bFirst false
                        // lets the following singles attach to it.
                        mAvgRptList.Insert(0, smplData);
                        if (savedXSmplIds.Count > 0)
                        {
                            bIsSpecAvgRpt = true;
                            foreach (SampleData sid in savedXSmplIds)
                            {
                                repeatIds.Add(sid.mId);
                                mAvgRptList.Insert(1, sid);
                            }
                        }
                        else
                            bIsSpecAvgRpt = false;
                    }
                    // Saved Std/RelStd rows belong only to the average just reached, so they are
                    // discarded whether or not it was selected.
                    if (savedXSmplIds.Count > 0)
                        savedXSmplIds.Clear();
                    // -1 means no selected ID is left below this one, so the rest of the scan
                    // cannot add a group.
                    if (foundId == -1)
                        break;
                }
            }//for

            // Averages are not in repeatIds; only single and Std/RelStd IDs select the Repeats
            // rows to fetch.
            if (repeatIds.Count > 0)
                smplBrwParam.RepeatWhereList = DiaUtils.BuildWhereList(repeatIds);
            else
                smplBrwParam.RepeatWhereList = null;
        }

        /// <summary>
        /// Links new Repeats rows to their element lines by walking mAvgRptList together with
        /// Samples rows from startSplRow and Repeats rows from startRptRow, with both cursors only
        /// moving forward. Each Average maps Element name to that sample's ElementLines child rows.
        /// Each following Single's repeat rows get the matched ElemID and a repeat number from 1.
        /// Std and RelStd repeat rows have their Results copied into the element line's
        /// StdDeviation or RSD, and are then removed from Repeats.
        /// </summary>
        private void BuildElemRepRelation(DataSet ds, DataRelation splEleRel, 
            int startSplRow, int startRptRow)
        {
            DataTable tSmpls = null;
            DataTable tEle = null;
            DataTable tRpts = null;
            DataRow smplRow,elemRow,rptRow;
            DataRow[] chRows;
            int smplType = -1;
            int smplId = -1;
            int elemsID = -1;
            int elemsElement = -1;
            int elemsStdDev = -1;
            int elemsRSD = -1;
            int rptsElemID = -1;
            int rptsElement = -1;
            int rptsAnalysisNo = -1;
            int rptsRepeat = -1;
            int rptsResults = -1;
            int currSmplId;
            int currElemID;
            int smplAnalysis;
            int splIdx = startSplRow;
            int rptIdx = startRptRow;
            SampleData smd;
            int k;
            // ID just before the group's first single, so Repeat = single ID minus marker numbers
            // the singles from 1; example: average 12 with singles 10 and 11 sets marker 9, giving
            // repeats 1 and 2.
            int marker = 0;

            // Maps Element name to ElementLines row for the current average; Hashtable.Add throws
            // if one sample has two element lines with the same Element.
            Hashtable ht = new Hashtable();

            tSmpls = ds.Tables["Samples"];

            if (tSmpls != null)
            {
                smplType = tSmpls.Columns.IndexOf("Type");
                smplId = tSmpls.Columns.IndexOf("AnalysisNo");
            }

            tEle = ds.Tables["ElementLines"];

            if (tEle != null)
            {
                // Only StdDeviation is tested, and both statistic columns are added together when
                // it is absent.
                if (!tEle.Columns.Contains("StdDeviation"))
                {
                    elemsStdDev = tEle.Columns.Add("StdDeviation", typeof(double)).Ordinal;
                    elemsRSD = tEle.Columns.Add("RSD", typeof(double)).Ordinal;
                }
                else
                {
                    elemsStdDev = tEle.Columns.IndexOf("StdDeviation");
                    elemsRSD = tEle.Columns.IndexOf("RSD");
                }
                elemsID = tEle.Columns.IndexOf("ElemID");
                elemsElement = tEle.Columns.IndexOf("Element");
            }

            tRpts = ds.Tables["Repeats"];

            if (tRpts != null)
            {
                // Only ElemID is tested, and ElemID and Repeat are added together when it is
                // absent.
                if (!tRpts.Columns.Contains("ElemID"))
                {
                    rptsElemID = tRpts.Columns.Add("ElemID", typeof(int)).Ordinal;
                    rptsRepeat = tRpts.Columns.Add("Repeat", typeof(int)).Ordinal;
                }
                else
                {
                    rptsElemID = tRpts.Columns.IndexOf("ElemID");
                    rptsRepeat = tRpts.Columns.IndexOf("Repeat");
                }
                rptsElement = tRpts.Columns.IndexOf("Element");
                rptsAnalysisNo = tRpts.Columns.IndexOf("AnalysisNo");
                rptsResults = tRpts.Columns.IndexOf("Results");
            }

            // Without Samples or Repeats nothing is linked, though the columns above may already
            // have been added.
            if (tSmpls != null && tRpts != null)
            {
                for(k = 0; k < mAvgRptList.Count; k++)
                {
                    smd = (SampleData)mAvgRptList[k];

                    if (smd.mType == (int)DataDef.SmplType.Average)
                    {
                        smplAnalysis = smd.mId;

                        for (; splIdx < tSmpls.Rows.Count; splIdx++)
                        {
                            smplRow = tSmpls.Rows[splIdx];
                            currSmplId = (int)smplRow[smplId];
                            if (currSmplId == smplAnalysis)
                            {
                                // The marker is set only when the next list entry is a Single; an
                                // average followed only by Std/RelStd rows keeps the previous
                                // marker.
                                if ((k+1) < mAvgRptList.Count)
                                {
                                    SampleData smpd = (SampleData)mAvgRptList[k+1];
                                    if (smpd.mType == (int)DataDef.SmplType.Single)
                                        marker = smpd.mId - 1;
                                }
                                ht.Clear();

                                chRows = smplRow.GetChildRows(splEleRel);
                                foreach (DataRow er in chRows)
                                {
                                    ht.Add(er[elemsElement], er);
                                }
                                // Steps past the matched row so the next average search starts
                                // after it.
                                splIdx++;
                                break;
                            }
                        }
                    }
                    else if (smd.mType == (int)DataDef.SmplType.Single)
                    {
                        currSmplId = smd.mId;

                        for (; rptIdx < tRpts.Rows.Count; rptIdx++)
                        {
                            rptRow = tRpts.Rows[rptIdx];
                            currSmplId = (int)rptRow[rptsAnalysisNo];
                            // Repeats are read in AnalysisNo order, so a higher ID ends this
                            // single's rows and leaves rptIdx there for the next list entry.
                            if (currSmplId > smd.mId)
                                break;
                            if (currSmplId == smd.mId)
                            {
                                // A repeat whose Element has no element line under the average is
                                // left unchanged.
                                object o = ht[rptRow[rptsElement]];
                                if (o != null)
                                {
                                    elemRow = (DataRow)o;
                                    currElemID = (int)elemRow[elemsID];
                                    rptRow[rptsElemID] = currElemID;
                                    rptRow[rptsRepeat] = currSmplId - marker;
                                }
                            }
                        }
                    }
                    else if (smd.mType == (int)DataDef.SmplType.Std || smd.mType == (int)DataDef.SmplType.RelStd)
                    {
                        currSmplId = smd.mId;

                        for (; rptIdx < tRpts.Rows.Count; rptIdx++)
                        {
                            rptRow = tRpts.Rows[rptIdx];
                            currSmplId = (int)rptRow[rptsAnalysisNo];
                            if (currSmplId > smd.mId)
                                break;
                            if (currSmplId == smd.mId)
                            {
                                object o = ht[rptRow[rptsElement]];
                                if (o != null)
                                {
                                    elemRow = (DataRow)o;
                                    if (smd.mType == (int)DataDef.SmplType.Std)
                                        elemRow[elemsStdDev] = (double)rptRow[rptsResults];
                                    else if (smd.mType == (int)DataDef.SmplType.RelStd)
                                        elemRow[elemsRSD] = (double)rptRow[rptsResults];
                                }
                                // Std/RelStd rows are removed whether or not an element matched;
                                // stepping rptIdx back makes the loop's increment revisit the row
                                // that slid into this index.
                                tRpts.Rows.Remove(rptRow);
                                rptIdx--;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each Average in mAvgRptList, finds its Samples row from startSplRow on. For each
        /// child element line it sets StdDeviation to the sample standard deviation of its child
        /// Repeats Results, rounded to 4 decimals. GetData calls it only when GetStats is off, so
        /// in that mode the computed value replaces any Std value BuildElemRepRelation copied in.
        /// </summary>
        private void CalculateRepeatValues(DataSet ds, DataRelation splEleRel, 
            DataRelation elemRptRel, int startSplRow)
        {
            DataTable tSmpls = null;
            DataTable tEle = null;
            DataTable tRpts = null;
            DataRow smplRow;
            DataRow[] chRows1,chRows2;
            SampleData smd;
            int currSmplId;
            int smplAnalysis;
            int i,j;
            int splIdx = startSplRow;
            double rpt;
            double sumX = 0.0,sumX2 = 0.0;
            double stdDev = 0.0;

            tSmpls = ds.Tables["Samples"];
            tEle = ds.Tables["ElementLines"];
            tRpts = ds.Tables["Repeats"];

            if (tSmpls == null || tEle == null || tRpts == null)
                return;

            int smplId = tSmpls.Columns.IndexOf("AnalysisNo");
            int elemsStdDev = tEle.Columns.IndexOf("StdDeviation");
            int rptResults = tRpts.Columns.IndexOf("Results");

            // Any missing column makes the method do nothing.
            if (smplId == -1 || elemsStdDev == -1 || rptResults == -1)
                return;

            for(i = 0; i < mAvgRptList.Count; i++)
            {
                smd = (SampleData)mAvgRptList[i];

                if (smd.mType == (int)DataDef.SmplType.Average)
                {
                    smplAnalysis = smd.mId;

                    for (; splIdx < tSmpls.Rows.Count; splIdx++)
                    {
                        smplRow = tSmpls.Rows[splIdx];
                        currSmplId = (int)smplRow[smplId];
                        // Samples are read in ascending AnalysisNo order, so a higher ID means
                        // this average is not among the remaining rows.
                        if (currSmplId > smplAnalysis)
                            break;
                        if (currSmplId == smplAnalysis && tEle != null)
                        {
                            chRows1 = smplRow.GetChildRows(splEleRel);

                            foreach (DataRow cr1 in chRows1)
                            {
                                stdDev = 0.0;
                                chRows2 = cr1.GetChildRows(elemRptRel);
                                // With fewer than two repeats the value stays 0, since n-1 would
                                // be zero.
                                if (chRows2.Length > 1)
                                {
                                    j = 0;
                                    sumX = 0.0; sumX2 = 0.0;
                                    foreach (DataRow cr2 in chRows2)
                                    {
                                        rpt = Convert.ToDouble(cr2[rptResults]);
                                        sumX += rpt;
                                        sumX2 += (rpt * rpt);
                                        j++;
                                    }
                                    // Sample variance from running sums: (n times sum of squares
                                    // minus square of sum) over n(n-1); example: results 1, 2, 3
                                    // give n 3, sum 6, sum of squares 14, (42-36)/6 = 1, so the
                                    // deviation is 1.
                                    stdDev = (j * sumX2 - sumX * sumX)/(j * (j-1));
                                    // Abs keeps a near-zero variance that rounding made slightly
                                    // negative from turning into NaN in Math.Sqrt.
                                    stdDev = Math.Sqrt(Math.Abs(stdDev));
                                }
                                cr1[elemsStdDev] = formatVal(stdDev, 4);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rounds by passing the value through Utils.FormatDouble with numdecs decimals and
        /// converting the result back to double; zero is returned as is without formatting.
        /// </summary>
        private double formatVal(double val, int numdecs)
        {
            if (val != 0)
                val = Convert.ToDouble(Utils.FormatDouble(val, numdecs));
            return val;
        }

        /// <summary>
        /// Creates an empty Samples table with six nullable columns, so the DataSet has a Samples
        /// schema even if the query returns no rows; an existing Samples table is kept unchanged.
        /// </summary>
        private void InitSampleTable(DataSet ds)
        {
            if (ds.Tables.Contains("Samples"))
                return;

            DataTable dt = ds.Tables.Add("Samples");
            DataColumn col = new DataColumn();
            col.DataType = Type.GetType("System.Int32");
            col.AllowDBNull = true;
            col.ColumnName = "AnalysisNo";
            dt.Columns.Add(col);
            col = new DataColumn();
            col.DataType = Type.GetType("System.String");
            col.AllowDBNull = true;
            col.ColumnName = "SampleNo";
            dt.Columns.Add(col);
            col = new DataColumn();
            col.DataType = Type.GetType("System.DateTime");
            col.AllowDBNull = true;
            col.ColumnName = "AcquireDate";
            dt.Columns.Add(col);
            col = new DataColumn();
            col.DataType = Type.GetType("System.String");
            col.AllowDBNull = true;
            col.ColumnName = "Method";
            dt.Columns.Add(col);
            col = new DataColumn();
            col.DataType = Type.GetType("System.String");
            col.AllowDBNull = true;
            col.ColumnName = "ResultType";
            dt.Columns.Add(col);
            col = new DataColumn();
            col.DataType = Type.GetType("System.String");
            col.AllowDBNull = true;
            col.ColumnName = "SampleStatus";
            dt.Columns.Add(col);
        }

        /// <summary>
        /// Overrides BSTier.EstablishDataTiers to establish the DataTier object.
        /// </summary>
        protected override void EstablishDataTiers()
        {
            // With no provider the three query fields stay null, so EstablishProvider has to run
            // before this for GetData and GetBrowserData to work.
            if (mProviderDia != null)
            {
                mIGetDataSample = mProviderDia.GetSample();
                mIGetDataElements = mProviderDia.GetElements();
                mIGetDataIdent = mProviderDia.GetIdents();
            }
        }

        /// <summary>
        /// Overrides BSTier.InvokeBSTierSetup 
        /// </summary>
        /// <returns>Reference to a new SampleBrowserDlg</returns>
        protected override IBSTierSetup InvokeBSTierSetup()
        {
            // The dialog receives this tier and the current setup object, which
            // EstablishSetupParams sets.
            return new SampleBrowserDlg(this, mISetupParams);
        }

        /// <summary>
        /// Abstract for establishing the setup parameter object
        /// </summary>
        protected override ISetupParams EstablishSetupParams()
        {
            // The new SampleBrowserParam is also stored, since every query here reads
            // mISetupParams.
            mISetupParams = new SampleBrowserParam();
            return mISetupParams;
        }

        /// <summary>
        /// Reads a saved SampleBrowserParam from the stream with BinaryFormatter, using
        /// QueryParamBinder to resolve types, and makes it the current setup object.
        /// Deserialization errors, a wrong type (InvalidCastException is a SystemException) and a
        /// null result all end in a BSTierException, and any failure leaves mISetupParams
        /// unchanged.
        /// </summary>
        protected override ISetupParams EstablishSetupParams(Stream stream)
        {
            SampleBrowserParam isetup;
            try
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Binder = new QueryParamBinder();
                isetup = (SampleBrowserParam)bf.Deserialize(stream);
                if (isetup == null)
                {
                    throw new BSTierException("Failed reading Query Parameters");
                }
            }
            catch (SerializationException tde)
            {
                throw new BSTierException("Failed reading Query Parameters", tde);
            }
            catch (System.Reflection.TargetInvocationException tie)
            {
                throw new BSTierException("Failed reading Query Parameters", tie);
            }
            catch (SystemException se)
            {
                throw new BSTierException("Failed reading Query Parameters", se);
            }

            if (isetup != null)
                mISetupParams = isetup;

            return mISetupParams;
        }

        /// <summary>
        /// Abstract for establishing session objects.
        /// </summary>
        protected override void EstablishDepSessionObjects()
        {
        }

        /// <summary>
        /// Gets Session data from the DAO
        /// </summary>
        /// <returns>Returns an ADO.NET DataSet if successful, exception otherwise.</returns>
        protected override DataSet GetData()
        {
            // Reset to zero so a fresh DataSet is processed from its first row; only the
            // refresh-append branch raises them.
            mStartingSamplesRow = 0;
            mStartingElementRow = 0;
            mStartRepeatsRow = 0;

            DataSet ds;

            // LIMS and ShowMe requests start a new DataSet with the Samples schema; refresh-append
            // requests add to mDataSet and need one to exist; any other type is rejected.
            if (mAcquisitionType == AcquisitionType.LIMSSessionSamples
                || mAcquisitionType == AcquisitionType.LimsSamples
                || mAcquisitionType == AcquisitionType.ShowMe)
            {
                ds = new DataSet();
                InitSampleTable(ds);
            }
            else if (mAcquisitionType == AcquisitionType.RefreshAppend
                || mAcquisitionType == AcquisitionType.RefreshAppendForward)
            {
                if (mDataSet != null)
                {
                    ds = mDataSet;
                    if (ds.Tables.Contains("Samples"))
                        mStartingSamplesRow = ds.Tables["Samples"].Rows.Count;
                    if (ds.Tables.Contains("ElementLines"))
                        mStartingElementRow = ds.Tables["ElementLines"].Rows.Count;
                    if (ds.Tables.Contains("Repeats"))
                        mStartRepeatsRow = ds.Tables["Repeats"].Rows.Count;
                }
                else
                    throw new BSTierException("Invalid or unsupported Data acquisition request for current Session");

            }
            else
                throw new BSTierException("Invalid or unsupported Data acquisition request for current Session");

			try 
			{
                // The cast needs mISetupParams to be a SampleBrowserParam; otherwise the catch
                // below reports the InvalidCastException as a BSTierException.
                SampleBrowserParam sbParam = (SampleBrowserParam)mISetupParams;
				mIGetDataSample.GetSessionData(ds,  mISetupParams);
                // Status and type translation start at mStartingSamplesRow so rows from an earlier
                // append are not processed again.
                mDiaUtils.TranslateSampleStatus(ds, mStartingSamplesRow);
                mDiaUtils.TranslateSampleType(ds, mStartingSamplesRow);
				
				if (sbParam.GetElements)
				{
                    // ElementLines is created before the query so ElemID is an auto-numbered key
                    // from 1; setting AutoIncrement coerces the String column to Int32, which the
                    // int casts of ElemID in BuildElemRepRelation depend on.
                    if (!ds.Tables.Contains("ElementLines"))
                    {
                        ds.Tables.Add("ElementLines");
                        DataColumn elemID = new DataColumn("ElemID",
                            System.Type.GetType("System.String"));
                        elemID.AutoIncrement = true;
                        elemID.AutoIncrementStep = 1;
                        elemID.AutoIncrementSeed = 1;
                        ds.Tables["ElementLines"].Columns.Add(elemID);
                    }

                    mIGetDataElements.GetSessionData(ds, mISetupParams);
                    DataTable tele = ds.Tables["ElementLines"];
                    if (tele != null)
                    {
                        if (!tele.Columns.Contains("StdDeviation"))
                        {
                            tele.Columns.Add("StdDeviation", typeof(double));
                            tele.Columns.Add("RSD", typeof(double));
                        }
                        // CreateRptValues and TranslateUnits get the starting rows so only new
                        // rows are processed.
                        mDiaUtils.CreateRptValues(tele, mStartingElementRow);
                        // The relation is named ElementLines, and BuildElemRepRelation and
                        // CalculateRepeatValues look it up by that name.
                        this.AddRelation(ds, "Samples", "AnalysisNo", "ElementLines",
                            "AnalysisNo", "ElementLines", false);
                        mDiaUtils.TranslateUnits(ds.Tables["Samples"], "Status", mStartingSamplesRow,
                            tele, "Units", ds.Relations["ElementLines"]);

                    }
				}

				if (sbParam.GetSinglesAsRepeats || sbParam.GetStats)
				{
                    // The SmplRpts table from this query only feeds BuildRepeatIds and is removed
                    // once the repeat IDs are built.
                    IGetData repIDQry = mProviderDia.GetSampleRepeats();
                    repIDQry.GetSessionData(ds, mISetupParams);
                    DataTable tsrpts = ds.Tables["SmplRpts"];
                    if (tsrpts != null)
                    {
                        this.BuildRepeatIds(tsrpts, sbParam);
                        // A null list means no group had repeats, so the Repeats query is skipped.
                        if (sbParam.RepeatWhereList != null)
                        {
                            IGetData repGetQry = mProviderDia.GetRepeats();
                            repGetQry.GetSessionData(ds, mISetupParams);
                            DataTable trpts = ds.Tables["Repeats"];
                            if (trpts != null)
                            {
                                // Linking runs only when this query added rows beyond those from
                                // earlier appends.
                                if (trpts.Rows.Count > mStartRepeatsRow)
                                {
                                    this.BuildElemRepRelation(ds, ds.Relations["ElementLines"],
                                        mStartingSamplesRow, mStartRepeatsRow);
                                    // Checked again because BuildElemRepRelation removes Std and
                                    // RelStd rows, which may leave no new rows.
                                    if (trpts.Rows.Count > mStartRepeatsRow)
                                        mDiaUtils.CreateRptValues(trpts, mStartRepeatsRow);
                                    // The relation is named Repeats, the name
                                    // CalculateRepeatValues looks it up by.
                                    if (trpts.Rows.Count > 0)
                                        this.AddRelation(ds, "ElementLines", "ElemID",
                                            "Repeats", "ElemID", "Repeats", false);
                                    // In stats mode the Std/RSD values copied from the database
                                    // are kept; otherwise StdDeviation is computed from the
                                    // repeats.
                                    if (trpts.Rows.Count > 0 && !sbParam.GetStats)
                                        this.CalculateRepeatValues(ds, ds.Relations["ElementLines"],
                                            ds.Relations["Repeats"], mStartingSamplesRow);
                                }
                                // An empty Repeats table is removed so the result holds no empty
                                // table.
                                if (trpts.Rows.Count == 0)
                                    ds.Tables.Remove(trpts);
                            }//if (ds.Tables.Contains("Repeats"))
                        }//if (sbParam.RepeatWhereList != null)
                        ds.Tables.Remove(tsrpts);
                    }//if (ds.Tables.Contains("SmplRpts"))
				}

                // Identifier rows are related to samples only long enough for ResolveIdents to
                // fold them in, starting from row 0; the relation and the IDENT table are then
                // removed.
                mIGetDataIdent.GetSessionData(ds, mISetupParams);
                if (ds.Tables.Contains("IDENT"))
                {
                    DataTable ti = ds.Tables["IDENT"];
                    if (ti.Rows.Count > 0)
                    {
                        this.AddRelation(ds, "Samples", "AnalysisNo", "IDENT",
                            "AnalysisNo", "SamplesIdents", false);
                        mDiaUtils.ResolveIdents(ds, 0);
                        ds.Relations.Remove("SamplesIdents");
                    }
                    ds.Tables.Remove(ti);
                }
                // Marks every row unchanged after all the edits above.
                ds.AcceptChanges();
                //Show me is only used for Event Log but I put it here
                //to save code duplication
                if (sbParam.IsRefreshNewSamplesState
                    && (mAcquisitionType != AcquisitionType.ShowMe))
                {
                    // In new-samples refresh mode the last monitor row ID becomes the baseline, so
                    // the next GetRefreshData fetches only later rows; ShowMe requests do not move
                    // it.
                    DataTable smpmon = new DataTable();
                    IGetDataMonitor monQry = mProviderDia.GetMonitorSample();
                    mRefreshLastID = monQry.GetLastRow(smpmon, mISetupParams);
                }
			}
			catch (Topos.TPDataTier.DataTierException dte)
			{
				// Every failure, including a BSTierException from the steps above, is wrapped in a
				// new BSTierException with the same message.
				throw new Topos.ToposExceptions.BSTierException("Failed getting Session Data", dte);
			}
            catch (Topos.ToposExceptions.BSTierException dte)
            {
                throw new Topos.ToposExceptions.BSTierException("Failed getting Session Data", dte);
            }
			catch (Exception e)
			{
				throw new Topos.ToposExceptions.BSTierException("Failed getting Session Data", e);
			}
			return ds;
        }

        /// <summary>
        /// Returns the DataSet for newly arrived samples, or null when there are none. Date mode
        /// re-reads the browser list for a refreshed date window; new-samples mode reads monitor
        /// rows after mRefreshLastID. In both, the AnalysisNo values become SampleIDs and GetData
        /// loads them.
        /// </summary>
        protected override DataSet GetRefreshData()
        {
            DataTable dt = null;
            DataSet ds;
            IGetDataMonitor monQry = mProviderDia.GetMonitorSample();
            if (mISetupParams != null)
            {
                SampleBrowserParam sbParam = (SampleBrowserParam)mISetupParams;
                if (!sbParam.IsRefreshNewSamplesState)
                {
                    sbParam.InitRefreshStartEndDates();
                    ds = GetBrowserData();
                    dt = ds.Tables["Samples"];
                }
                else
                {
                    // The first call only takes a baseline and returns null, since there is no
                    // earlier ID to compare with.
                    if (mRefreshLastID == -1)
                    {
                        DataTable smpmon = new DataTable();
                        mRefreshLastID = monQry.GetLastRow(smpmon, mISetupParams);
                        return null;
                    }
                    dt = new DataTable();
                    DataTable lastRowTable = new DataTable();
                    int lastMonID = monQry.GetLastRow(lastRowTable, mISetupParams);
                    // Example: baseline 100 and last monitor ID 105 query the range from 100 to
                    // 105; the baseline moves to 105 only if rows came back, so an empty result is
                    // queried from 100 again next time.
                    if (lastMonID > mRefreshLastID)
                    {
                        int cnt = monQry.GetDataRowRange(dt, mISetupParams,
                            mRefreshLastID, lastMonID);
                        if (cnt > 0)
                            mRefreshLastID = lastMonID;
                    }
                }
                if (dt != null && dt.Rows.Count > 0)
                {
                    // SampleIDs is read by BuildRepeatIds through FindRepeatAvgID, which treats it
                    // as ascending.
                    sbParam.SampleIDs = mDiaUtils.BuildSampleIDList(dt, mIdColName);
                    if (sbParam.SampleIDs != null && sbParam.SampleIDs.Count > 0)
                    {
                        return GetData();
                    }
                }
            }
            // Also reached when mISetupParams is not set.
            return null;
        }

        /// <summary>
        /// Gets table and column names only required for adding logic in 
        /// preparing data for a Viewer.
        /// </summary>
        /// <returns>Returns an ADO.NET DataSet if successful,
        /// exception otherwise.</returns>
        public override DataSet GetBrowserData()
        {
            // Unlike GetData this always starts a new DataSet and translates from row 0; only
            // DataTierException is wrapped, and other exceptions pass through unchanged.
            DataSet ds = new DataSet();
            InitSampleTable(ds);
            try
            {
                mIGetDataSample.GetBrowserData(ds, mISetupParams);
                mDiaUtils.TranslateSampleStatus(ds, 0);
                mDiaUtils.TranslateSampleType(ds, 0);

                // Identifiers are resolved as in GetData, leaving no IDENT table or SamplesIdents
                // relation behind.
                mIGetDataIdent.GetSessionData(ds, mISetupParams);
                if (ds.Tables.Contains("IDENT"))
                {
                    DataTable ti = ds.Tables["IDENT"];

                    if (ti.Rows.Count > 0)
                    {
                        this.AddRelation(ds, "Samples", "AnalysisNo", "IDENT",
                            "AnalysisNo", "SamplesIdents", false);
                        mDiaUtils.ResolveIdents(ds, 0);
                        ds.Relations.Remove("SamplesIdents");
                    }
                    ds.Tables.Remove(ti);
                }
            }
            catch (DataTierException dte)
            {
                throw new BSTierException("Failed getting Browser Data", dte);
            }

            return ds;
        }

        /// <summary>
        /// Overrides BSTier.RefreshSetupParams
        /// </summary>
        /// <param name="templateName">Complete path to template file</param>
        /// <returns>Returns true if successful, false otherwise.</returns>
        public override bool RefreshSetupParams(string templateName)
        {
            // After the base class reloads the setup, a new-samples setup with no baseline gets
            // one here, so the first refresh can already return new samples.
            bool retval = base.RefreshSetupParams(templateName);
            SampleBrowserParam isetup = (SampleBrowserParam)mISetupParams;
            if (retval && isetup.IsRefreshNewSamplesState)
            {
                if (mRefreshLastID == -1)
                {
                    DataTable smpmon = new DataTable();
                    IGetDataMonitor monQry = mProviderDia.GetMonitorSample();
                    mRefreshLastID = monQry.GetLastRow(smpmon, mISetupParams);
                }
            }
            return retval;
        }

        /// <summary>
        /// Constructs the ProviderObject for this BSTSample.
        /// </summary>
        /// <param name="dbCon"></param>
        public override void EstablishProvider(DBConnection dbCon)
        {
            // Must run before EstablishDataTiers, which takes its query objects from this
            // provider.
            mProviderDia = new ProviderDia();
            if (mProviderDia == null)
            {
                throw new BSTierException("Failed to get a valid database provider");
            }
        }

        /// <summary>
        /// Overrides BSTier.GetProviderList
        /// </summary>
        /// <returns>ProviderType[] containing all providers supported by this class</returns>
        public override ProviderType[] GetProviderList()
        {
            // Oracle is the only provider type reported.
            ProviderType[] providerTypes = new ProviderType[1];
            providerTypes[0] = ProviderType.Oracle;
            return providerTypes;
        }

        public override void TestConnection()
        {
            // Only the message of a DataTierException is kept in the BSTierException; other
            // exceptions pass through.
            IGenPurpose genQry = mProviderDia.GetGenPurpose();
            try
            {
                genQry.TestConnection();
            }
            catch (DataTierException dte)
            {
                throw new Topos.ToposExceptions.BSTierException(dte.Message);
            }
        }
	}
}
