using System;
using System.IO;
using Mono.Data.Sqlite;
using Sherpa.SherpaBSTier;
using Topos.TPDBConnection;
using LorraRio.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorraRio.Tests
{
	/// <summary>A DIA database made from dia.sql and the test samples, in a file of its own.</summary>
	public sealed class TestDatabase : IDisposable
	{
		public TestDatabase()
		{
			// A new file name for each instance, so no two tests share a database.
			File = Path.Combine(Path.GetTempPath(), "dia-" + Guid.NewGuid().ToString("N") + ".db");
			Execute(ReadScript("dia.sql") + ReadScript("dia-samples.sql"));
		}

		public string File { get; private set; }

		static string ReadScript(string name)
		{
			// The scripts are read from TestData beside the test binaries, so they must be copied
			// there.
			return System.IO.File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", name));
		}

		/// <summary>Runs the script statement by statement.</summary>
		public void Execute(string script)
		{
			using (SqliteConnection con = new SqliteConnection("Data Source=" + File))
			{
				con.Open();
				// Statements are cut at every ';', so a script must not hold one inside a literal.
				foreach (string statement in script.Split(';'))
				{
					// Skips the empty piece after the last ';' and any blank ones.
					if (statement.Replace("\n", "").Trim().Length == 0)
						continue;
					using (SqliteCommand cmd = new SqliteCommand(statement, con))
						cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>Adds an average sample with one Fe value and a Grade ident.</summary>
		public void AddSample(int id, string grade)
		{
			// The values follow the column order of the tables in dia.sql. The id also forms the
			// sample name.
			Execute(String.Format("INSERT INTO ANALYSISHEADER VALUES ({0}, 'N{0}', datetime('now', 'localtime'), 'Fe-10', "
				+ "'SP1', 'Q1', '2', '', '', NULL, NULL, 1, 0); INSERT INTO ANALYSISVALUES VALUES ({0}, 'Fe', 97.0, '%', "
				+ "'SP1', '', ''); INSERT INTO ANALYSISIDENT VALUES ({0}, 'Grade', '{1}');", id, grade));
		}

		/// <summary>A tier of the data type, made by the add-in and opened on this database as the host does.</summary>
		public BSTier Open(string dataType)
		{
			BSTier tier = new AddInManager().GetBSTier(new BSTierInfo("LorraRio", dataType));
			tier.OpenSession(new DBConnection("Data Source=" + File));
			return tier;
		}

		public void Dispose()
		{
			// Every connection is closed by Execute, so the file is free to delete.
			System.IO.File.Delete(File);
		}
	}
}
