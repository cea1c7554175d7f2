using System;

namespace Telerik.Lanverel.Services.Statistics
{
    /// <summary>
    /// One recorded statistic in subject, verb, object form, such as a visitor who has visited a
    /// page. Each side can be named by a key or by an id, provider and type, and it carries five
    /// string metafields plus one int, double, decimal, bool and DateTime metafield. The value-type
    /// metafields cannot be null, so unset ones read as their defaults, for example zero, false or
    /// DateTime.MinValue, and are indistinguishable from values that were really stored.
    /// </summary>
    public interface ISentence
    {
        /// <summary>
        /// Gets or sets the subject key of this sentence.
        /// </summary>
        string SubjectKey { get; set; }

        /// <summary>
        /// Gets or sets the subject id of this sentence.
        /// </summary>
        Guid SubjectId { get; set; }

        /// <summary>
        /// Gets or sets the subject provider of this sentence.
        /// </summary>
        string SubjectProvider { get; set; }

        /// <summary>
        /// Gets or sets the subject type of this sentence.
        /// </summary>
        string SubjectType { get; set; }

        /// <summary>
        /// Gets or sets the subject string metafield 1.
        /// </summary>
        string SubjectStringMetaField1 { get; set; }

        /// <summary>
        /// Gets or sets the subject string metafield 2.
        /// </summary>
        string SubjectStringMetaField2 { get; set; }

        /// <summary>
        /// Gets or sets the subject string metafield 3.
        /// </summary>
        string SubjectStringMetaField3 { get; set; }

        /// <summary>
        /// Gets or sets the subject string metafield 4.
        /// </summary>
        string SubjectStringMetaField4 { get; set; }

        /// <summary>
        /// Gets or sets the subject string metafield 5.
        /// </summary>
        string SubjectStringMetaField5 { get; set; }

        /// <summary>
        /// Gets or sets the subject int metafield.
        /// </summary>
        int SubjectIntMetaField { get; set; }

        /// <summary>
        /// Gets or sets the subject double metafield.
        /// </summary>
        double SubjectDoubleMetaField { get; set; }

        /// <summary>
        /// Gets or sets the subject decimal metafield.
        /// </summary>
        decimal SubjectDecimalMetaField { get; set; }

        /// <summary>
        /// Gets or sets the subject boolean metafield.
        /// </summary>
        bool SubjectBoolMetaField { get; set; }

        /// <summary>
        /// Gets or sets the subject datetime metafield.
        /// </summary>
        DateTime SubjectDateTimeMetaField { get; set; }

        /// <summary>
        /// Gets or sets the verb of this sentence.
        /// </summary>
        string Verb { get; set; }
        
        /// <summary>
        /// Gets or sets the object key of this sentence.
        /// </summary>
        string ObjectKey { get; set; }

        /// <summary>
        /// Gets or sets the object id of this sentence.
        /// </summary>
        Guid ObjectId { get; set; }

        /// <summary>
        /// Gets or sets the object provider of this sentence.
        /// </summary>
        string ObjectProvider { get; set; }

        /// <summary>
        /// Gets or sets the object type of this sentence.
        /// </summary>
        string ObjectType { get; set; }

        /// <summary>
        /// Gets or sets the object string metafield 1.
        /// </summary>
        string ObjectStringMetaField1 { get; set; }

        /// <summary>
        /// Gets or sets the object string metafield 2.
        /// </summary>
        string ObjectStringMetaField2 { get; set; }

        /// <summary>
        /// Gets or sets the object string metafield 3.
        /// </summary>
        string ObjectStringMetaField3 { get; set; }

        /// <summary>
        /// Gets or sets the object string metafield 4.
        /// </summary>
        string ObjectStringMetaField4 { get; set; }

        /// <summary>
        /// Gets or sets the object string metafield 5.
        /// </summary>
        string ObjectStringMetaField5 { get; set; }

        /// <summary>
        /// Gets or sets the object int metafield.
        /// </summary>
        int ObjectIntMetaField { get; set; }

        /// <summary>
        /// Gets or sets the object double metafield.
        /// </summary>
        double ObjectDoubleMetaField { get; set; }

        /// <summary>
        /// Gets or sets the object decimal metafield.
        /// </summary>
        decimal ObjectDecimalMetaField { get; set; }

        /// <summary>
        /// Gets or sets the object boolean metafield.
        /// </summary>
        bool ObjectBoolMetaField { get; set; }

        /// <summary>
        /// Gets or sets the object datetime metafield.
        /// </summary>
        DateTime ObjectDateTimeMetaField { get; set; }

        /// <summary>
        /// Gets or sets the time stamp.
        /// </summary>
        DateTime TimeStamp { get; set; }
    }
}
