/*
 * Stands in for a real source in tests. A test fills AllItems, Aliases and FieldsToLoad, runs the
 * code under test, then reads LoadCalls. The other overrides return an empty list, a new
 * StatsObject, false or null.
 */
using System.Collections.Generic;
using Syridor.Chameleon.Shared.Models;
using Syridor.Chameleon.Shared.Repositories;

namespace BackEnd.Tests
{
    // Test helper: a source repository holding items in memory, with its own (case-sensitive)
    // field-type aliases; LoadItemFields adds the fields it is given to the item's Fields.
    internal sealed class MemoryRepository : BaseRepository
    {
        /// <summary>
        /// FieldTypeAliases returns this same dictionary, so entries added later are seen.
        /// </summary>
        public Dictionary<string, string> Aliases = new Dictionary<string, string>();
        public List<FieldModel> FieldsToLoad = new List<FieldModel>();
        /// <summary>
        /// Goes up by one on each LoadItemFields call, so a test can check how often fields were
        /// loaded.
        /// </summary>
        public int LoadCalls;
        protected override IReadOnlyDictionary<string, string> FieldTypeAliases => Aliases;
        public override List<BaseModel> AllItems { get; set; } = new List<BaseModel>();
        public override string ConnectionString { get; set; }
        public override void Init() { }
        public override List<BaseModel> GetTemplates() => new List<BaseModel>();
        public override List<BaseModel> GetItems() => AllItems;
        public override List<BaseModel> GetFields() => new List<BaseModel>();
        public override StatsObject GetStatistics(string nodeId) => new StatsObject();
        public override bool IsMediaItem(BaseModel item) => false;
        public override byte[] GetMediaItemBlob(BaseModel item) => null;
        /// <summary>
        /// Appends FieldsToLoad again on each call, so two calls on one item give two of each
        /// field.
        /// </summary>
        public override void LoadItemFields(BaseModel baseModel) { LoadCalls++; baseModel.Fields.AddRange(FieldsToLoad); }
    }
}
