/*
 * Maps a data type name from a BSTierInfo to a new tier object and reports which names it accepts.
 * GetDataTypeList and GetBSTier share the same two names, so adding a type means changing both.
 */
using System;
using System.Collections;
using Topos.SherpaExceptions;
using Sherpa.SherpaBSTier;
using LorraRio.Data;

namespace LorraRio.Data
{
   public class AddInManager : IAddInMgr
   {
      public AddInManager()
      {
      }

      public BSTier GetBSTier(BSTierInfo bsTierInfo)
      {
         BSTier bst = null;

         // Names are matched exactly and case-sensitively. Any other name, such as "sample",
         // raises an AddInException naming both the type and the add-in.
         if (bsTierInfo.DataTypeName.CompareTo("Sample") == 0)
         {
            bst = new BSTSample();
         }
         else if (bsTierInfo.DataTypeName.CompareTo("Monitor") == 0)
         {
            bst = new BSTMonitor();
         }
         else
         {
            string msg = String.Format("Data Type '{0}' could not be found in Add In '{1}' ", bsTierInfo.DataTypeName, bsTierInfo.AddInName);
            throw new AddInException(msg);
         }
         return bst;
      }

      public ArrayList GetDataTypeList()
      {
         ArrayList list = new ArrayList();
         list.Add("Sample");
         list.Add("Monitor");
         return list;
      }

      public byte[] GetWhat()
      {
         // placeholder: supply the add-in key bytes
         return new byte[64];
      }
   }
}
