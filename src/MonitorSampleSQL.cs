/*
 * Builds and runs SQL queries over dia.ANALYSISHEADER for sample browsing, turning a
 * SampleBrowserParam's filters into WHERE clauses and loading the result into the caller's
 * DataTable through LoadDataTable. GetLastRow finds the newest AnalysisNo, GetRowCount finds the
 * newest one above a start id that passes the filters, and GetDataRowRange fetches full rows
 * between two ids. The range query text is built once and kept in a field, so ClearSQLStatements
 * must be called after the filters change and before the next range fetch. Load failures are
 * rewrapped as DataTierException.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using Topos.TPDataTier;
using LorraRio.Data;

namespace LorraRio.Data
{
   public class MonitorSampleSQL : MSSQLServer, IGetDataMonitor
   {
      string mGetDataRowRangeQuery = null;               // cache the query for quick shifting

      public MonitorSampleSQL(SqlConnection connection) : base(connection)
      {
         TableName = "Samples";
         PrimaryKey = "AnalysisNo";
      }

      /// <summary>
      /// Turns a list into a quoted SQL IN list with single quotes doubled, so ["A", "O'B"] gives
      /// ('A','O''B'). An empty list returns null, so callers add no clause.
      /// </summary>
      string BuildManualWhereList(ArrayList list)
      {
         StringBuilder sb = new StringBuilder();
         if (list.Count > 0)
         {
            sb.Append("(");
            sb.Append("'" + list[0].ToString().Replace("'", "''") + "'");
            for (int cnt = 1; cnt < list.Count; ++cnt)
            {
               sb.Append(",");
               sb.Append("'" + list[cnt].ToString().Replace("'", "''") + "'");
            }
            sb.Append(") ");
            return sb.ToString();
         }

         return null;
      }


      public void ClearSQLStatements()
      {
         mGetDataRowRangeQuery = null;
      }

      public int GetLastRow(DataTable tbl, Sherpa.BSTierInterface.ISetupParams brParam)
      {
         int rowCount = -1;
         // TOP 1 with descending order picks the largest AnalysisNo in the table, with no type or
         // other filter applied.
         StringBuilder sb = new StringBuilder("SELECT TOP 1 S.AnalysisNo FROM dia.ANALYSISHEADER S ORDER BY S.AnalysisNo DESC");
         SqlCommand selectCommand = new SqlCommand(sb.ToString(), Connection);
         try
         {
            tbl.TableName = TableName;
            rowCount = LoadDataTable(tbl, selectCommand);
         }
         catch (DataTierException ex)
         {
            throw new DataTierException("Failed Loading Sample Data", ex);
         }
         // Anything other than exactly one loaded row with an AnalysisNo column, including an
         // empty table, ends in the exception below, which reports the count read.
         if (rowCount == 1 && tbl.Rows.Count == 1 && tbl.Columns.Contains("AnalysisNo"))
            return (int) tbl.Rows[0][0];

         throw new DataTierException("Get Last Sample Row resulted in counts read - " + rowCount);
      }

      /// <summary>
      /// Despite the name, this returns the highest matching AnalysisNo above fromID, read from the
      /// first row of the descending result, or -1 when nothing matches.
      /// </summary>
      public int GetRowCount(DataTable tbl, Sherpa.BSTierInterface.ISetupParams brParam, int fromID)
      {
         int rowCount = -1;
         SqlCommand selectCommand;
         StringBuilder sb;
         SampleBrowserParam sbp = (SampleBrowserParam) brParam;

         sb = new StringBuilder("SELECT S.AnalysisNo FROM dia.ANALYSISHEADER S");

         sb.Append(" WHERE S.AnalysisNo > @FromID ");

         // With GetSinglesAsSamples set, Type 0 rows are accepted as well as Type 1.
         if (sbp.GetSinglesAsSamples)
            sb.Append(" AND (Type = 1 OR Type = 0) ");
         else
            sb.Append(" AND Type = 1 ");

         if (sbp.MethodPropCount() > 0)
         {
            string list = BuildManualWhereList(sbp.MethodList);
            if (list != null)
               sb.Append(" AND S.Methode IN " + list);
         }
         if (sbp.SmplStatusPropCount() > 0)
         {
            string list = BuildManualWhereList(sbp.SampleStatusIdList);
            if (list != null)
               sb.Append(" AND S.Status IN " + list);
         }
         // Each quality entry has the form "name:vversion", so "Q1:v2" splits into Q1 and 2 and
         // becomes (Quality = 'Q1' AND QualiVer = '2'), with several entries joined by OR. Entries
         // that do not split into exactly two parts are skipped. If none remain, cnt stays 1 and
         // "1 = 1)" closes the group so the query stays valid.
         if (sbp.QualityPropCount() > 0)
         {
            Regex regex = new Regex(":v");
            string[] namever;
            int cnt = 1;
            sb.Append(" AND (");
            foreach (string name in sbp.QualityList)
            {
               namever = regex.Split(name);
               if (namever.Length == 2)
               {
                  if (cnt++ != 1)
                     sb.Append(" OR ");
                  sb.Append("(" + String.Format("Quality = '{0}' AND QualiVer = '{1}'", namever[0].Replace("'", "''"), namever[1].Replace("'", "''")) + ")");
               }
            }
            sb.Append(cnt == 1 ? "1 = 1)" : ")");
         }

         sb.Append(" ORDER BY S.AnalysisNo DESC");

         selectCommand = new SqlCommand(sb.ToString(), Connection);
         // fromID is bound as a typed parameter, while the list filters above are inlined as
         // quoted literals.
         selectCommand.Parameters.Add("@FromID", SqlDbType.Int).Value = fromID;

         try
         {
            tbl.TableName = TableName;
            rowCount = LoadDataTable(tbl, selectCommand);
         }
         catch (DataTierException ex)
         {
            throw new DataTierException("Failed Loading Sample Data", ex);
         }
         if (rowCount > 0 && tbl.Rows.Count > 0 && tbl.Columns.Contains("AnalysisNo"))
            return (int) tbl.Rows[0][0];

         return -1;
      }

      /// <summary>
      /// Loads rows with AnalysisNo greater than fromID and at most toID, in ascending order, and
      /// returns LoadDataTable's count. For fromID 100 and toID 200, ids 101 through 200 qualify.
      /// </summary>
      public int GetDataRowRange(DataTable tbl, Sherpa.BSTierInterface.ISetupParams brParam, int fromID, int toID)
      {
         int rowCount = -1;
         StringBuilder sb;
         SqlCommand selectCommand;

         #region build query
         // Filters are read only here, so a different brParam passed on a later call is ignored
         // until ClearSQLStatements resets the cache.
         if (mGetDataRowRangeQuery == null)
         {
            SampleBrowserParam sbp = (SampleBrowserParam) brParam;

            sb = new StringBuilder("SELECT ");
            sb.Append(" AnalysisNo, SampleNo, DIADateTime AS [AcquireDate], Methode AS [Method], ");
            sb.Append(" Instr, Quality, QualiVer, QualiChk, QualiOk, Type, Status ");
            sb.Append(" FROM dia.ANALYSISHEADER S");
            sb.Append(" WHERE S.AnalysisNo > @FromID AND S.AnalysisNo <= @ToID ");
            if (sbp.GetSinglesAsSamples)
               sb.Append(" AND (Type = 1 OR Type = 0) ");
            else
               sb.Append(" AND Type = 1 ");

            if (sbp.MethodPropCount() > 0)
            {
               string list = BuildManualWhereList(sbp.MethodList);
               if (list != null)
                  sb.Append(" AND S.Methode IN " + list);
            }
            if (sbp.SmplStatusPropCount() > 0)
            {
               string list = BuildManualWhereList(sbp.SampleStatusIdList);
               if (list != null)
                  sb.Append(" AND S.Status IN " + list);
            }
            if (sbp.QualityPropCount() > 0)
            {
               Regex regex = new Regex(":v");
               string[] namever;
               int cnt = 1;
               sb.Append(" AND (");
               foreach (string name in sbp.QualityList)
               {
                  namever = regex.Split(name);
                  if (namever.Length == 2)
                  {
                     if (cnt++ != 1)
                        sb.Append(" OR ");
                     sb.Append("(" + String.Format("Quality = '{0}' AND QualiVer = '{1}'", namever[0].Replace("'", "''"), namever[1].Replace("'", "''")) + ")");
                  }
               }
               sb.Append(cnt == 1 ? "1 = 1)" : ")");
            }

            sb.Append(" ORDER BY S.AnalysisNo");
            mGetDataRowRangeQuery = sb.ToString();
         }
         #endregion

         selectCommand = new SqlCommand(mGetDataRowRangeQuery, Connection);
         selectCommand.Parameters.Add("@FromID", SqlDbType.Int).Value = fromID;
         selectCommand.Parameters.Add("@ToID", SqlDbType.Int).Value = toID;

         try
         {
            tbl.TableName = TableName;
            rowCount = LoadDataTable(tbl, selectCommand);
         }
         catch (DataTierException ex)
         {
            throw new DataTierException("Failed Loading Sample Data", ex);
         }
         return rowCount;
      }
   }
}
