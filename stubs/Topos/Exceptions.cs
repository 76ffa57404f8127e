// Stand-in for the host framework (Topos): the exceptions the add-in throws and catches.
using System;

namespace Topos.ToposExceptions
{
	public class BSTierException : Exception
	{
		public BSTierException(string message) : base(message) {}
		public BSTierException(string message, Exception inner) : base(message, inner) {}
	}
}

namespace Topos.TPDataTier
{
	public class DataTierException : Exception
	{
		public DataTierException(string message) : base(message) {}
		public DataTierException(string message, Exception inner) : base(message, inner) {}
	}
}

namespace Topos.SherpaExceptions
{
	public class AddInException : Exception
	{
		public AddInException(string message) : base(message) {}
	}
}
