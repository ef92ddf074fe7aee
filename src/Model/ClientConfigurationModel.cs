/*
 * Carries four identifiers that are given to the constructor and can be changed later through
 * properties, plus two integer lists that the constructor creates empty.
 */
using System.Collections.Generic;

namespace DataLoader.Common.Model
{
    public class ClientConfigurationModel
    {
        private int clClientId;
        private int clRightMoveId;
        private int clFirmId;
        private short clBranchId;
        /// <summary>
        /// Both lists are created in the constructor and exposed without setters. FeedDbtypes and
        /// ConfiguredDbtypes are therefore never null and always return the same list object, and
        /// callers fill them by adding to that list.
        /// </summary>
        List<int> dbtypes; 
        List<int> spdbtypes;             
             
        
        public ClientConfigurationModel(int cliId, int rMid, int firmId, short branchId)
        {
            dbtypes = new List<int>();
            spdbtypes = new List<int>();
            clClientId = cliId;
            clRightMoveId = rMid;
            clFirmId = firmId;
            clBranchId = branchId;
        }

        public int FirmID
        {
            get { return clFirmId; }
            set { clFirmId = value; }
        }

        public int RightMoveID
        {
            get { return clRightMoveId; }
            set { clRightMoveId = value; }
        }

        public int ClientID
        {
            get { return clClientId; }
            set { clClientId = value; }
        }

        public short BranchID
        {
            get { return clBranchId; }
            set { clBranchId = value; }
        }
        public List<int> FeedDbtypes
        {
            get { return dbtypes; }
           
        }
        public List<int> ConfiguredDbtypes
        {
            get { return spdbtypes; }
           
        }
    }
}
