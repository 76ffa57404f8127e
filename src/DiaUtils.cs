/*
 * Converts coded sample status and type values into display labels and back, and fills derived
 * text columns of ADO.NET sample tables from a given start row onward, leaving earlier rows as
 * they are. ResolveIdents flattens the IDENT child rows of each sample into columns of the Samples
 * table, creating columns as needed and caching their ordinals for the length of one call. The
 * status, type and result fillers add their target column if it is missing, skip DBNull sources
 * and call AcceptChanges, so the filled values are not left as pending edits. The list builders
 * collect IDs from a table and render them as parenthesized lists for SQL IN clauses.
 */
namespace LorraRio.Data
{
	using System;
	using System.Data;
	using System.Text;
	using System.Collections;
	using Topos.Utility;

	// Contains misc function utilities 
	public class DiaUtils
	{
		/// <summary>
		/// Samples field names that an ident must not write into; GetSplColOrdinal redirects such a
		/// name to a column with a "_2" suffix.
		/// </summary>
		ArrayList mRestrictedColNames;
		public DiaUtils()
		{
			mRestrictedColNames = new ArrayList();
			mRestrictedColNames.Add("AnalysisNo");
			mRestrictedColNames.Add("SampleNo");
			mRestrictedColNames.Add("AcquireDate");
			mRestrictedColNames.Add("Method");
			mRestrictedColNames.Add("Instr");
			mRestrictedColNames.Add("Quality");
			mRestrictedColNames.Add("QualiVer");
			mRestrictedColNames.Add("QualiChk");
			mRestrictedColNames.Add("QualiOk");
			mRestrictedColNames.Add("CreateDate");
			mRestrictedColNames.Add("ModDate");
			mRestrictedColNames.Add("Type");
			mRestrictedColNames.Add("Status");

		}

		/// <summary>
		/// Maps a DataDef.SmplStatus code to its display label, and SmplStatusToInt is its exact
		/// inverse; an unknown code gives null.
		/// </summary>
		public static string SmplStatusToString(int status)
		{
			switch (status)
			{
				case (int)DataDef.SmplStatus.Conc :
					return "Concentration";
				case (int)DataDef.SmplStatus.Corrected_Intensity :
					return "Corrected Intensity";
				case (int)DataDef.SmplStatus.Stdized_Intensity :
					return "Stdized Intensity";
				case (int)DataDef.SmplStatus.Intensity_Ratio :
					return "Intensity Ratio";
				case (int)DataDef.SmplStatus.Raw_Intensity :
					return "Raw Intensity";
				case (int)DataDef.SmplStatus.Channel_Conc :
					return "Channel Conc";
				case (int)DataDef.SmplStatus.Stdized_Conc:
					return "Stdized Conc";
				case (int)DataDef.SmplStatus.Ref_Intensity:
					return "Ref Intensity";
				case (int)DataDef.SmplStatus.SSEMITRSD :
					return "SSE MIT-RSD";
				default:
					return null;
			}
		}
		/// <summary>
		/// Labels must match exactly, case included; anything else gives -1.
		/// </summary>
		public static int SmplStatusToInt(string status)
		{
			switch (status)
			{
				case "Concentration":
					return (int)DataDef.SmplStatus.Conc;
				case "Corrected Intensity":
					return (int)DataDef.SmplStatus.Corrected_Intensity;
				case "Stdized Intensity":
					return (int)DataDef.SmplStatus.Stdized_Intensity;
				case "Intensity Ratio":
					return (int)DataDef.SmplStatus.Intensity_Ratio;
				case "Raw Intensity":
					return (int)DataDef.SmplStatus.Raw_Intensity;
				case "Channel Conc":
					return (int)DataDef.SmplStatus.Channel_Conc;
				case "Stdized Conc":
					return (int)DataDef.SmplStatus.Stdized_Conc;
				case "Ref Intensity":
					return (int)DataDef.SmplStatus.Ref_Intensity;
				case "SSE MIT-RSD":
					return (int)DataDef.SmplStatus.SSEMITRSD;
				default:
					return -1;
			}
		}
		/// <summary>
		/// Same pattern for DataDef.SmplType: an unknown code gives null, and SmplTypeToInt returns
		/// -1 for an unknown label.
		/// </summary>
		public static string SmplTypeToString(int type)
		{
			switch (type)
			{
				case (int)DataDef.SmplType.Single :
					return "Single";
				case (int)DataDef.SmplType.Average:
					return "Average";
				case (int)DataDef.SmplType.Std :
					return "Std";
				case (int)DataDef.SmplType.RelStd :
					return "RelStd";
				default:
					return null;
			}
		}
		public static int SmplTypeToInt(string type)
		{
			switch (type)
			{
				case "Single":
					return (int)DataDef.SmplType.Single ;
				case "Average":
					return (int)DataDef.SmplType.Average;
				case "Std":
					return (int)DataDef.SmplType.Std ;
				case "RelStd":
					return (int)DataDef.SmplType.RelStd ;
				default:
					return -1;
			}
		}
		/// <summary>
		/// Does nothing when the DataSet has no "Samples" table.
		/// </summary>
		public void TranslateSampleStatus(DataSet ds, int startRow)
		{
			DataTable splTbl = ds.Tables["Samples"];
			if (splTbl != null)
			{
				TranslateSampleStatus(splTbl, startRow);
			}
		}
		//No error is raised if unable to find specified column.
		public void TranslateSampleStatus(DataTable splTbl, int startRow)
		{
			if (splTbl != null)
			{
				// The column is added before the Status lookup, so a table without a Status column
				// still gains an empty SampleStatus column.
				if (!splTbl.Columns.Contains("SampleStatus"))
				{
					splTbl.Columns.Add("SampleStatus", System.Type.GetType("System.String"));
				}
				int translateCol = splTbl.Columns.IndexOf("SampleStatus");
				int statusCol = splTbl.Columns.IndexOf("Status");
				if (translateCol != -1 && statusCol != -1)
				{
					object obj ;
					DataRow dr;
					for (int i = startRow; i < splTbl.Rows.Count; i ++)
					{
						dr = splTbl.Rows[i];
						obj = dr[statusCol];
						if (obj != System.DBNull.Value)
						{
							// The Status cell is unboxed as short, so the column must hold Int16
							// values; any other stored type throws InvalidCastException.
							dr[translateCol] = DiaUtils.SmplStatusToString((short)obj);
						}
					}

					// AcceptChanges commits every pending change in the table, not only the labels
					// written here.
					splTbl.AcceptChanges();
				}

			}
		}
		/// <param name="srcTbl">Table that has source units</param>
		/// <param name="srcFldName">source units field name</param>
		/// <param name="srcStartRow">Source table start row</param>
		/// <param name="transTbl">Table that has the units to be translated</param>
		/// <param name="transFldName">Units field name</param>
		/// <param name="relation">DataRelation between two tables, swap order of the tables if translate is from child to parent</param>
		public void TranslateUnits(DataTable srcTbl, string srcFldName, int srcStartRow, 
									DataTable transTbl, string transFldName, DataRelation relation)
		{
			
			bool translated=false;
			if (srcTbl != null && transTbl != null && relation != null)
			{
				int srcFldIndex = srcTbl.Columns.IndexOf(srcFldName);
				int transFldIndex = transTbl.Columns.IndexOf(transFldName);
				if (srcFldIndex != -1 && transFldIndex != -1)
				{
					DataRow row; 
					DataRow[] childRows;
					short v;
					for (int i = srcStartRow; i < srcTbl.Rows.Count; i ++)
					{
						row = srcTbl.Rows[i];
						if (row[srcFldIndex] == System.DBNull.Value)
							continue;
						v = (short)row[srcFldIndex];
						// Only codes between Conc and SSEMITRSD in the SmplStatus ordering are
						// handled; rows with other codes leave their child rows untouched.
						if (v >= (int)DataDef.SmplStatus.Conc && v <= (int)DataDef.SmplStatus.SSEMITRSD)
						{
							childRows = row.GetChildRows(relation);
							if (childRows.Length > 0)
							{
								translated = true;
								foreach (DataRow childR in childRows)
								{
									// Intensity statuses give the unit "Cnt", SSE MIT-RSD gives an
									// empty unit, and the other codes in range, such as Conc,
									// Channel_Conc and Stdized_Conc, give "%". Every child row of
									// one source row gets the same unit.
									if (v== (int)DataDef.SmplStatus.Corrected_Intensity || 
										v == (int)DataDef.SmplStatus.Stdized_Intensity||
										v== (int)DataDef.SmplStatus.Intensity_Ratio ||
										v == (int)DataDef.SmplStatus.Raw_Intensity ||
										v == (int)DataDef.SmplStatus.Ref_Intensity)
									{
										childR[transFldIndex] = "Cnt";
									}
									else if (v == (int)DataDef.SmplStatus.SSEMITRSD)
									{
										childR[transFldIndex] = "";
									}
									else
									{
										childR[transFldIndex] = "%";
									}

								}
							}
						}
					}
					// Changes are committed only if at least one source row had child rows. Unlike
					// the other fillers, no column is created here, so both named fields must
					// already exist.
					if (translated)
					{
						transTbl.AcceptChanges();
					}
				}
			}
		}
		public void TranslateSampleType(DataSet ds, int startRow)
		{
			DataTable splTbl = ds.Tables["Samples"];
			if (splTbl != null)
			{
				TranslateSampleType(splTbl, startRow);
			}
		}
		//No error is raised if unable to find specified column.
		public void TranslateSampleType(DataTable splTbl, int startRow)
		{
			if (splTbl != null)
			{
				if (!splTbl.Columns.Contains("ResultType"))
				{
					splTbl.Columns.Add("ResultType", System.Type.GetType("System.String"));
				}
				int translateCol = splTbl.Columns.IndexOf("ResultType");
				int typeCol = splTbl.Columns.IndexOf("Type");
				if (translateCol != -1 && typeCol != -1)
				{
					object obj ;
					DataRow dr;
					for (int i = startRow; i < splTbl.Rows.Count; i ++)
					{
						dr = splTbl.Rows[i];
						obj = dr[typeCol];
						if (obj != System.DBNull.Value)
						{
							// As with Status, the Type column must hold Int16 values, or the
							// unboxing throws.
							dr[translateCol] = DiaUtils.SmplTypeToString((short)obj);
						}
					}

					splTbl.AcceptChanges();
				}

			}
		}
		//No error is raised if unable to find specified column.
		public void CreateRptValues(DataTable dt, int startRow)
		{
			if (dt != null)
			{
				if (!dt.Columns.Contains("RptResults"))
				{
					dt.Columns.Add("RptResults", System.Type.GetType("System.String"));
				}
				int rtCol = dt.Columns.IndexOf("RptResults");
				int calibF = dt.Columns.IndexOf("CalibFlag");
				int quali = dt.Columns.IndexOf("QualityFlag");
				int rst = dt.Columns.IndexOf("Results");
				if (rtCol != -1 && calibF != -1 && quali != -1 && rst != -1)
				{
					string calibF1;
					string quali1;
					for (int i=startRow; i< dt.Rows.Count; i ++)
					{
						DataRow dr = dt.Rows[i];
						
						// Convert.ToString turns DBNull into an empty string, so a missing flag
						// adds nothing to the result text.
						calibF1 = Convert.ToString(dr[calibF]);
						quali1 = Convert.ToString(dr[quali]);
						if (dr[rst] != System.DBNull.Value)
						{
							string formatRst;
							// Results must be stored as double; a row whose Results is DBNull
							// keeps its RptResults value unchanged.
							double rst1 = (double)dr[rst];
							formatRst = formatVal(rst1);

							// A non-empty calibration flag takes precedence over the quality flag;
							// for example, CalibFlag "<" with Results formatted as "1.25" gives
							// "<1.25".
							if (calibF1 != "")
							{
								dr[rtCol] =  calibF1 + formatRst;
							}
							else
							{
								dr[rtCol] =  quali1 + formatRst;
							}
						}
					}
					dt.AcceptChanges();
				}
			}
		}
		//***********************************************************************************
		//mover all Idents to the Samples tables and 
		//assemble its array table.
		//***********************************************************************************
		public void ResolveIdents(DataSet ds, int splStartRow)
		{
			// Maps an ident name to its Samples column ordinal for this call only, so each name is
			// resolved once per call.
			Hashtable colOrdinalLookUp = new Hashtable();
			DataRelation rel = null;
			DataTable splTbl = null;
			DataTable idTbl = null;
			int idNameCol = -1, idValCol = -1;
			//Get relation from DataSet, works for both DB and file sources.
			rel = ds.Relations["SamplesIdents"];
			
			splTbl = ds.Tables["Samples"];
			idTbl = ds.Tables["IDENT"];
			if (idTbl != null)
			{
				idNameCol = idTbl.Columns.IndexOf("IdentName");
				idValCol = idTbl.Columns.IndexOf("IdentValue");
			}
			// Nothing happens unless the Samples table, the IDENT table, the relation and both
			// ident columns all exist.
			if (splTbl != null && idTbl != null && rel != null && idNameCol != -1 && idValCol != -1)
			{

				string identName;
				int sCol;
				DataRow[] child;
				for (int i = splStartRow; i < splTbl.Rows.Count; i++)
				{
					DataRow r = splTbl.Rows[i];
					child = r.GetChildRows(rel);
					foreach (DataRow childR in child)
					{
						// IdentName is cast to string, so a DBNull name throws.
						identName = (string)childR[idNameCol];
						sCol = GetSplColOrdinal(identName, splTbl, colOrdinalLookUp);
						if (sCol != -1)
						{
							// If two child rows share an ident name, the later one overwrites the
							// earlier value.
							r[sCol] = childR[idValCol];

						}
					}
				}
			}
		}
		/// <summary>
		/// Returns the cached ordinal if present. Otherwise spaces become underscores, e.g. "Lot
		/// No" becomes "Lot_No". An existing, non-restricted column is used and cached, and a
		/// missing column is added as a string column and cached.
		/// </summary>
		private int GetSplColOrdinal(string idtOrgName, DataTable splTbl, Hashtable colOrdinalLookUp)
		{
			//When designing IDT was based on MS excel, which allows space in column name.
			//Oracle does not allow space in column name, so we have to change the spaces,
			//while keeping the orgname as the name for displaying purposes in Globals.
			int colOrd = -1;
			object obj = colOrdinalLookUp[idtOrgName];
			if (obj != null)
			{
				colOrd = (int)obj;
			}
			else
			{
				string idtName = idtOrgName.Replace(" ", "_");
					colOrd = splTbl.Columns.IndexOf(idtName) ;
					if (colOrd != -1)
					{
						//Make sure there is no conficts with the field names in 
						//the Samples table in the database. 
						//If there's a conflict, we need to add "_2" to the end of it .
						if (!mRestrictedColNames.Contains(idtName))
						{
							colOrdinalLookUp.Add(idtOrgName, colOrd);
						}
						else
						{
							// A restricted name such as "Status" is retried as "Status_2", which
							// either matches an existing column or is added. The cache key is then
							// "Status_2", so a lookup of "Status" repeats this redirect each time.
							colOrd = GetSplColOrdinal(idtOrgName + "_2", splTbl, colOrdinalLookUp);
						}
					}
					else
					{
						//Add idt name to the Samples table.
						try
						{
                            splTbl.Columns.Add(idtName, typeof(string));
							colOrd = splTbl.Columns.IndexOf(idtName) ;
							if (colOrd != -1)
							{
								colOrdinalLookUp.Add(idtOrgName, colOrd);
							}
						}
						catch (DuplicateNameException dE)
						{
							// Failures when adding the column are rethrown as BSTierException
							// carrying the attempted column name.
							throw new Topos.ToposExceptions.BSTierException("Duplictate column name. Tried to add Column name - " + idtName, dE);
						}
						catch (SystemException syE)
						{
							throw new Topos.ToposExceptions.BSTierException("Error while trying to add Column name - " + idtName, syE);
						}
					}	

			}
			return colOrd;
		}
		private string formatVal(double val)
		{
			string strVal;
			if (val ==0)
			{
				// Zero is written directly as "0.0" and skips the trimming below.
				strVal = "0.0";
			}
			else
			{
				strVal = Utils.FormatDouble( val, 4);
				int decP = strVal.IndexOf(".");
				if (decP != -1)
				{
					// Strips at most three trailing zeros when the text has a decimal point. For
					// example, "1.2500" becomes "1.25" and "3.0000" becomes "3.0", so a four-place
					// value keeps at least one decimal digit.
					for (int i= 1; i < 4;i ++)
					{
						if (!strVal.EndsWith("0"))
						{ break;	}
						strVal = strVal.Remove(strVal.Length-1, 1);
					}
				}
			}
			return strVal;
		}

		//Builds an arraylist of id's from table tbl column 'idColName'
		// for use in establishing the where clause in data retrieval.
		public ArrayList BuildSampleIDList(DataTable tbl, string idColName)
		{
			// tbl must not be null; the method returns null, not an empty list, when the table has
			// no rows or lacks the column.
			ArrayList tmpIdList = new ArrayList();
			int colOrd = -1;
			if (tbl.Rows.Count > 0)
			{
				colOrd = tbl.Columns.IndexOf(idColName);
				if (colOrd != -1)
				{
					foreach (DataRow r in tbl.Rows)
					{
						// Values are added as stored, including DBNull and duplicates.
						tmpIdList.Add(r[colOrd]);
					}
				}
			}
			if (tmpIdList.Count > 0)
			{
				return tmpIdList;
			}
			return null;
		}
		//used in building WHERE clause 'IN ({0},{0}) for call DB.
		public static string BuildWhereList(ArrayList list)
		{
			// For 3, 7 and 9 this builds "(3,7,9) " with a trailing space; an empty list gives
			// null. Values are inserted unquoted and formatted with the current culture.
			StringBuilder tmpStr = new System.Text.StringBuilder();
			if (list.Count > 0)
			{
				tmpStr.Append("(");
				tmpStr.AppendFormat("{0}", list[0]);
				for (int i = 1; i < list.Count; i++)
				{
					tmpStr.AppendFormat(",{0}",list[i]);
				}
				tmpStr.Append(") ");
				return tmpStr.ToString();
			}
			return null;

		}
		public static string BuildWhereListStr(ArrayList list)
		{
			StringBuilder tmpStr = new System.Text.StringBuilder();
			if (list.Count > 0)
			{
				tmpStr.Append("(");
				// Each value is quoted, with embedded single quotes doubled; for example, O'Neil
				// and A give "('O''Neil','A') ".
				tmpStr.AppendFormat("'{0}'", Convert.ToString(list[0]).Replace("'", "''"));
				for (int i = 1; i < list.Count; i++)
				{
					tmpStr.AppendFormat(",'{0}'", Convert.ToString(list[i]).Replace("'", "''"));
				}
				tmpStr.Append(") ");
				return tmpStr.ToString();
			}
			return null;

		}
	}
	/// <summary>
	/// Storing sample ID and Type. Used to sort the sample ID array per the both
	/// ID and Type: Single -> Ave -> Std (in ascending order).
	/// </summary>
	public struct SampleData
	{
		public int mId;
		public int mType;
		public SampleData(int id, int type)
		{
			mId = id;
			mType= type;
		}
	}
}
