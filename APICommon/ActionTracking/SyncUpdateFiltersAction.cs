using APICommon.Common;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// A filter added (Add true) or removed (Add false) on one device, to be repeated on the others.
    /// </summary>
    public class SyncUpdateFiltersAction
    {
        public DLL_Filter Filter { get; set; }
        public bool Add { get; set; }
    }
}
