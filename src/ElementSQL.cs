/*
 * Loads per-element analysis result rows into a DataSet, optionally limited to the analyses listed
 * in the browser parameter's manual where-list. The query starts from the analysis values and
 * joins the analysis header. Through the header's method name it also joins the display header and
 * its element-type display details, so each row can carry a display order number. GetSessionData
 * forwards to the manual loader. The browser-data member does nothing and validation returns
 * false.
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
    public class ElementSQL : MSSQLServer, IGetData
    {
        public ElementSQL(SqlConnection connection) : base(connection)
        {
            TableName = "ElementLines";
            PrimaryKey = "AnalysisNo";
        }

        public void GetSessionDataManual(DataSet dataSet, ISetupParams brParam)
        {
            SampleBrowserParam smplBrwParam = (SampleBrowserParam) brParam;
            string rptWhereList = smplBrwParam.ManualWhereList;

            StringBuilder sb = new StringBuilder("SELECT AV.AnalysisNo, AV.ItemName AS [Element], ItemValue AS [Results], ");
            sb.Append(" AV.Dimension AS [Units], Instrument, CalibrationFlag AS [CalibFlag], QualityFlag, DH.DisplayNo AS [OrderID], DD.LfdNummer AS [OrderNo]");
            sb.Append(" FROM dia.ANALYSISVALUES AV");
            sb.Append(" LEFT JOIN dia.ANALYSISHEADER AH ON AV.AnalysisNo = AH.AnalysisNo");
            sb.Append(" LEFT JOIN dia.DISPLAYHEADER DH ON AH.Methode = DH.DisplayName");
            // The left joins keep value rows that have no matching header or display entry; their
            // OrderID and OrderNo come back as NULL.
            sb.Append(" LEFT JOIN dia.DISPLAYDETAIL DD ON AV.ItemName = DD.ItemName AND DH.DisplayNo = DD.DisplayNo AND DD.Typ = 'E'");
            // A null list adds no WHERE clause, so every analysis value row is loaded. Otherwise
            // the text is appended directly after IN, so it must already be parenthesized, for
            // example "(12,15) ".
            if (rptWhereList != null)
                sb.Append(" WHERE AV.AnalysisNo IN " + rptWhereList);
            // Rows are grouped by analysis number and sorted by display sequence within each
            // analysis.
            sb.Append(" ORDER BY AV.AnalysisNo, DD.LfdNummer");

            SqlCommand cmd = new SqlCommand(sb.ToString(), Connection);

            try
            {
                LoadDataSet(dataSet, cmd);
            }
            catch (DataTierException e)
            {
                // Rethrows with a loader-specific message and keeps the original failure as the
                // inner exception.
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
