// SQL Server replacement of the host framework stand-in (Topos): Microsoft SQL Server cannot be had, so each
// SqlCommand runs on the SQLite file that the connection's Data Source names, attached as schema "dia".
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;
using Topos.Data;

namespace Topos.TPDataTier
{
	public class MSSQLServer
	{
		public MSSQLServer(SqlConnection connection)
		{
			Connection = connection;
		}

		public SqlConnection Connection { get; private set; }

		public string TableName { get; set; }

		public string PrimaryKey { get; set; }

		/// <summary>Connection errors do not name the database.</summary>
		public bool RestrictConnectionErrorMsg { get; set; }

		/// <returns>the number of rows loaded into the table TableName of the DataSet</returns>
		public int LoadDataSet(DataSet dataSet, SqlCommand command)
		{
			return Load(command, delegate(SqliteDataAdapter adapter) { return adapter.Fill(dataSet, TableName); });
		}

		/// <returns>the number of rows loaded into the table</returns>
		public int LoadDataTable(DataTable table, SqlCommand command)
		{
			return Load(command, delegate(SqliteDataAdapter adapter) { return adapter.Fill(table); });
		}

		private int Load(SqlCommand command, Func<SqliteDataAdapter, int> fill)
		{
			string file = Connection.DataSource;
			if (!File.Exists(file))
				throw new DataTierException(RestrictConnectionErrorMsg ? "Cannot open the database"
					: String.Format("Cannot open the database '{0}': no such file", file));
			try
			{
				using (SqliteConnection sqlite = SqlServerDialect.Attach(file))
				using (SqliteDataAdapter adapter = new SqliteDataAdapter(SqlServerDialect.Translate(command, sqlite)))
				{
					return fill(adapter);
				}
			}
			catch (SqliteException ex)
			{
				throw new DataTierException(ex.Message, ex);
			}
		}
	}
}

namespace Topos.Data
{
	/// <summary>Runs SQL Server's SQL text on SQLite.</summary>
	public static class SqlServerDialect
	{
		static readonly Regex SelectTop = new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s", RegexOptions.IgnoreCase);

		/// <summary>An open connection with the database file attached as schema dia.</summary>
		public static SqliteConnection Attach(string file)
		{
			SqliteConnection sqlite = new SqliteConnection("Data Source=:memory:");
			sqlite.Open();
			using (SqliteCommand attach = new SqliteCommand("ATTACH DATABASE @File AS dia", sqlite))
			{
				SqliteParameter name = new SqliteParameter();
				name.ParameterName = "@File";
				name.Value = file;
				attach.Parameters.Add(name);
				attach.ExecuteNonQuery();
			}
			return sqlite;
		}

		/// <summary>The command in SQLite's dialect: SELECT TOP n ... becomes SELECT ... LIMIT n.</summary>
		public static SqliteCommand Translate(SqlCommand command, SqliteConnection sqlite)
		{
			string text = command.CommandText;
			Match top = SelectTop.Match(text);
			if (top.Success)
				text = "SELECT " + text.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;

			SqliteCommand result = new SqliteCommand(text, sqlite);
			foreach (SqlParameter parameter in command.Parameters)
			{
				SqliteParameter copy = new SqliteParameter();
				copy.ParameterName = parameter.ParameterName;
				copy.Value = parameter.Value;
				result.Parameters.Add(copy);
			}
			return result;
		}
	}
}
