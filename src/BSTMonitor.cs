/*
 * Polls a sample data tier on a timer, collects the AnalysisNo values of new or changed rows, and
 * hands them to the base class's data fetch once enough are pending, notifying a client through
 * delegates. Each timer tick first evaluates rows (last row id, row range, optional ident
 * resolution and filtering into SampleIDs), then delivers if no other fetch or evaluation is
 * running. The flags mDataEvalInProgress, mGetDataInProgress and mProcessingData, plus the lock
 * mGetDataLock, coordinate the timer's thread with the UI calls GetMonitorDataUI and
 * GetMonitorDataPending. EstablishProvider and EstablishSetupParams must run before SetupMonitor
 * and StartMonitoring, because these read the provider interfaces and mMonBrwParam.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

using Sherpa.BSTierInterface;
using Sherpa.DataTierInterface;
using Sherpa.SherpaBSTier;

using Topos.TPDataTier;
using Topos.ToposUtilities;
using Topos.ToposExceptions;
using Topos.TPDBConnection;

using System.Data;
using System.Timers;


namespace LorraRio.Data
{	
	public class BSTMonitor : BSTSample, IMonitor, IMonitorBrowser 
	{		
		/// <summary>
		/// These three data-tier interfaces are filled only by EstablishDataTiers and stay null
		/// until a ProviderDia is set.
		/// </summary>
		IGetDataMonitor mIGetMonitorDataSample;
		IGetData mIGetDataIdent;
		IGenPurpose mIGen;

		ProviderDia mProviderDia;

		/// <summary>
		/// The same object as mISetupParams, so SampleIDs, FilterList and ManualWhereList written
		/// here are what the data-tier calls receive.
		/// </summary>
		MonitorBrowserParam mMonBrwParam;
		/// <summary>
		/// Holds a serialized copy of mMonBrwParam only while the query dialog is open, so a cancel
		/// can restore it.
		/// </summary>
		private Stream mSaveBrwParams;

		/// <summary>
		/// Raises Elapsed on a thread-pool thread, so OnTimedEvent runs concurrently with UI calls.
		/// </summary>
		private System.Timers.Timer mMonitorDB;
		DiaUtils mDiaUtils;
		/// <summary>
		/// Scratch table that GetLastRow fills on every tick, and clears first.
		/// </summary>
		DataTable mLastTbl;
		/// <summary>
		/// Rows of the current tick only; it is cleared before each range fetch.
		/// </summary>
		DataTable mMonTbl;
		DataSet mDS;
		DataView mDataView;

		bool mTest;
		int  mTestLastId = -1;
		/// <summary>
		/// Number of pending sample ids needed before a delivery; SetupMonitor forces it to 1 in
		/// real-time mode.
		/// </summary>
		int  mRequestedSampleCnt;
		/// <summary>
		/// Highest row id already evaluated; -1 means none yet.
		/// </summary>
		int  mLastProcID = -1;
		/// <summary>
		/// SampleIDs count at the end of the previous tick, used to detect that pending samples are
		/// still growing.
		/// </summary>
		int  mLastEvalSampleCnt;
		/// <summary>
		/// Failures counted since the last delivery or start; messages go out only while it is
		/// below mErrorOverrunMax, so with 5 just the first four failures are reported.
		/// </summary>
		int  mErrorOverrunCnt;
		bool mDataEvalInProgress;
		bool mGetDataInProgress;
		bool mProcessingData;
		int  mErrorOverrunMax = 5;

		/// <summary>
		/// Guards SampleIDs and the base fetch between the timer thread and the UI methods.
		/// </summary>
		object mGetDataLock;
		/// <summary>
		/// Serializes calls to the message delegate across threads.
		/// </summary>
		object mMsgLock;

		/// <summary>
		/// One argument object reused by every new-data notification via Init.
		/// </summary>
		MonitorDataEventArg mMonitorDataEventArg;
		MonNewDataHandler	mDelegateNewData;
		MonMessageHandler	mDelegateMessage;
		MonPendingCntHandler mDelegatePendingCnt;


		#region Constructor
		/// <summary>
		/// Turns off delete, requery, append and refresh and marks the tier as a stopped monitor;
		/// the timer is created disabled, and SetupMonitor later replaces its 4 s interval.
		/// </summary>
		public BSTMonitor() : base() 
		{
			mDeleteEnabled   = false;
			mRequeryEnable   = false;
			mAppendEnable    = false;
			mRefreshEnable   = false;

			mIsMonitorMode    = true;
			mIsMonitorRT = false;
			mIsMonitorStarted = false;

			mTest			 = false;

			mDiaUtils		 = new DiaUtils();

			mLastTbl		 = new DataTable();
			mMonTbl			 = new DataTable();
			mDS				 = new DataSet();

			mGetDataLock	 = new Object();
			mMsgLock		 = new Object();

			mMonitorDataEventArg = new MonitorDataEventArg();

			if(! mTest)
				mMonitorDB = new System.Timers.Timer(4000);
			else
				mMonitorDB = new System.Timers.Timer(6000);

			mMonitorDB.Elapsed += new ElapsedEventHandler(OnTimedEvent);
		}

		#endregion
		
		#region Dispose
		/// <summary>
		/// Releases only the timer, stopping it first so no further ticks start.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			if(disposing && mMonitorDB != null)
			{
				mMonitorDB.Enabled = false;
				mMonitorDB.Close();
				mMonitorDB.Dispose();
			}
		}

		#endregion

		#region Build Data Ident Where List
		/// <summary>
		/// Builds a quoted IN-style list of a column's values, doubling single quotes; ids 12 and
		/// O'Hara give " ('12','O''Hara') ". Returns null when the table is empty or lacks the
		/// column.
		/// </summary>
		private string BuildManualWhereList(DataTable tbl, string idColName) 
		{
			StringBuilder sbWhereLst = null;
			int idInx = -1;

			if(tbl.Rows.Count > 0)
			{		
				idInx = tbl.Columns.IndexOf(idColName);

				if(idInx != -1)
				{
					foreach(DataRow row in tbl.Rows)
					{
						string idValue = Convert.ToString(row[idInx]).Replace("'", "''");

						if(sbWhereLst == null)
						{
							sbWhereLst = new StringBuilder();
							sbWhereLst.AppendFormat(" ('{0}'", idValue);
						}
						else
						{		
							sbWhereLst.AppendFormat(",'{0}'", idValue);
						}
					}

					sbWhereLst.Append(") ");
		
					return sbWhereLst.ToString();
				}
			}

			return null;
		}

		#endregion

		#region Protected Methods

		/// <summary>
		/// Does nothing until EstablishProvider has set mProviderDia; the interfaces are assigned
		/// before the base call.
		/// </summary>
		protected override void EstablishDataTiers()
		{
			if(mProviderDia != null)
			{
				mIGetMonitorDataSample = mProviderDia.GetMonitorSample();
				mIGetDataIdent         = mProviderDia.GetIdents();
				mIGen                  = mProviderDia.GetGenPurpose();

				base.EstablishDataTiers();
			}
		}

		protected override IBSTierSetup InvokeBSTierSetup()
		{
			// since this BST does not have user input
			// we don't use this call
			return null;
		}

		/// <summary>
		/// Creates empty parameters and makes mMonBrwParam and mISetupParams the same object.
		/// </summary>
		protected override ISetupParams EstablishSetupParams()
		{	
			mMonBrwParam = new MonitorBrowserParam();
			mISetupParams = mMonBrwParam;
			return mISetupParams;
		}

		/// <summary>
		/// Reads a MonitorBrowserParam from the stream with QueryParamBinder, turning any
		/// serialization, invocation or system failure, or a null result, into a BSTierException.
		/// </summary>
		protected override ISetupParams EstablishSetupParams(Stream stream)
		{
			try
			{
				BinaryFormatter bf = new BinaryFormatter();
				bf.Binder = new QueryParamBinder();
				mMonBrwParam = (MonitorBrowserParam) bf.Deserialize(stream);
		
				if(mMonBrwParam == null)
					throw new BSTierException("Failed reading Query Parameters");
			}
			catch (SerializationException ex)
			{
				throw new BSTierException("Failed reading Query Parameters", ex);
			}
			catch (System.Reflection.TargetInvocationException ex)
			{
				throw new BSTierException("Failed reading Query Parameters", ex);
			}
			catch (SystemException ex)
			{
				throw new BSTierException("Failed reading Query Parameters", ex);
			}

			// the 2nd time through mMonBrwParam is non-null
			if(mMonBrwParam != null)
				mISetupParams = mMonBrwParam;

			return mISetupParams;
		}

		protected override void EstablishDepSessionObjects()
		{
			// since this BST is multi-session it doesn't have dependent
			// ashore/afloat objs

		}
		#endregion
		#region Public Methods
		/// <summary>
		/// The null check covers a null ProviderRef; a provider of another type fails in the cast
		/// instead.
		/// </summary>
		public override void EstablishProvider(DBConnection dbCon)
		{
			base.EstablishProvider(dbCon);
			mProviderDia = (ProviderDia)ProviderRef;
			
			if(mProviderDia == null)
				throw new BSTierException("Failed to get a valid database provider");
		}

		/// <summary>
		/// Always returns an empty set; real fetches call base.GetData directly in GetMonitorData
		/// and GetMonitorDataPending.
		/// </summary>
		protected override DataSet GetData()
		{	
			return new DataSet();
		}

		#endregion

		#region Private Methods

		// Since its possible that the samples requested did not come back after the
		// inner join there is no guarantee that all requested will get resolved. So I decided
		// to do the filtering in this manner.
		private void ApplyFilters(ArrayList sampleIDs, int sampleIdIndex)
		{
			bool columnsFound = true;

			// With no filter columns nothing is added to sampleIDs, so in filtered mode no samples
			// are queued.
			string[] colNames = mMonBrwParam.FilterList.FilterColNames();
		
			if(colNames != null)
			{
				// Make sure columns names in filter match columns names in table
				foreach(string col in colNames)
				{
					// A single filter column absent from the fetched table skips filtering for the
					// whole tick.
					if(!mMonTbl.Columns.Contains(col))
					{
						columnsFound = false;
						break;
					}
				}

				if(columnsFound)
				{
					string dvFilter;
					// The view is attached only for this evaluation and detached in finally, so
					// mMonTbl can be cleared or moved into mDS on later ticks.
					mDataView.Table = mMonTbl;

					try
					{
						dvFilter = mMonBrwParam.FilterList.BuildDataViewFilters();
						mDataView.RowFilter = dvFilter;

						if(mDataView.Count > 0)
						{
							for(int k=0; k < mDataView.Count; k++)
							{
								// Only rows passing the filter contribute their id column value to
								// the pending list.
								sampleIDs.Add(mDataView[k][sampleIdIndex]);
							}
						}
								
					}
					catch (EvaluateException ex)
					{
						// A bad filter expression is reported like other failures but does not
						// stop the tick.
						mErrorOverrunCnt++;
						if(mErrorOverrunCnt < mErrorOverrunMax)
							SendMonitorMessage(new MonitorMsgEventArg(
								"Monitor Filter - Invalid Expression " + ex.Message));
					}
					catch (DataException ex)
					{
						mErrorOverrunCnt++;
						if(mErrorOverrunCnt < mErrorOverrunMax)
							SendMonitorMessage(new MonitorMsgEventArg(
								"Monitor Filter - " + ex.Message));
					}
					catch (SystemException ex)
					{
						mErrorOverrunCnt++;
						if(mErrorOverrunCnt < mErrorOverrunMax)
							SendMonitorMessage(new MonitorMsgEventArg(
							"Monitor Filter - " + ex.Message));
						
					}
					finally
					{
						mDataView.RowFilter = null;
						mDataView.Table = null;
					}
				}
			}
		}
		#endregion

		#region Event Handler
		/// <summary>
		/// Runs on every timer tick in two phases: evaluate new rows into SampleIDs, then deliver
		/// them when enough are pending; each phase swallows and reports its own failures.
		/// </summary>
		private void OnTimedEvent(Object sender, ElapsedEventArgs e)
		{
			int lastId = -1;

			
			// Evaluation is skipped while a previous evaluation or a delivery is still running.
			if(!mDataEvalInProgress && !mGetDataInProgress)  
			{
				try
				{
					mDataEvalInProgress = true;

					mLastTbl.Clear();
					lastId = mIGetMonitorDataSample.GetLastRow(mLastTbl, mISetupParams);
					// only for debugging
					if(mTest)
						lastId = mLastProcID + 1;

					// New data exists only when the last row id grew; with mLastProcID 100 and
					// lastId 105 the range 100 to 105 is fetched.
					if(lastId > mLastProcID)
					{	
						// We need to clear the entire Monitor table each time 
						// because we can't be guaranteed the data came back intact on the last pass

						mMonTbl.Clear();
						// Pass a range of sampleIDs so we get both newly registered samples as well
						// as updates against previously registered samples
						int rowsFetched = mIGetMonitorDataSample.GetDataRowRange(
							mMonTbl, mISetupParams, mLastProcID, lastId);

						// Advanced before the rows are evaluated, so an exception further down
						// does not cause this range to be requested again.
						mLastProcID = lastId;
						
						if(rowsFetched > 0 && mMonBrwParam != null && 
							mMonTbl != null && mMonTbl.Rows.Count > 0) 
						{
							// Without an AnalysisNo column nothing is queued and no pending-count
							// event is raised.
							int analysisNoInx = mMonTbl.Columns.IndexOf("AnalysisNo");

							if(analysisNoInx != -1)
							{
								// We're getting into threading issue here with GetMonitorData modiying
								// monitorSampleIDs, so lock it up.
								lock(mGetDataLock)
								{
									if(mDataView == null) // time for data eval
									{	
										foreach(DataRow row in mMonTbl.Rows)
										{
											mMonBrwParam.SampleIDs.Add(row[analysisNoInx]);
										}
									}
									else
									{
										// Status and type are translated and idents resolved
										// before ApplyFilters, so filter expressions see the
										// translated and resolved values.
										mDiaUtils.TranslateSampleStatus(mMonTbl, 0);
										mDiaUtils.TranslateSampleType(mMonTbl, 0);

										// Put on the shared parameters that GetSessionData
										// receives, then set back to null once the ident step
										// ends.
										mMonBrwParam.ManualWhereList = 
											BuildManualWhereList(mMonTbl, "AnalysisNo");
										
										if(mMonBrwParam.ManualWhereList != null) 
										{	
											mIGetDataIdent.GetSessionData(mDS, mISetupParams);
									
											if(mDS.Tables.Contains("IDENT"))
											{
												DataTable identTbl = mDS.Tables["IDENT"];

												// Since the Ident stuff has the wrong Section Names we
												// can use that stuff.
												if(identTbl != null && identTbl.Rows.Count > 0) 
												{
													// A DataTable can belong to one DataSet at a time,
													// so mMonTbl is added only for the relation and
													// removed in finally.
													mDS.Tables.Add(mMonTbl);
													try
													{
														AddRelation(mDS , 
															"Samples", "AnalysisNo", "IDENT", "AnalysisNo" , 
															"SamplesIdents", false);

														mDiaUtils.ResolveIdents(mDS, 0);
													}
													finally
													{
														// the monitor table goes back out even if resolving failed, else every later pass fails
														if(mDS.Relations.Contains("SamplesIdents"))
															mDS.Relations.Remove("SamplesIdents");
														mDS.Tables.Remove(mMonTbl);
													}
												}
												
												// Dropping IDENT leaves mDS empty for the next
												// tick's GetSessionData.
												if(identTbl != null)
													mDS.Tables.Remove("IDENT");
											}

											mMonBrwParam.ManualWhereList = null;
										}

										// sets up a "filtered" list of samples (from which the monitor
										// client will query 
										ApplyFilters(mMonBrwParam.SampleIDs, analysisNoInx);
									}
								}
								
								// The requested sampled count could be met, but the
								// rows pending are still increasing
								if(mDelegatePendingCnt != null && 
									mRequestedSampleCnt > 1 &&
									mMonBrwParam.SampleIDs.Count > mLastEvalSampleCnt)
								{
									mDelegatePendingCnt.Invoke(
										new MonitorStatEventArg(mMonBrwParam.SampleIDs.Count));
								}
							}
						}
				
					}

					// Cleared on the normal path here and in each catch below, never in a finally.
					mDataEvalInProgress = false;
				}
				catch(Topos.TPDataTier.DataTierException ex)
				{
					mErrorOverrunCnt++;
					mDataEvalInProgress = false;
					if(mErrorOverrunCnt < mErrorOverrunMax)
						SendMonitorMessage(new MonitorMsgEventArg(new BSTierException(
							"Failed getting Monitor Data", ex)));
				}
				catch(BSTierException ex)
				{
					mErrorOverrunCnt++;
					mDataEvalInProgress = false;
					if(mErrorOverrunCnt < mErrorOverrunMax)
						SendMonitorMessage(new MonitorMsgEventArg(new BSTierException(
							"Failed getting Monitor Data", ex)));
				}
				catch (SystemException ex)
				{
					mErrorOverrunCnt++;
					mDataEvalInProgress = false;
					if(mErrorOverrunCnt < mErrorOverrunMax)
						SendMonitorMessage(new MonitorMsgEventArg(new BSTierException(
							"Failed getting Monitor Data", ex)));
				}
			}

			// Delivery needs both phases idle, no delivery in progress, and at least
			// mRequestedSampleCnt pending ids.
			if(!mDataEvalInProgress && !mGetDataInProgress && !mProcessingData && 
				mMonBrwParam.SampleIDs.Count >= mRequestedSampleCnt) 
			{
				mGetDataInProgress = true;
				mProcessingData = true;
				try
				{
					if(mDelegateNewData != null)
					{
						// A delivery attempt with a listener resets the error count, so later
						// failures are reported again.
						mErrorOverrunCnt = 0;
					
						// Non-real-time mode fetches the pending samples and asks the client to
						// default each one.
						if(!mIsMonitorRT) 
						{
							// Change 9.23.2003 In non RT discreet browsing mode, loop through samples
							// and send _Default data back
							lock(mGetDataLock)
							{
								GetMonitorData();
								mGetDataInProgress = false;
							}

							mMonitorDataEventArg.Init(MonitorAcqType.DefaultEach, false);
							mDelegateNewData.Invoke(mMonitorDataEventArg); 
						

							mProcessingData = false;
						}	
						else if(mDataSet.Tables.Count == 0) 
						{	
							// Real-time mode with an empty result set fetches once, restarting
							// AppendId at 0.
							AppendId = 0;

							lock(mGetDataLock)
							{
								GetMonitorData();
								mGetDataInProgress = false;
							}

							mMonitorDataEventArg.Init(MonitorAcqType.DefaultEach, false);
							mDelegateNewData.Invoke(mMonitorDataEventArg); 
							mProcessingData = false;
						}
						else
						{
							// Real-time mode with data already fetched only notifies the client;
							// SampleIDs is not cleared on this path.
							mMonitorDataEventArg.Init(MonitorAcqType.Realtime, true);
							mDelegateNewData.Invoke(mMonitorDataEventArg); 
							mProcessingData = false;
						}
				
						if(mTest)
							mLastProcID = mTestLastId;
					}
				}
				catch(Topos.TPDataTier.DataTierException ex)
				{
					mErrorOverrunCnt++;
					if(mErrorOverrunCnt < mErrorOverrunMax)
						SendMonitorMessage(new MonitorMsgEventArg(new BSTierException(
							"Failed getting Monitor Data", ex)));
				}
				catch(BSTierException ex)
				{
					mErrorOverrunCnt++;
					if(mErrorOverrunCnt < mErrorOverrunMax)
						SendMonitorMessage(new MonitorMsgEventArg(new BSTierException(
							"Failed getting Monitor Data", ex)));
				}
				catch (SystemException ex)
				{
					mErrorOverrunCnt++;
					if(mErrorOverrunCnt < mErrorOverrunMax)
						SendMonitorMessage(new MonitorMsgEventArg(new BSTierException(
							"Failed getting Monitor Data", ex)));
				}
				finally
				{
					// Both flags are reset even after a failure, so later ticks can deliver again.
					mGetDataInProgress = false;
					mProcessingData = false;
				}
			}
			// If we've hit our stride, but data is still coming in, almost certainly a processing delay
			else if(mMonBrwParam.SampleIDs.Count > mRequestedSampleCnt &&
				mMonBrwParam.SampleIDs.Count > mLastEvalSampleCnt) 
			{
				// Warns when pending ids exceed the requested count and are still growing; {0} is
				// the pending count and {1} the requested count.
				mErrorOverrunCnt++;
				// Write something to the processing delay number
				if(mErrorOverrunCnt < mErrorOverrunMax)
					SendMonitorMessage(new MonitorMsgEventArg(
						string.Format("Requested sample count of {1} has been exceeded and could result " + 
							"in a processing delay. " +
							"Samples pending - {0}.\n" + 
							"Possible causes - \n" + 
							"1. Something has interupted the processing of the last Monitor set of " + 
							"samples, such as a request for user input, or\n" +
							"2. Another long-running LabSpeed operation was started in a different Session, " +
							"such as loading a large number of samples.", mMonBrwParam.SampleIDs.Count,
						mRequestedSampleCnt)));
			}

			// Recorded on every tick, so growth is always measured against the previous tick.
			mLastEvalSampleCnt = mMonBrwParam.SampleIDs.Count;
		}
		#endregion

		#region Public Monitor UI Methods
		/// <summary>
		/// Callers hold mGetDataLock; SampleIDs is cleared whether or not the fetch succeeded, and
		/// system exceptions pass up to the caller.
		/// </summary>
		private bool GetMonitorData()
		{
			bool gotData = false;
			
			try
			{
				mDataSet = base.GetData();
				gotData = true;
			}
			catch(Topos.TPDataTier.DataTierException ex)
			{
				mErrorOverrunCnt++;
				if(mErrorOverrunCnt < mErrorOverrunMax)
					SendMonitorMessage(new MonitorMsgEventArg(new BSTierException(
						"Failed getting instrument Data", ex)));
			}
			catch(BSTierException ex)
			{
				mErrorOverrunCnt++;
				if(mErrorOverrunCnt < mErrorOverrunMax)
					SendMonitorMessage(new MonitorMsgEventArg(new BSTierException(
						"Failed getting instrument Data", ex)));
			}
			finally
			{
				// This needs to be cleared after the data gets pulled, otherwise monitor thread
				// will fetch same sample lists.
			
				if(mMonBrwParam != null)
				{
					mMonBrwParam.SampleIDs.Clear();
				}
				
			}

			return gotData;
		}
		
		// This call is invoked from the Monitor Client UI
		public bool GetMonitorDataUI()
		{
			bool gotData = false;

			// Runs the base append steps in this order, incrementing AppendId before
			// AppendDefault, ahead of the fetch.
			AppendState();
			AppendSetup();
			AppendId++;
			AppendDefault();

			lock(mGetDataLock)
			{
				gotData = GetMonitorData();
				// Clears the flag even though this method never sets it, releasing any delivery
				// the timer marked in progress.
				mGetDataInProgress = false;
			}
			return gotData;
		}


		
		/// <summary>
		/// Fetches and delivers pending samples on demand in non-real-time mode; returns false with
		/// no fetch when one is already running, no ids are pending, or real-time mode is on.
		/// </summary>
		public bool GetMonitorDataPending()
		{	
			bool gotData = false; 
			
			if(!mGetDataInProgress) 
			{
				mGetDataInProgress = true;
				mProcessingData = true;

				if(mMonBrwParam.SampleIDs.Count > 0 && !mIsMonitorRT) 
				{
					try
					{
						lock(mGetDataLock)
						{
							// Goes straight to the base fetch, so pending ids are cleared in
							// finally even on failure.
							mDataSet = base.GetData();
							mGetDataInProgress = false;
						}
						// Change 9.23.2003 for non RT discreet browsing mode, used to default each
						//    every time notfied of data


						mMonitorDataEventArg.Init(MonitorAcqType.DefaultEach, false);
						mDelegateNewData.Invoke(mMonitorDataEventArg);
						mProcessingData = false;
						gotData = true;
					}
					catch(Topos.TPDataTier.DataTierException ex)
					{
						mErrorOverrunCnt++;
						if(mErrorOverrunCnt < mErrorOverrunMax)
							SendMonitorMessage(new MonitorMsgEventArg(new BSTierException(
								"Failed getting instrument Data", ex)));
					}
					catch(BSTierException ex)
					{
						mErrorOverrunCnt++;
						if(mErrorOverrunCnt < mErrorOverrunMax)
							SendMonitorMessage(new MonitorMsgEventArg(new BSTierException(
								"Failed getting instrument Data", ex)));
					}
					finally
					{
						// This needs to be cleared after the data gets pulled, otherwise monitor thread
						// will fetch same sample lists.
						
						if(mMonBrwParam != null)
							mMonBrwParam.SampleIDs.Clear();

						mGetDataInProgress = false;
						mProcessingData = false;
					}
				}
			}

			return gotData;
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// The monitor acts as its own dependent session object.
		/// </summary>
		public override object GetDepSessionObject()
		{
			return this;
		}

		
		/// <summary>
		/// Each setter accepts only the first handler; a later call returns false and keeps the
		/// existing one.
		/// </summary>
		public bool SetNewDataDelegate(MonNewDataHandler newdata)
		{
			if(mDelegateNewData == null)
			{
				mDelegateNewData = newdata;
				return true;
			}

			return false;
		}

		public bool SetMessageDelegate(MonMessageHandler messageHandle)
		{
			if(mDelegateMessage == null)
			{
				mDelegateMessage = messageHandle;
				return true;
			}

			return false;
		}

		public bool SetPendingCntDelegate(MonPendingCntHandler cntHandler)
		{
			if(mDelegatePendingCnt == null)
			{
				mDelegatePendingCnt = cntHandler;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Does nothing and returns false unless mIGen is set; the connection test runs before any
		/// state is reset or the timer enabled.
		/// </summary>
		public bool StartMonitoring()
		{
			try
			{
				// Test DB connection before kicking off thread
				if(mIGen != null)
				{
					mIGen.TestConnection();
				
					mMonTbl.Clear();
					mGetDataInProgress = false;
					mDataEvalInProgress = false;
					mProcessingData = false;
					mErrorOverrunCnt    = 0;
					mLastEvalSampleCnt  = 0;

					mDataSet = new DataSet();
					mIGetMonitorDataSample.ClearSQLStatements(); // Clears cached data
					// Sets the baseline to the current last row so only later rows are reported; a
					// result of -1 keeps the previous baseline.
					int lastRow= mIGetMonitorDataSample.GetLastRow(mMonTbl, mISetupParams);
					if(lastRow != -1)
						mLastProcID = lastRow;

					// For debugging
					if(mTest)
						mLastProcID = mTestLastId;

					if(mMonBrwParam != null)
						mMonBrwParam.SampleIDs.Clear();
					mMonitorDB.Enabled = true;
				}
			}
			catch(Topos.TPDataTier.DataTierException ex)
			{
				// Only data-tier failures are caught and reported; other exceptions propagate
				// after the finally.
				if(mDelegateMessage != null)
					SendMonitorMessage(new MonitorMsgEventArg(new BSTierException(
						"Database Test Connection failure, Make sure SQL Server is running and there are no network problems", ex)));
			}
			finally
			{	
				// Reflects whether the timer actually started.
				mIsMonitorStarted = mMonitorDB.Enabled;
			}

			return mMonitorDB.Enabled;
		}

		public bool StopMonitoring()
		{
			mMonitorDB.Enabled = false;
			mIsMonitorStarted = false;

			// Always false after disabling.
			return mMonitorDB.Enabled;
		}

		public bool MonitorStatus()
		{
			mIsMonitorStarted = mMonitorDB.Enabled;
			return mMonitorDB.Enabled;
		}
		
		/// <summary>
		/// Interval is in seconds, so 5 gives a 5000 ms tick; a DataView is created only when
		/// filters exist, which switches OnTimedEvent to the resolve-and-filter path.
		/// </summary>
		public void SetupMonitor(bool isMonRT, int interval, int sampleCnt)
		{
			mMonitorDB.Interval = interval*1000;
			mIsMonitorRT = isMonRT;
			mRequestedSampleCnt = sampleCnt;

			if(isMonRT)
				mRequestedSampleCnt = 1;

			mDataView = null;

			if(mMonBrwParam.FilterList != null && mMonBrwParam.FilterList.Count > 0) 
				mDataView = new DataView();
		}

		public bool SetupMonitorQuery() 
		{
			// Shows the modal query dialog; a false GetChangeStatus result restores the parameters
			// saved beforehand, and that value is returned.
			MonitorBrowserDlg monitorBrwDlg = new MonitorBrowserDlg(this,
				mISetupParams, this);

			// Backup previous query settings incase user cancels out 
			mSaveBrwParams = new MemoryStream();
			mMonBrwParam.Save(mSaveBrwParams);
			
			// The dialog is given mMonBrwParam's own FilterList.
			monitorBrwDlg.FilterList = mMonBrwParam.FilterList;
			monitorBrwDlg.ShowDialog();

			bool cancel = monitorBrwDlg.GetChangeStatus();
			monitorBrwDlg.Dispose();

			// If user cancels out, restore previous setting
			if(!cancel && mSaveBrwParams != null && mSaveBrwParams.Length > 0) 
			{
				try
				{
					mSaveBrwParams.Position = 0;
					// Reading back through EstablishSetupParams replaces mMonBrwParam and
					// mISetupParams with the saved copy.
					BaseISetupParams = EstablishSetupParams(mSaveBrwParams);
				}
				catch (Topos.ToposExceptions.BSTierException ex)
				{
					mErrorOverrunCnt++;
					mDataEvalInProgress = false;
					if(mErrorOverrunCnt < mErrorOverrunMax)
						SendMonitorMessage(new MonitorMsgEventArg(new BSTierException(
							"Failed restoring Monitor browser parameters", ex)));
				}
				catch (SystemException ex)
				{
					mErrorOverrunCnt++;
					mDataEvalInProgress = false;
					if(mErrorOverrunCnt < mErrorOverrunMax)
						SendMonitorMessage(new MonitorMsgEventArg(new BSTierException(
							"Failed restoring Monitor browser parameters", ex)));
				}
				finally
				{
					if(mSaveBrwParams != null) 
					{
						mSaveBrwParams.Close();
						mSaveBrwParams = null;
					}
				}
			}

			// Closes the backup on the path where no restore happened.
			if(mSaveBrwParams != null) 
			{
				mSaveBrwParams.Close();
				mSaveBrwParams = null;
			}
			
			return cancel;
		}


		/// <summary>
		/// No-op without a message delegate; the lock keeps the timer and UI threads from invoking
		/// it at once.
		/// </summary>
		protected void SendMonitorMessage(MonitorMsgEventArg evArg) 
		{
			if(mDelegateMessage != null)
			{	
				lock(mMsgLock)
				{
					mDelegateMessage.Invoke(evArg);
				}
			}
		}

		public override void AddMonitorMessage(string msg)
		{
			SendMonitorMessage(new MonitorMsgEventArg(msg));
		}

		public override void AddMonitorSampleStatus(string msg)
		{
			// The second argument marks the message as a sample status.
			SendMonitorMessage(new MonitorMsgEventArg(msg, true));
		}

		public void MonitorDispose() 
		{	
			Dispose(true);
		}

		public void MonitorBrowser(DataSet ds) 
		{}

		/// <summary>
		/// A filter list that exists but is empty is deleted; a null list is left alone.
		/// </summary>
		public void MonitorSaveBrParams(DataSet ds) 
		{
			if(mMonBrwParam.FilterList != null && mMonBrwParam.FilterList.Count == 0)
				mMonBrwParam.DeleteFilterList();
		}
		#endregion
	}
}
