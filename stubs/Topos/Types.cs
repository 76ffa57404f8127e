// Stand-in for the host framework (Topos): connection description, provider type, utilities.
using System.Data.SqlClient;

namespace Topos.DatabaseTypes
{
	public enum ProviderType { Oracle }
}

namespace Topos.TPDBConnection
{
	/// <summary>A database connection as the host hands it to a data tier.</summary>
	public class DBConnection
	{
		public DBConnection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public string ConnectionString { get; private set; }

		/// <summary>The connection asks for encryption: its errors must not show where it connects.</summary>
		public bool IsCriticalEncryption
		{
			get { return new SqlConnectionStringBuilder(ConnectionString).Encrypt; }
		}
	}
}

namespace Topos.Utility
{
	public class Utils
	{
		public static string FormatDouble(double val, int numdecs)
		{
			return val.ToString("F" + numdecs);
		}
	}
}

namespace Topos.ToposUtilities
{
	public enum MonitorAcqType { DefaultEach, Realtime }
}
