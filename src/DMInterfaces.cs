/*
 * Declares the data-monitor contract: row-range queries on a DataTable using setup parameters,
 * SQL-statement clearing, and a connection-error message switch.
 */
using System.Data;
using Topos.Data;
using Sherpa.BSTierInterface;
using Sherpa.DataTierInterface;

namespace LorraRio.Data
{
	public interface IGetDataMonitor
	{
		int GetLastRow(DataTable tbl, ISetupParams brParam);
		int GetRowCount(DataTable tbl, ISetupParams brParam, int fromID);
		int GetDataRowRange(DataTable tbl, ISetupParams brParam, int fromID, int toID);
		void ClearSQLStatements();
		bool RestrictConnectionErrorMsg{get; set;}
	}
}
