/*
 * Hands out the data-access objects for samples, sample repeats, elements, repeats, idents,
 * monitor samples and general-purpose queries, all built on the provider's SQL Server connection.
 * Each getter returns null while Connection is null. Otherwise it creates a new object on that
 * connection and copies the provider's IsCriticalEncryption value into its
 * RestrictConnectionErrorMsg setting, so every loader uses the same error-message policy. The
 * IGetData getters also store the object they create in a field, replacing the previous one on
 * each call.
 */
using System.Data.SqlClient;
using Topos.ToposExceptions;
using Topos.PIDefs;
using Topos.TPDataTier;
using Sherpa;
using Sherpa.BSTierInterface;
using Sherpa.DataTierInterface;

namespace LorraRio.Data
{
    public class ProviderDia : ProviderSQLServer 
    {
        /// <summary>
        /// Overwritten by each IGetData getter with the loader it is about to return.
        /// </summary>
        IGetData iGetData;

        public ProviderDia()
        {
        }

        public IGetData GetSample()
        {
            // With no connection the caller receives null instead of a loader, so the result must
            // be checked before use.
            if (Connection != null)
            {
                iGetData = new SampleSQL (Connection);
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;
                return iGetData; 
            }
            return null;
        }

        public IGetData GetSampleRepeats()
        {
            if (Connection != null)
            {
                iGetData = new SQLSampleRepeats (Connection);
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;
                return iGetData; 
            }
            return null;
        }


        public IGetData GetElements()
        {
            if (Connection != null)
            {
                iGetData = new ElementSQL (Connection);
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;
                return iGetData; 
            }
            return null;
        }

        public IGetData GetRepeats()
        {
            if (Connection != null)
            {
                iGetData = new RepeatSQL (Connection);
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;
                return iGetData; 
            }
            return null;
        }

        public IGetData GetIdents()
        {
            if (Connection != null)
            {
                iGetData = new IdentSQL (Connection);
                iGetData.RestrictConnectionErrorMsg = IsCriticalEncryption;
                return iGetData; 
            }
            return null;
        }

        public IGetDataMonitor GetMonitorSample()
        {
            if (Connection != null)
            {
                // Monitor and general-purpose objects use other interfaces, so they are kept in
                // locals rather than in iGetData.
                IGetDataMonitor iMonGet = new MonitorSampleSQL (Connection);
                iMonGet.RestrictConnectionErrorMsg = IsCriticalEncryption;
                return iMonGet; 
            }
            return null;
        }

        
        public IGenPurpose GetGenPurpose()
        {
            if (Connection != null)
            {
                IGenPurpose iGen = new GenPurposeSQL (Connection);
                iGen.RestrictConnectionErrorMsg = IsCriticalEncryption;
                return iGen; 
            }
            return null;
        }
    }
}
