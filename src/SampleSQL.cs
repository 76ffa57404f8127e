/*
 * Loads analysis header rows in two modes. The browser query filters by date range, type, method,
 * status and quality/version pairs, then stores the loaded analysis numbers in SampleIDs and
 * builds a matching ManualWhereList. The element, ident and sample-repeat loaders read that list,
 * so this loader should run first in a session for them to see the same selection. In session
 * mode, if SampleIDs already holds IDs, the list is rebuilt from them and only those analyses are
 * loaded by number; otherwise the browser query runs.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using Topos.TPDataTier;
using Topos.PIDefs;
using Sherpa;
using Sherpa.BSTierInterface;
using Sherpa.DataTierInterface;

namespace LorraRio.Data
{
    public class SampleSQL : MSSQLServer, IGetData
    {
        public SampleSQL(SqlConnection connection) : base(connection)
        {
            TableName = "Samples";
            PrimaryKey = "AnalysisNo";
        }

        /// <summary>
        /// Requires ManualWhereList to be a non-null, parenthesized list; it is appended after IN
        /// without a null check. Unlike the browser query, this one also returns the create and
        /// modification dates.
        /// </summary>
        void GetSessionDataManual(DataSet dataSet, SampleBrowserParam smplBrwParam)
        {
            StringBuilder sb = new StringBuilder("SELECT ");

            sb.Append(" AnalysisNo, SampleNo, DIADateTime AS [AcquireDate], Methode AS [Method], "); 
            sb.Append(" Instr, Quality, QualiVer, QualiChk, QualiOk, CreateDa AS [CreateDate], ModDate, Type, Status");
            sb.Append(" FROM dia.ANALYSISHEADER S");
            sb.Append(" WHERE S.AnalysisNo IN " + smplBrwParam.ManualWhereList);
            sb.Append(" ORDER BY S.AnalysisNo");

            SqlCommand cmd = new SqlCommand(sb.ToString(), Connection);
            try
            {
                LoadDataSet(dataSet, cmd);
            }
            catch (DataTierException e)
            {
                throw new DataTierException ("Failed Loading Sample Data", e);
            }
        }

        public void GetBrowserData(DataSet dataSet, ISetupParams brParam)
        {
            // Holds the value returned by LoadDataSet; only a positive value leads to collecting
            // IDs from the table.
            int ret = -1;
            StringBuilder sb;
            ArrayList qualityParams = new ArrayList();

            SampleBrowserParam smplBrwParam = (SampleBrowserParam) brParam;

            sb = new StringBuilder("SELECT ");
            sb.Append(" S.AnalysisNo, SampleNo, DIADateTime AS [AcquireDate], Methode AS [Method], "); 
            sb.Append(" Instr, Quality, QualiVer, QualiChk, QualiOk, Type, Status ");
            sb.Append(" FROM dia.ANALYSISHEADER S");
            sb.Append(" WHERE S.DIADateTime >= @StartDate and S.DIADateTime <= @EndDate ");
            // Type 0 rows are included only when singles are shown as samples; type 1 rows are
            // always included.
            if (smplBrwParam.GetSinglesAsSamples)
                sb.Append(" AND (Type = 1 OR Type = 0) ");
            else 
                sb.Append(" AND Type = 1 ");

            // Method and status conditions are added only when the property list is non-empty and
            // DiaUtils returns a non-null list string.
            if (smplBrwParam.MethodPropCount() > 0)
            {
                string whereMethodStr = DiaUtils.BuildWhereListStr (smplBrwParam.MethodList);
                if (whereMethodStr != null) 
                    sb.Append(" AND S.Methode IN " + whereMethodStr);
            }

            if (smplBrwParam.SmplStatusPropCount() > 0)
            {
                string whereStatusStr = DiaUtils.BuildWhereListStr (smplBrwParam.SampleStatusIdList);
                if (whereStatusStr != null)
                    sb.Append(" AND S.Status IN " + whereStatusStr);
            }

            if (smplBrwParam.QualityPropCount() > 0)
            {
                // Quality items have the form name followed by ":v" and a version. For example,
                // "Q1:v3" splits into "Q1" and "3". An item that does not split into exactly two
                // parts is skipped.
                Regex splitColon = new Regex(":v");
                
                int itemNo = 1;
                string[] components;
                sb.Append(" AND (");

                foreach(string item in smplBrwParam.QualityList) 
                {
                    components = splitColon.Split(item);
                    if (components.Length == 2)
                    {
                        // The postfix increment runs before the names are built, so the first
                        // accepted item gets @Quality2 and @QualiVer2, the next gets @Quality3,
                        // and so on. Only the second and later items get the OR prefix.
                        if (itemNo++ != 1)
                            sb.Append(" OR ");
                        string qualityName = "@Quality" + itemNo;
                        string versionName = "@QualiVer" + itemNo;
                        sb.Append(string.Format("(Quality = {0} AND QualiVer = {1})", qualityName, versionName));
                        qualityParams.Add(new SqlParameter(qualityName, components[0]));
                        qualityParams.Add(new SqlParameter(versionName, components[1]));
                    }
                }
                // If no item was accepted, itemNo is still 1 and the group closes as "AND (1 =
                // 1)", which always holds and keeps the SQL valid.
                sb.Append(itemNo == 1 ? "1 = 1)" : ")");
            }

            sb.Append(" ORDER BY S.AnalysisNo");

            SqlCommand cmd = new SqlCommand(sb.ToString(), Connection);
            cmd.Parameters.Add("@StartDate", SqlDbType.DateTime).Value = smplBrwParam.StartDate;
            cmd.Parameters.Add("@EndDate", SqlDbType.DateTime).Value = smplBrwParam.EndDate;
            // The quality parameters are attached after the fixed date parameters; their names
            // match the placeholders built in the loop.
            foreach (SqlParameter qualityParam in qualityParams)
                cmd.Parameters.Add(qualityParam);

            {
                try
                {
                    ret = LoadDataSet(dataSet, cmd);
                    // Clearing the selection before looking at the result means an earlier
                    // search's IDs never carry over into this one.
                    smplBrwParam.SampleIDs.Clear();
                    smplBrwParam.ManualWhereList = "(NULL) ";    // no sample found: the loaders load none
                    // Looks for the table named "Samples", the same string this loader sets as its
                    // TableName; if the table or its AnalysisNo column is missing, the placeholder
                    // list stays.
                    if (ret > 0 && dataSet.Tables.Contains("Samples"))
                    {
                        DataTable table = dataSet.Tables["Samples"];
                        if (table != null)
                        {
                            int idColId = table.Columns.IndexOf("AnalysisNo");
                            if (idColId != -1)
                            {
                                foreach (DataRow row in table.Rows)
                                {
                                    // Rows are added in query order, ascending by analysis number,
                                    // which the sample-repeats loader relies on when it reads the
                                    // first and last IDs.
                                    smplBrwParam.SampleIDs.Add(row[idColId]);
                                }
                                smplBrwParam.ManualWhereList = null;
                                // The rebuilt list replaces the "(NULL) " placeholder so the other
                                // loaders are limited to exactly these analyses.
                                smplBrwParam.ManualWhereList = DiaUtils.BuildWhereList (smplBrwParam.SampleIDs);
                            }
                        }
                    }
                }
                catch (DataTierException e)
                {
                    throw new DataTierException ("Failed Loading Sample Data", e);
                }
            }
        }

        public void GetSessionData(DataSet dataSet, ISetupParams brParam)
        {
            SampleBrowserParam smplBrwParam = (SampleBrowserParam) brParam;

            // Example: SampleIDs 5, 9, 12 produce "(5,9,12) ", with the trailing space, which is
            // then used after IN.
            if (smplBrwParam.SampleIDs.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
            
                sb.Append("(");

                // Each ID is appended through its string form, so the list holds plain numbers
                // without quotes.
                sb.Append(smplBrwParam.SampleIDs[0]);
                for (int idx = 1; idx < smplBrwParam.SampleIDs.Count; idx++)
                {
                    sb.Append(","); 
                    sb.Append(smplBrwParam.SampleIDs[idx]);
                }
                sb.Append(") ");
                smplBrwParam.ManualWhereList = sb.ToString();
                GetSessionDataManual(dataSet, smplBrwParam);
            }
            else
                GetBrowserData(dataSet, brParam);
        }

        public bool ValidateData(int RecordId)
        {
            return false;
        }
    }
}
