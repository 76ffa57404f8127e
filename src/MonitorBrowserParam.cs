/*
 * Adds a column filter list to the serializable sample browser parameters. Custom serialization
 * writes the base fields, a version number and the filter list, and the private deserialization
 * constructor reads them back under the same key names. The FilterList property creates an empty
 * list on demand, so readers never get null. DeleteFilterList drops the list and GetNewFilterList
 * replaces it. Save writes the whole object with a binary formatter and wraps serialization
 * failures in a business-tier exception.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Sherpa;
using Sherpa.SherpaBSTier;

namespace LorraRio.Data
{
	[Serializable]
	public class MonitorBrowserParam : SampleBrowserParam, ISerializable
    {
        ColFilterList mFilterList;
        /// <summary>
        /// Written under "MonitorBrowserVersion" so stored parameters carry their format number.
        /// </summary>
        int mVersion = 1;

        public MonitorBrowserParam()
		{
		}

        /// <summary>
        /// Used by the formatter during deserialization; the keys read here must match those
        /// written in GetObjectData.
        /// </summary>
        private MonitorBrowserParam(SerializationInfo info, StreamingContext ctxt) : base (info, ctxt)
        {
            int version = info.GetInt32 ("MonitorBrowserVersion");

            mFilterList = (ColFilterList) info.GetValue ("FilterList", typeof(ColFilterList));
        }

        public override void GetObjectData (SerializationInfo info, StreamingContext ctxt) 
        {
            base.GetObjectData (info, ctxt);

            info.AddValue ("MonitorBrowserVersion", mVersion);

            // As a side effect of saving, an empty list is set to null here, so after
            // serialization the field stays null until FilterList recreates it.
            if (mFilterList != null && mFilterList.Count > 0)
            {
                info.AddValue ("FilterList", mFilterList);
            }
            else
            {
                mFilterList = null;
                info.AddValue ("FilterList", null);
            }
        }


        public ColFilterList FilterList
        {
            get
            {
                // Because the list is created lazily, just reading this property after
                // DeleteFilterList puts a fresh empty list back in place.
                if (mFilterList == null)
                    mFilterList = new ColFilterList();

                return mFilterList;
            }
        }

        public void DeleteFilterList()
        {
            mFilterList = null;
        }

        public ColFilterList GetNewFilterList()
        {
            return mFilterList = new ColFilterList();
        }

        public override void Save(Stream stream)
        {
            try
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Serialize(stream, this);
            }
            catch (SerializationException e)
            {
                throw new Topos.ToposExceptions.BSTierException("Failed Saving Session Query params", e);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                throw new Topos.ToposExceptions.BSTierException("Failed Saving Session Query params", e);
            }
            catch (SystemException e)
            {
                // Catches any other SystemException, such as an IO error from the stream.
                // SerializationException derives from SystemException, so its handler must stay
                // above this one.
                throw new Topos.ToposExceptions.BSTierException("Failed Saving Session Query Params", e);
            }
        }

    }
}
