using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Telerik.Lanverel.Personalization
{
    /// <summary>
    /// Segment services contracts
    /// </summary>
    public interface IPersonalizationService
    {
        /// <summary>
        /// Obtain a single segment personalization properties. The name should be returned as defined in the segment shared attribute of the ExtendedControlData wrapper. 
        /// </summary>
        /// <param name="pageDataId">The Id of the user page data</param>
        /// <returns>The ISegment of the default widget</returns>
        ISegment GetUserSegment(Guid pageDataId);

        /// <summary>
        /// Returns a dictionary of the control data Id, which is the widget Id to segment Id.
        /// </summary>
        /// <param name="pageSegmentsLookup">The page segments lookup</param>
        /// <param name="pageSegmentsFromTemplatesLookup">The page segments from templates lookup</param>
        /// <param name="controlsToTrack">The controlsToTrack</param>
        /// <param name="keys">The keys</param>
        /// <param name="raiseEvents">The raiseEvents</param>
        /// <param name="currentPageNodeUrl">The currentPageNodeUrl</param>
        /// <param name="correlationId">The correlationId</param>
        /// <returns>The IDictionary{Guid, Guid} of segment Ids with coresponding widget Id</returns>
        IDictionary<Guid, Guid> GetWidgetSegmentIds(ILookup<Guid, Guid> pageSegmentsLookup,
            ILookup<Guid, Guid> pageSegmentsFromTemplatesLookup, IEnumerable<Guid> controlsToTrack,
            NameValueCollection keys = null, bool raiseEvents = false, string currentPageNodeUrl = null, string correlationId = null);

        /// <summary>
        /// Obtain the IsPagePersonalizationTarget property for a single page
        /// </summary>
        /// <param name="pageId">The Id of the page</param>
        /// <param name="pageUrl">The url of the page</param>
        /// <returns>The bool value if page contains personalizable control</returns>
        [Obsolete("Use IsPagePersonalizationTarget(Guid pageId) or IsURLPersonalizationTarget(string pageUrl) instead")]
        bool IsPagePersonalizationTarget(Guid pageId, string pageUrl);

        /// <summary>
        /// Checks is the page personalizable. This method relies on the Cached discovery result.
        /// </summary>
        bool IsPagePersonalizationTarget(Guid pageId);

        /// <summary>
        /// Checks does an URL belong to a personalizable page. This method relies on the Cached discovery result.
        /// </summary>
        bool IsUrlPersonalizationTarget(string pageUrl);

        /// <summary>
        /// Obtain the list of segments
        /// </summary>
        /// <returns>Returns the list of segments</returns>
        IList<ISegment> GetAllSegments();

        /// <summary>
        /// Obtain if segment criterai are a match
        /// </summary>
        /// <param name="segmentId">SegmentId used for criteria evaluations</param>
        /// <returns>Bool if segment criteria are a match</returns>
        bool IsSegmentCriteriaMatch(Guid segmentId);
    }
}
