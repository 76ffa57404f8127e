/*
 * Finds every analysis that shares a sample number with the analyses in the manual where-list, so
 * repeats of the selected samples can be loaded together. The query is limited to an
 * analysis-number window built from the first and last SampleIDs entries. It is also limited to
 * the analysis types selected by the GetSinglesAsRepeats and GetStats flags. GetSessionData runs
 * the query only when a manual where-list exists.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Topos.TPDataTier;
using Topos.PIDefs;
using Sherpa;
using Sherpa.BSTierInterface;
using Sherpa.DataTierInterface;
using Sherpa.SherpaBSTier;

namespace LorraRio.Data
{
    public class SQLSampleRepeats : MSSQLServer, IGetData
    {
        public SQLSampleRepeats(SqlConnection connection) : base(connection)
        {
            TableName = "SmplRpts";
            PrimaryKey = "AnalysisNo";
        }

        public void GetAllSamples(DataSet dataSet, ISetupParams brParam)
        {
            SampleBrowserParam smplBrwParam = (SampleBrowserParam) brParam;
            string rptWhereList = smplBrwParam.ManualWhereList;

            int startId = 0;
            int endId = 0;

            // The window reads only the first and last IDs, so it relies on SampleIDs being in
            // ascending order, as SampleSQL's browser query fills it. Example: IDs 100 to 120 give
            // endId 122 and startId 100, or startId 90 when singles count as repeats. A first ID
            // of 7 with that flag set gives startId 0. An empty list leaves both bounds at 0.
            if (smplBrwParam.SampleIDs.Count > 0)
            {
                endId = (int) smplBrwParam.SampleIDs[smplBrwParam.SampleIDs.Count - 1];
                endId += 2;
                startId = (int) smplBrwParam.SampleIDs[0];
                if (smplBrwParam.GetSinglesAsRepeats)
                {
                    if (startId - 10 > 0)
                        startId -= 10;
                    else
                        startId = 0;
                }
            }

            StringBuilder sb = new StringBuilder("SELECT ");

            sb.Append(" AnalysisNo, SampleNo, DIADateTime AS [AcquireDate], Type "); 
            sb.Append(" FROM dia.ANALYSISHEADER S");
            // Without a where-list there is no WHERE clause, so every header row is returned and
            // the @StartID and @EndID parameters are not referenced.
            if (rptWhereList != null)
            {
                sb.Append(" WHERE S.SampleNo IN (SELECT SampleNo FROM dia.ANALYSISHEADER ");
                sb.Append(" WHERE AnalysisNo IN " + rptWhereList + ") ");
                sb.Append(" and AnalysisNo >= @StartID and AnalysisNo <= @EndID ");
                // Type filter by flags: both flags allow types 0 to 3; singles-as-repeats alone
                // allows 0 or 1; stats alone allows 1, 2 or 3. With neither flag set, type is not
                // filtered.
                if (smplBrwParam.GetSinglesAsRepeats && smplBrwParam.GetStats)
                    sb.Append(" and (Type >= 0 and Type <= 3)");
                else if (smplBrwParam.GetSinglesAsRepeats)
                    sb.Append(" and (Type = 0 or Type = 1)");
                else if (smplBrwParam.GetStats)
                    sb.Append(" and (Type = 1 or Type = 2 or Type = 3)");
            }
            sb.Append (" ORDER BY S.AnalysisNo");

            SqlCommand cmd = new SqlCommand(sb.ToString(), Connection);
            cmd.Parameters.Add("@StartID", SqlDbType.Int).Value = startId; 
            cmd.Parameters.Add("@EndID", SqlDbType.Int).Value = endId; 

            try
            {
                LoadDataSet(dataSet, cmd);
            }
            catch (DataTierException e)
            {
                throw new DataTierException ("Failed Loading Elements Data", e);
            }
        }

        public void GetBrowserData(DataSet dataSet, ISetupParams brParam)
        {
        }

        public void GetSessionData(DataSet dataSet, ISetupParams brParam)
        {
            SampleBrowserParam smplBrwParam = (SampleBrowserParam) brParam;
            // Skips loading entirely when no manual selection exists, so the table is not filled
            // with unrestricted header rows.
            if (smplBrwParam.ManualWhereList != null)
                GetAllSamples(dataSet, smplBrwParam);
        }

        public bool ValidateData(int RecordId)
        {
            return false;
        }
    }
}
