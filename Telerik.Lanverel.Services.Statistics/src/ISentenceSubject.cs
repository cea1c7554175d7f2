using System;

namespace Telerik.Lanverel.Services.Statistics
{
	/// <summary>
	/// The subject side of a sentence. It is identified either by a key alone or by an id with a
	/// provider and type.
	/// </summary>
	public interface ISentenceSubject
	{
		/// <summary>
        /// Gets the key of the subject.
        /// </summary>
        string Key { get; }

		/// <summary>
        /// Gets the id of the subject.
        /// </summary>
        Guid Id { get; }

		/// <summary>
        /// Gets the provider of the subject.
        /// </summary>
        string Provider { get; }

		/// <summary>
        /// Gets the type of the subject.
        /// </summary>
        string Type { get; }
	}
}
