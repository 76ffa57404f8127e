// Stand-in for the host framework (Sherpa): a monitor's column filters, built into a DataView row filter.
using System;
using System.Collections;
using System.Text;

namespace Sherpa
{
	/// <summary>Column and condition pairs, such as "Grade" and "= 'A'"; all must hold.</summary>
	[Serializable]
	public class ColFilterList
	{
		ArrayList mColNames = new ArrayList();
		ArrayList mConditions = new ArrayList();

		public int Count
		{
			get { return mColNames.Count; }
		}

		public void Add(string colName, string condition)
		{
			mColNames.Add(colName);
			mConditions.Add(condition);
		}

		public void Clear()
		{
			mColNames.Clear();
			mConditions.Clear();
		}

		public string ColName(int index)
		{
			return (string) mColNames[index];
		}

		public string Condition(int index)
		{
			return (string) mConditions[index];
		}

		/// <returns>the columns the filters name, each once; null without filters</returns>
		public string[] FilterColNames()
		{
			ArrayList names = new ArrayList();
			foreach (string name in mColNames)
			{
				if (!names.Contains(name))
					names.Add(name);
			}
			return names.Count > 0 ? (string[]) names.ToArray(typeof(string)) : null;
		}

		/// <returns>the DataView row filter: "([col] condition) AND ..."</returns>
		public string BuildDataViewFilters()
		{
			StringBuilder filter = new StringBuilder();
			for (int i = 0; i < Count; i++)
			{
				if (i > 0)
					filter.Append(" AND ");
				filter.AppendFormat("([{0}] {1})", ColName(i), Condition(i));
			}
			return filter.ToString();
		}
	}
}
