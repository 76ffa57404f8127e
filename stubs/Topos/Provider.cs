// Stand-in for the host framework (Topos): the database providers a data tier opens on the host's connection.
using System.Data.SqlClient;
using Topos.TPDBConnection;

namespace Topos.TPDataTier
{
	public abstract class Provider
	{
		/// <summary>Opens the provider on the connection the host gives the session.</summary>
		public abstract void Open(DBConnection dbCon);
	}
}

namespace Topos.PIDefs
{
	public class ProviderSQLServer : Topos.TPDataTier.Provider
	{
		public SqlConnection Connection { get; private set; }

		public bool IsCriticalEncryption { get; private set; }

		public override void Open(DBConnection dbCon)
		{
			Connection = new SqlConnection(dbCon.ConnectionString);
			IsCriticalEncryption = dbCon.IsCriticalEncryption;
		}
	}
}
