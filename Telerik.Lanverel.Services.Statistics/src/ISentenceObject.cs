using System;

namespace Telerik.Lanverel.Services.Statistics
{
    /// <summary>
    /// The object side of a sentence. Unlike the subject, its Key has a setter, so an object built
    /// from an id, provider and type can later be given a key as well.
    /// </summary>
    public interface ISentenceObject
    {
        /// <summary>
        /// Gets the key of the object.
        /// </summary>
        /// <value>The key of the object.</value>
        string Key { get; set; }

        /// <summary>
        /// Gets the id of the object.
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// Gets the provider of the object.
        /// </summary>
        string Provider { get; }
        
        /// <summary>
        /// Gets the type of the object.
        /// </summary>
        string Type { get; }
    }

}
