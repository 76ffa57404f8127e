/*
 * Loads analysis values together with each analysis's acquisition timestamp for the analyses in
 * the parameter's repeat where-list. The inner join to the header drops any value whose analysis
 * has no header row. GetSessionData forwards to the manual loader, the browser-data member does
 * nothing, and validation returns false.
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
    public class RepeatSQL : MSSQLServer, IGetData
    {
        public RepeatSQL(SqlConnection connection) : base(connection)
        {
            TableName = "Repeats";
            PrimaryKey = "AnalysisNo";
        }

        public void GetSessionDataManual(DataSet dataSet, ISetupParams brParam)
        {
            SampleBrowserParam smplBrwParam = (SampleBrowserParam) brParam;
            StringBuilder sb = new StringBuilder("SELECT SV.AnalysisNo, S.DIADateTime AS [AcquireDate], ItemName AS [Element], ItemValue AS [Results], ");
            sb.Append(" Dimension AS [Units], Instrument, CalibrationFlag AS [CalibFlag], QualityFlag ");
            sb.Append(" FROM dia.ANALYSISVALUES SV");
            sb.Append(" INNER JOIN dia.ANALYSISHEADER S ON SV.AnalysisNo = S.AnalysisNo ");
            // This loader reads RepeatWhereList, not ManualWhereList. A null list adds no WHERE
            // clause and loads every value row, and a non-null list must already be parenthesized
            // because it follows IN directly.
            if (smplBrwParam.RepeatWhereList != null)
                sb.Append(" WHERE SV.AnalysisNo IN " + smplBrwParam.RepeatWhereList);
            // Ordering by analysis number keeps all values of one analysis together.
            sb.Append(" ORDER BY SV.AnalysisNo");

            SqlCommand cmd = new SqlCommand(sb.ToString(), Connection);

            cmd.Parameters.Add("@StartDate", SqlDbType.DateTime).Value = smplBrwParam.StartDate;
            cmd.Parameters.Add("@EndDate", SqlDbType.DateTime).Value = smplBrwParam.EndDate;

            try
            {
                LoadDataSet(dataSet, cmd);
            }
            catch (DataTierException e)
            {
                throw new DataTierException ("Failed Loading Elements Data", e);
            }
        }

        public void GetSessionData(DataSet dataSet, ISetupParams brParam)
        {
            GetSessionDataManual(dataSet, brParam);
        }

        public void GetBrowserData(DataSet dataSet, ISetupParams brParam)
        {
        }

        public bool ValidateData(int RecordId)
        {
            return false;
        }

    }
}
