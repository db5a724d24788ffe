using System;
using System.Collections.Generic;

namespace Cyvitix.Base
{
    public class CyvitixURI
    {
        private string s_Uri;
        private string s_Service;
        private string s_Account;
        private string s_Path;
        private string s_ItemID;
        private bool b_IsValid;

        public static string CreateCyvitixUri(
            string service,
            string userAccount,
            string path,
            string itemID)
        {
            if (string.IsNullOrEmpty(path) || path[path.Length - 1] != '/')
                path += '/';

            if (path[0] == '/')
                path = path.Substring(1);

            return "cyvitix://" + service + ":" + userAccount + "/" + path + itemID;
        }

        public string UriString
        {
            get { return s_Uri; }
        }

        public string Service
        {
            get { return s_Service; }
        }

        public string Account
        {
            get { return s_Account; }
        }

        public string Path
        {
            get { return s_Path; }
        }

        public string ItemID
        {
            get { return s_ItemID; }
        }

        public bool IsValidUri
        {
            get { return b_IsValid; }
        }

        /// <summary>
        /// Marked valid with no checks, and Path keeps the caller's text, so "/docs" here would
        /// parse back from UriString as "docs/".
        /// </summary>
        public CyvitixURI(
            string service,
            string userAccount,
            string path,
            string itemID)
        {
            s_Account = userAccount;
            s_Service = service;
            s_Path = path;
            s_ItemID = itemID;
            s_Uri = CreateCyvitixUri(service, userAccount, path, itemID);
            b_IsValid = true;
        }

        /// <summary>
        /// Any early return leaves IsValidUri false with only the earlier fields set, though
        /// UriString is always kept.
        /// </summary>
        public CyvitixURI(string uri)
        {
            s_Uri = uri;
            if (!uri.StartsWith("cyvitix://"))
            {
                return;
            }

            uri = uri.Remove(0, "cyvitix://".Length); // remove the cyvitix: bit

            // For "svc:acct/docs/42", ':' is at 3, so Service is "svc" and "acct/docs/42" remains.
            int indexResult = uri.IndexOf(':');

            if (indexResult <= 0) // cant start with a :
                return;

            s_Service = uri.Substring(0, indexResult);
            uri = uri.Remove(0, indexResult + 1);

            indexResult = uri.IndexOf('/');
            if (indexResult <= 0) // cant start with a / either
                return; 

            s_Account = uri.Substring(0, indexResult);
            uri = uri.Remove(0, indexResult + 1);

            // Everything up to the last '/' is the path, trailing slash included, which matches
            // how CreateCyvitixUri builds it; with no '/', the whole rest is the item ID and the
            // path stays null.
            indexResult = uri.LastIndexOf('/');
            if (indexResult < 0)
            {
                s_ItemID = uri;
            }
            else
            {
                s_Path = uri.Substring(0, indexResult + 1);

                // A trailing '/' leaves ItemID null, so "docs/" gives Path "docs/" and no item.
                if (indexResult + 1 < uri.Length)
                {
                    s_ItemID = uri.Substring(indexResult + 1);
                }
            }
            b_IsValid = true;
        }
    }
}
