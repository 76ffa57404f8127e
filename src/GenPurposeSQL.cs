/*
 * Gives the data tier on the DIA SQL Server database its table name and primary key. It checks the
 * connection by reading one AnalysisNo from dia.ANALYSISHEADER. A failure is rethrown with a
 * message that names the test and keeps the original as the inner exception.
 */
using System.Data;
using System.Data.SqlClient;
using Topos.TPDataTier;
using Sherpa.DataTierInterface;

namespace LorraRio.Data
{
    public class GenPurposeSQL : MSSQLServer, IGenPurpose
    {
        public GenPurposeSQL(SqlConnection connection) : base(connection)
        {
            TableName = "Samples";
            PrimaryKey = "AnalysisNo";
        }

        public void TestConnection()
        {
            SqlCommand cmd = new SqlCommand("SELECT TOP 1 AnalysisNo FROM dia.ANALYSISHEADER", Connection);
            try
            {
                // The row that is read is thrown away; only whether the query succeeds matters.
                LoadDataTable(new DataTable(TableName), cmd);
            }
            catch (DataTierException e)
            {
                throw new DataTierException ("Failed Testing the Dia Database Connection - " + e.Message, e);
            }
        }
    }
}
