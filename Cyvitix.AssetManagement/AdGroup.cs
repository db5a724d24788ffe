/*
 * Keeps the ads of one asset group, loaded from XML like any AssetGroup, in an observable list
 * that AddAd and RemoveAd change only while holding a lock on that list.
 */
using System;
using System.Collections.Generic; 
using System.Xml; 
using System.Collections.ObjectModel;
using Cyvitix.Base;

namespace Cyvitix.AssetManagement
{
    public class AdGroup : AssetGroup
    {
        ObservableCollection<Ad> lst_Ads = new ObservableCollection<Ad>();
        public ObservableCollection<Ad> Ads { get { return lst_Ads; } }

        public AdGroup(XmlElement group, string path) : base(group, path)
        {
            
        }


        internal void AddAd(Ad adv)
        {

            lock (lst_Ads)
            {
                // Contains goes by Ad's equality, so adding the same ad again changes nothing.
                if (!lst_Ads.Contains(adv)) lst_Ads.Add(adv);
            }
        }

        internal void RemoveAd(string id)
        {
            Ad removeAd; 
            lock (lst_Ads)
            {
                removeAd = null;
                foreach (Ad ad in lst_Ads)
                {
                    if (ad.ID == id)
                    {
                        removeAd = ad; 
                        break;
                    } 
                } 
                // The removal waits until the loop ends because changing a collection inside
                // foreach throws; an unknown id changes nothing.
                if (removeAd != null) lst_Ads.Remove(removeAd); 
            } 
        }

    }
}
