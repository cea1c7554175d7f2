/*
 * Contract for a typed relation between an object item and a subject item, each given by Guid id,
 * type and provider.
 */
using System;

namespace Telerik.Lanverel.Services.Statistics
{
    public interface IContentRelation
    {
        Guid Key { get; set; }

        Guid ObjectId { get; set; }

        string ObjectType { get; set; }
        string ObjectProvider { get; set; }

        string RelationType { get; set; }

        Guid SubjectId { get; set; }

        string SubjectType { get; set; }
        string SubjectProvider { get; set; }
    }
}
