/*
 * Loads the name/value ident pairs recorded for analyses into a DataSet, using the same manual
 * where-list as the other session loaders. Data-tier failures are rethrown with a message naming
 * the ident load, and the browser-data entry point does nothing.
 */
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
    public class IdentSQL : MSSQLServer, IGetData
    {
        public IdentSQL(SqlConnection connection) : base(connection)
        {
            TableName = "IDENT";
            PrimaryKey = "AnalysisNo";
        }

        public void GetBrowserData(DataSet dataSet, ISetupParams setupParam)
        {
        }

        public void GetSessionData(DataSet dataSet, ISetupParams brParam)
        {
            SampleBrowserParam	smplBrwParam = (SampleBrowserParam) brParam;
            string whereList = smplBrwParam.ManualWhereList;

            StringBuilder sb = new StringBuilder ("SELECT AnalysisNo, IdentName, IdentValue FROM dia.ANALYSISIDENT ");

            // A null list leaves out the WHERE clause, so every ident row is returned. A non-null
            // list follows IN as written, so it must already carry its own parentheses.
            if (whereList != null)
                sb.Append(" WHERE AnalysisNo IN " + whereList);
            
            SqlCommand cmd = new SqlCommand(sb.ToString(), Connection);

            try
            {
                LoadDataSet(dataSet, cmd);
            }
            catch (DataTierException e)
            {
                throw new DataTierException ("Failed Loading Dia Ident Data", e);
            }
        }
    }
}
