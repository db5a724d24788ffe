/*
 * Tracks a usage count and a read flag for one topic, which can be identified either by a
 * four-part dotted ID or by a 32-bit number. Each constructor derives the other form with
 * BitConverter, so the byte order follows the machine's endianness.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Cyvitix.Base
{
    internal class FeatureStatInfo
    {
        uint i_TopicNo;
        string s_TopicID = "";
        uint i_UsageCount;
        bool b_Read;

        #region Properties
        internal string TopicID
        {
            get
            {
                return s_TopicID;
            }
        }
        internal uint TopicNo
        {
            get
            {
                return i_TopicNo;
            }
        }
        internal uint UsageCount
        {
            get
            {
                return i_UsageCount;
            }
            set
            {
                i_UsageCount = value;
            }
        }
        internal bool IsRead
        {
            get
            {
                return b_Read;
            }
            set
            {
                b_Read = value;
            }
        }
        #endregion
        #region Constructors
        internal FeatureStatInfo(string topicID)
        {
            if (string.IsNullOrEmpty(topicID))
            {
                throw new ArgumentNullException();
            }

            string[] a_ID = topicID.Split('.');
            // Exactly four dot-separated parts are required, and Byte.Parse throws unless each
            // part is a whole number from 0 to 255.
            if (a_ID.Length != 4)
            {
                throw new ArgumentException(topicID);
            }
            
            byte[] a_b = new byte[4];
            int i = 0;
            foreach (String s in a_ID)
            {
                a_b[i++] = Byte.Parse(s);
            }

            i_TopicNo = BitConverter.ToUInt32(a_b, 0);
            s_TopicID = topicID;
        }
        internal FeatureStatInfo(uint TopicNo)
        {
            i_TopicNo = TopicNo;

            byte[] a_b = BitConverter.GetBytes(i_TopicNo);
            foreach (byte b in a_b)
            {
                s_TopicID += b + ".";
            }

            s_TopicID = s_TopicID.Remove(s_TopicID.Length - 1, 1);
        }
        #endregion
    }
}
