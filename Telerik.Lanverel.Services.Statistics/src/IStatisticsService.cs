using System;
using System.Collections.Generic;
using System.Linq;

namespace Telerik.Lanverel.Services.Statistics
{
    /// <summary>
    /// The read and write contract for sentences and content relations. Filter and groupBy
    /// arguments are passed as plain strings, so their syntax is whatever the implementation
    /// accepts.
    /// </summary>
    public interface IStatisticsService
    {
        #region Sentences

        /// <summary>
        /// Writes the sentence.
        /// </summary>
        /// <param name="sentence">The sentence.</param>
        void WriteSentence(ISentence sentence);

        /// <summary>
        /// Determines whether provided sentence was previously stored.
        /// </summary>
        /// <param name="sentenceSubject">The sentence subject.</param>
        /// <param name="sentenceVerb">The sentence verb.</param>
        /// <param name="sentenceObject">The sentence object.</param>
        /// <returns>
        ///   <c>true</c> if sentence was written; otherwise, <c>false</c>.
        /// </returns>
        bool WasSentenceWritten(ISentenceSubject sentenceSubject, string sentenceVerb, ISentenceObject sentenceObject);

        /// <summary>
        /// Gets the sentences.
        /// </summary>
        /// <param name="sentenceSubject">The sentence subject.</param>
        /// <param name="sentenceVerb">The sentence verb.</param>
        /// <param name="sentenceObject">The sentence object.</param>
        /// <returns>List of found sentences.</returns>
        IEnumerable<ISentence> GetSentences(ISentenceSubject sentenceSubject, string sentenceVerb, ISentenceObject sentenceObject);

        /// <summary>
        /// Gets the queryable sentences.
        /// </summary>
        /// <returns>The queryable of sentences.</returns>
        IQueryable<ISentence> GetSentences();

        /// <summary>
        /// Returns the last sentence given a specified filter.
        /// </summary>
        /// <param name="sentenceSubject">The sentence subject.</param>
        /// <param name="sentenceVerb">THe sentence verb.</param>
        /// <param name="filter">The filter condition.</param>
        ISentence GetLastSentenceForSubject(ISentenceSubject sentenceSubject, string sentenceVerb, string filter);

        /// <summary>
        /// Creates new sentence instance.
        /// </summary>
        ISentence CreateSentence();

        /// <summary>
        /// Creates the sentence subject.
        /// </summary>
        /// <param name="key">The key.</param>
        ISentenceSubject CreateSentenceSubject(string key);

        /// <summary>
        /// Creates the sentence subject.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="provider">The provider.</param>
        /// <param name="type">The type.</param>
        ISentenceSubject CreateSentenceSubject(Guid id, string provider, string type);

        /// <summary>
        /// Creates the sentence object.
        /// </summary>
        /// <param name="key">The key.</param>
        ISentenceObject CreateSentenceObject(string key);

        /// <summary>
        /// Creates the sentence object.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="provider">The provider.</param>
        /// <param name="type">The type.</param>
        ISentenceObject CreateSentenceObject(Guid id, string provider, string type);

        /// <summary>
        /// Gets the page visit log mode, which determines if the system will log sentences for this.
        /// </summary>
        PageVisitLogMode GetPageLogMode();
#endregion

        #region Content relations
        /// <summary>
        /// Updates the content relation.
        /// </summary>
        void UpdateContentRelation(IContentRelation contentRelation);

        /// <summary>
        /// Removes the relations that have relations with the passed deleted item either as objects or as subject.
        /// </summary>
        /// <param name="deletedItemId">The id of the deleted item that needs to be checked if it still has associated content relations.</param>
        void RemoveAffectedContentRelations(Guid deletedItemId);

        /// <summary>
        /// Returns a count of relations rather than materializing them, so callers can check the
        /// size before asking for ids.
        /// </summary>
        int GetContentRelationsCount(string filter, string groupBy);
        

        /// <summary>
        /// The three id queries below each return one column of the matching relations: object ids,
        /// subject ids, or relation keys.
        /// </summary>
        IEnumerable<Guid> GetContentRelationObjectIds(string filter);

        IEnumerable<Guid> GetContentRelationSubjectIds(string filter);

        IEnumerable<Guid> GetContentRelationKeys(string filter);
        #endregion
    }
}
