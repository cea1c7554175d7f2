/*
 * Plain settable data holder for IContentRelation; every member is an auto-property with no checks
 * and no defaults beyond the type's own.
 */
using System;

namespace Telerik.Lanverel.Services.Statistics
{
    public class ContentRelationProxy : IContentRelation
    {
        public Guid Key { get; set; }
        public Guid ObjectId { get; set; }
        public string ObjectType { get; set; }
        public string ObjectProvider { get; set; }
        /// <summary>
        /// Any string is accepted; StatisticsConstants.ContentRelationTypes defines only Contains.
        /// </summary>
        public string RelationType { get; set; }
        public Guid SubjectId { get; set; }
        public string SubjectType { get; set; }
        public string SubjectProvider { get; set; }
    }
}
