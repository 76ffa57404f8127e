/*
 * Holds the filter settings for a sample query: method names, status ids, "name:vversion" quality
 * entries, date range settings and several flags, on top of BrowserParam. It writes itself with a
 * version number through ISerializable and reads older layouts back, converting version 1 status
 * ids and pre-version-4 date fields. Save writes the whole object with BinaryFormatter.
 * QueryParamBinder limits the types that can be bound while reading such data to a fixed set.
 */
using System;
using System.Collections;
using System.Data;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Sherpa;
using Sherpa.DataTierInterface;
using Topos.ToposExceptions;
using System.IO;

namespace LorraRio.Data
{
   [Serializable]
   public class SampleBrowserParam : BrowserParam, ISerializable
   {
      ArrayList mQualityNames;         // names of the qualities to restrict the query with
      ArrayList mSampleStatusIds;      // Ids of the sample status to restrict the query with, added V2
      ArrayList mMethodNames;          // names of the methods to restrict the query with
      DateTimeParams mDateTimeParams;

      bool mGetSinglesAsRepeats = false;  // return singles in group of one when returning repeat lists
      bool mGetSinglesAsSamples = false;  // return singles as samples, added V2
      bool mGetStats = false;             // Get Statistical Information

      /// <summary>
      /// GetObjectData does not write these two lists or mGetElements. After a read they take their
      /// initial values (null, null and true), because field initializers also run in the
      /// serialization constructor.
      /// </summary>
      string mManualWhereList = null;     // Manual where list for 8196 trick.
      string mRepeatWhereList = null;     // Manual where list for retreiving Repeat blncs

      /// <summary>
      /// Always written as SampleBrowserVersion. The reading constructor uses the stored number to
      /// decide which entries exist, so a new entry needs a higher number here and a matching
      /// version check there.
      /// </summary>
      int mVersion = 4;
      bool mGetElements = true;           //  get elements, remove as a sample field, import only

      public SampleBrowserParam()
      {
         mDateTimeParams = new DateTimeParams();
         mQualityNames = new ArrayList();
         mSampleStatusIds = new ArrayList();
         mMethodNames = new ArrayList();
      }

      #region serialization

      /// <summary>
      /// The base constructor runs before this body, so the base StartDate and EndDate used by the
      /// date conversion below come from it. Keys must match GetObjectData exactly, including
      /// "SampleStyleIds", which holds the status ids.
      /// </summary>
      protected SampleBrowserParam(SerializationInfo info, StreamingContext ctxt)
         : base(info, ctxt)
      {
         int version = (int) info.GetValue("SampleBrowserVersion", typeof(int));
         mMethodNames = (ArrayList) info.GetValue("MethodNames", typeof(ArrayList));
         mQualityNames = (ArrayList) info.GetValue("QualityNames", typeof(ArrayList));
         mSampleStatusIds = (ArrayList) info.GetValue("SampleStyleIds", typeof(ArrayList));
         // Created before the version checks because both the old date conversion and LoadItems
         // fill it.
         mDateTimeParams = new DateTimeParams();

         // Layouts before version 4 kept date settings as DateSelectType, DaysSelected and
         // WeeksSelected. These are handed to BackwardCompInit together with the base start and
         // end dates.
         if (version < 4)
         {
            string selectDateType = info.GetString("DateSelectType");
            int daysSelected = info.GetInt32("DaysSelected");
            int weeksSelected = info.GetInt32("WeeksSelected");
            mDateTimeParams.BackwardCompInit(selectDateType, daysSelected, weeksSelected, StartDate, EndDate);
         }

         // backwards compatability, convert version 1 sample status ids to version 2 sample status ids
         // if not converstable toss them
         if (version < 2)
         {
            // Old ids are mapped through ConvertV1StatusToV2Status, and any id that maps to -1 is
            // dropped; a stored list [1, 3, 7] becomes [4, 1].
            if (mSampleStatusIds.Count > 0)
            {
               int newSmplSts;
               ArrayList tmp = new ArrayList();

               foreach (int oldSmplSts in mSampleStatusIds)
               {
                  newSmplSts = ConvertV1StatusToV2Status(oldSmplSts);
                  if (newSmplSts != -1)
                     tmp.Add(newSmplSts);
               }
               mSampleStatusIds = tmp;
            }
         }

         // Entries from later versions are read only when the stored version has them, so a
         // version 1 stream leaves both singles flags and GetStats false.
         if (version >= 2)
         {
            mGetSinglesAsRepeats = info.GetBoolean("GetSinglesAsRepeats");
            mGetSinglesAsSamples = info.GetBoolean("GetSinglesAsSamples");
         }

         if (version >= 3)
         {
            mGetStats = info.GetBoolean("GetStats");
         }

         if (version >= 4)
         {
            mDateTimeParams.LoadItems(info);
         }
      }

      /// <summary>
      /// Writes the base data, then every versioned entry. The date settings go through SaveItems,
      /// and LoadItems reads them back for version 4.
      /// </summary>
      public override void GetObjectData(SerializationInfo info, StreamingContext ctxt)
      {
         base.GetObjectData(info, ctxt);
         info.AddValue("SampleBrowserVersion", mVersion);
         info.AddValue("MethodNames", mMethodNames);
         info.AddValue("QualityNames", mQualityNames);
         info.AddValue("SampleStyleIds", mSampleStatusIds);
         info.AddValue("GetSinglesAsRepeats", mGetSinglesAsRepeats);
         info.AddValue("GetSinglesAsSamples", mGetSinglesAsSamples);
         info.AddValue("GetStats", mGetStats);

         mDateTimeParams.SaveItems(info);
      }

      #endregion
      #region date time params
      public DateTimeParams RefDateTimeParams
      {
         get { return mDateTimeParams; }
      }

      /// <summary>
      /// Computes the range inside the date params, then copies both ends to the base StartDate and
      /// EndDate.
      /// </summary>
      public void InitStartEndDates()
      {
         mDateTimeParams.InitStartEndDate();
         StartDate = mDateTimeParams.StartDate;
         EndDate = mDateTimeParams.EndDate;
      }

      /// <summary>
      /// Copies dates only when refresh params exist and InitStartEndDate reports true; otherwise
      /// StartDate and EndDate keep their previous values.
      /// </summary>
      public void InitRefreshStartEndDates()
      {
         if (RefDateTimeRefreshParams != null)
         {
            if (RefDateTimeRefreshParams.InitStartEndDate())
            {
               StartDate = RefDateTimeRefreshParams.StartDate;
               EndDate = RefDateTimeRefreshParams.EndDate;
            }
         }
      }
      #endregion
      #region properties

      public bool GetElements
      {
         get { return mGetElements; }
         set { mGetElements = value; }
      }

      public bool GetSinglesAsRepeats
      {
         get { return mGetSinglesAsRepeats; }
         set { mGetSinglesAsRepeats = value; }
      }

      public bool GetSinglesAsSamples
      {
         get { return mGetSinglesAsSamples; }
         set { mGetSinglesAsSamples = value; }
      }

      public bool GetStats
      {
         get { return mGetStats; }
         set { mGetStats = value; }
      }

      public ArrayList QualityList
      {
         get { return mQualityNames; }
         set { mQualityNames = value; }
      }

      public ArrayList SampleStatusIdList
      {
         get { return mSampleStatusIds; }
         set { mSampleStatusIds = value; }
      }

      public ArrayList MethodList
      {
         get { return mMethodNames; }
         set { mMethodNames = value; }
      }

      public string ManualWhereList
      {
         get { return mManualWhereList; }
         set { mManualWhereList = value; }
      }

      public string RepeatWhereList
      {
         get { return mRepeatWhereList; }
         set { mRepeatWhereList = value; }
      }

      #endregion
      #region sample status id list management

      // ----- Status Ids -----
      public int SmplStatusPropCount()
      {
         // A null list counts as 0.
         int count = 0;
         if (mSampleStatusIds != null)
            count = mSampleStatusIds.Count;
         return count;
      }
      public void SmplStatusPropClear()
      {
         mSampleStatusIds.Clear();
      }
      public void SmplStatusPropAdd(string status)
      {
         // DiaUtils turns the status text into an id, and text that it maps to -1 is not added.
         int tmp = DiaUtils.SmplStatusToInt(status);
         if (tmp != -1)
            mSampleStatusIds.Add(tmp);
      }
      public string[] SmplStatusPropList()
      {
         // Returns the status names in list order, with each id turned back into text by DiaUtils.
         string[] data = new string[mSampleStatusIds.Count];
         int cnt = 0;
         foreach (int statusID in mSampleStatusIds)
         {
            data[cnt++] = DiaUtils.SmplStatusToString(statusID);
         }
         return data;
      }
      public int[] SmplStatusPropIDList()
      {
         int[] data = new int[mSampleStatusIds.Count];
         int cnt = 0;
         foreach (int statusID in mSampleStatusIds)
         {
            data[cnt++] = statusID;
         }
         return data;
      }

      /// <summary>
      /// Maps only the two version 1 ids, 1 to 4 and 7 to 1. Every other id gives -1, so the caller
      /// drops it.
      /// </summary>
      private int ConvertV1StatusToV2Status(int statusID)
      {
         switch (statusID)
         {
            case 1:
               return 4;
            case 7:
               return 1;
            default:
               break;
         }
         return -1;
      }
      #endregion
      #region method id list management

      // ----- Method Names -----
      public int MethodPropCount()
      {
         int count = 0;
         if (mMethodNames != null)
            count = mMethodNames.Count;
         return count;
      }
      public void MethodPropClear()
      {
         mMethodNames.Clear();
      }
      public void MethodPropAdd(string method)
      {
         mMethodNames.Add(method);
      }
      public string[] MethodPropList()
      {
         string[] data = new string[mMethodNames.Count];
         int cnt = 0;
         foreach (string name in mMethodNames)
         {
            data[cnt++] = name;
         }
         return data;
      }
      #endregion
      #region quality list management

      // ----- Quality Name List -----
      public int QualityPropCount()
      {
         int count = 0;
         if (mQualityNames != null)
            count = mQualityNames.Count;
         return count;
      }
      public void QualityPropClear()
      {
         mQualityNames.Clear();
      }
      public void QualityPropAdd(string quality)
      {
         mQualityNames.Add(quality);
      }
      public string[] QualityPropList()
      {
         string[] data = new string[mQualityNames.Count];
         int cnt = 0;
         foreach (string name in mQualityNames)
         {
            data[cnt++] = name;
         }
         return data;
      }
      #endregion
      #region sample id list management

      // ----- Sample Id List -----
      public int SmplIDPropCount()
      {
         int count = 0;
         if (mSampleStatusIds != null)
            count = base.SampleIDs.Count;
         return count;
      }
      public int[] SmplIDPropIDList()
      {
         // Copies the base SampleIDs into an int array in enumeration order. Each element must be
         // an int, or the cast in foreach throws InvalidCastException.
         int[] data = new int[base.SampleIDs.Count];
         int cnt = 0;
         foreach (int smplid in base.SampleIDs)
         {
            data[cnt++] = smplid;
         }
         return data;
      }
      #endregion

      public override void Save(Stream stream)
      {
         // BinaryFormatter calls GetObjectData to write this object, and failures are rewrapped as
         // BSTierException. SerializationException derives from SystemException, so its catch must
         // come before the SystemException one; the compiler rejects the reverse order.
         try
         {
            BinaryFormatter formatter = new BinaryFormatter();
            formatter.Serialize(stream, this);
         }
         catch (SerializationException ex)
         {
            throw new BSTierException("Failed Saving Session Query params", ex);
         }
         catch (TargetInvocationException ex)
         {
            throw new BSTierException("Failed Saving Session Query params", ex);
         }
         catch (SystemException ex)
         {
            throw new BSTierException("Failed Saving Session Query Params", ex);
         }
      }
   }

   /// <summary>
   /// Reads a query template: lets in only the types that query parameters are written with.
   /// </summary>
   public class QueryParamBinder : SerializationBinder
   {
      /// <summary>
      /// Types are matched by full name only, and the assembly name passed to BindToType is
      /// ignored. Any other type name raises SerializationException, so a new type stored in query
      /// params must be added to this list.
      /// </summary>
      static readonly Type[] mTypes = { typeof(SampleBrowserParam), typeof(MonitorBrowserParam),
         typeof(DateTimeParams), typeof(ColFilterList), typeof(ArrayList) };

      public override Type BindToType(string assemblyName, string typeName)
      {
         foreach (Type type in mTypes)
         {
            if (type.FullName == typeName)
               return type;
         }
         throw new SerializationException("Query Parameters can not hold " + typeName);
      }
   }
}
