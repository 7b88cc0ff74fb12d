using System.Collections.Generic;
using APICommon.Common;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Tracks put into one store's cart.
    /// </summary>
    public class AddToStoreCartData
    {
        public string Store { get; set; }
        public List<DLL_Track> Tracks { get; set; }
    }
}
