/*
 * Checks the add-in manager's entry points: the data types it lists in order, the tier class it
 * builds for each known type name, the AddInException for an unknown name, and how a tier's
 * connection test ends when the database file is missing.
 */
using Sherpa.SherpaBSTier;
using Topos.SherpaExceptions;
using Topos.ToposExceptions;
using Topos.TPDBConnection;
using LorraRio.Data;
using Xunit;

namespace LorraRio.Tests
{
	public class AddInTests
	{
		[Fact]
		public void ListsTheDataTypesAndMakesATierForEachRefusingOthers()
		{
			IAddInMgr addIn = new AddInManager();
			Assert.Equal(new object[] { "Sample", "Monitor" }, addIn.GetDataTypeList().ToArray());
			Assert.IsType<BSTSample>(addIn.GetBSTier(new BSTierInfo("LorraRio", "Sample")));
			Assert.IsType<BSTMonitor>(addIn.GetBSTier(new BSTierInfo("LorraRio", "Monitor")));
			AddInException ex = Assert.Throws<AddInException>(() => addIn.GetBSTier(new BSTierInfo("LorraRio", "Spectrum")));
			Assert.Contains("'Spectrum'", ex.Message);
		}

		[Fact]
		public void ConnectionTestPassesOnADatabaseAndReportsAMissingFile()
		{
			using (TestDatabase db = new TestDatabase())
			{
				db.Open("Sample").TestConnection();
				BSTier missing = new AddInManager().GetBSTier(new BSTierInfo("LorraRio", "Sample"));
				// The connection names a file that does not exist. MSSQLServer.Load checks
				// File.Exists before any query, so the BSTierException is expected to carry the
				// unrestricted "no such file" text.
				missing.OpenSession(new DBConnection("Data Source=" + db.File + ".missing"));
				BSTierException ex = Assert.Throws<BSTierException>(() => missing.TestConnection());
				Assert.Contains("no such file", ex.Message);
			}
		}
	}
}
