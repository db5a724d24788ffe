using System;
using System.Collections.Generic;
using System.Text;

namespace Cyvitix.Base
{
    /// <summary>
    /// Selection info for one feature
    /// </summary>
    class FeatureStatInfo
    {
        #region member variables
        private uint i_TopicNo;
        private UInt32 i_UsageCount;
        private bool b_Read;
        private string s_TopicID = "";
        #endregion

        #region properties
        internal string TopicID
        {
            get { return s_TopicID; }
        }
        internal uint TopicNo
        {
            get { return i_TopicNo; }
        }
        internal uint UsageCount
        {
            get { return i_UsageCount; }
            set { i_UsageCount = value; }
        }
        internal bool IsRead
        {
            get { return b_Read; }
            set { b_Read = value; }
        }
        #endregion
        #region construction
        internal FeatureStatInfo(string topicID)
        {
            if(string.IsNullOrEmpty(topicID))
            {
                throw new ArgumentNullException();
            }
            // Exactly four dot-separated parts are required; "1..2.3" still passes this check and
            // fails on the empty part below.
            string[] topicIDs = topicID.Split(new char[]{'.'});
            if(topicIDs.Length != 4)
            {
                throw new ArgumentException(topicID);
            }
            byte[] topicIDArray = new byte[4];
            int index = 0;
            foreach(string tID in topicIDs)
            {
                topicIDArray[index++] = byte.Parse(tID);
            }
            i_TopicNo = BitConverter.ToUInt32(topicIDArray, 0);
            s_TopicID = topicID;
        }
        /// <summary>
        /// Constructor for auto features like back item
        /// </summary>
        internal FeatureStatInfo(uint TopicNo)
        {
            i_TopicNo = TopicNo;
            // Uses the same machine byte order as the string constructor, so a number built there
            // round-trips to the same text.
            byte[] TopicIDArray = BitConverter.GetBytes(i_TopicNo);
            foreach(byte b in TopicIDArray)
            {
                s_TopicID += b + ".";
            }
            // Drops the dot left after the last byte.
            s_TopicID = s_TopicID.Remove(s_TopicID.Length - 1,1);
        }
        #endregion
    }
}
