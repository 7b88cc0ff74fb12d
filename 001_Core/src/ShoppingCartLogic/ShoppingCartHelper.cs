using System;
using System.Collections.Generic;
using System.Reflection;
using APICommon.ActionTracking;
using APICommon.Common;
using log4net;

namespace Core.ShoppingCartLogic
{
    /// <summary>
    /// Builds the links that put shortlist tracks into a store's cart, for the program to open in
    /// the browser; the store's view-cart link is TrackDatasource.GetViewCartURL.
    /// </summary>
    public static class ShoppingCartHelper
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static ApplicationLogic _applicationLogic;

        public static void SetAppLogic(ApplicationLogic applicationLogic)
        {
            _applicationLogic = applicationLogic;
        }

        /// <summary>
        /// The links that add the tracks to the datasource's cart in the preferred format (lossless
        /// or not, from the settings): one link for them all when the store's cart takes several
        /// items at once, otherwise one per track. Tracks with no price from this store, or no
        /// catalogue number for it, are left out. The addition is recorded as an
        /// ActionAddToStoreCart.
        /// </summary>
        public static List<string> GetAddTracksToCartURLs(TrackDatasource datasource, List<DLL_Track> tracks)
        {
            var storeName = datasource.GetName();
            var lossless = _applicationLogic.GetApplicationSettings().bPreferredFormatIsLossless;
            var storeTracks = tracks.FindAll(track => track.Prices.Exists(price => String.Equals(price.Source, storeName)));
            var urls = new List<string>();

            if (storeTracks.Count == 0)
            {
                return urls;
            }

            if (datasource.CartIsMultiItemCapable)
            {
                var url = datasource.GetAddTracksToCartURL(storeTracks, lossless);

                if (!String.IsNullOrEmpty(url))
                {
                    urls.Add(url);
                }
            }
            else
            {
                foreach (var track in storeTracks)
                {
                    var url = datasource.GetAddTrackToCartURL(track, lossless);

                    if (!String.IsNullOrEmpty(url))
                    {
                        urls.Add(url);
                    }
                }
            }

            LogWriter.Debug("[" + urls.Count + "] add to cart links for [" + storeTracks.Count + "] tracks at [" + storeName + "]");

            if (urls.Count > 0)
            {
                _applicationLogic.GetDataAccessManager().SaveAction(
                    new ActionAddToStoreCart(0, DateTime.Now, ActionStatus.Pending, new AddToStoreCartData { Store = storeName, Tracks = storeTracks }));
            }

            return urls;
        }
    }
}
