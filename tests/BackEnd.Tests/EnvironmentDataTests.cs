/*
 * Exercises the environment repository and the import-step models against the Environments data
 * provider that every test sets up afresh. Each test starts from a site list holding one Default
 * site that names the provider, creates environments through the repository, and reads them back
 * by id or title. Child items such as culture mappings, import plans, steps and field mappings are
 * built with the module manager under a parent id and a workflow state, and the repository sees
 * them only after the manager saves. The assertions pin down round trips, refusals of bad input,
 * which children count, their order, and how stored field values become view-model values.
 */
using System;
using System.Linq;
using Syridor.Chameleon.Data.DynamicTypes;
using Syridor.Chameleon.Data.Models;
using Syridor.Chameleon.Data.Models.Environment;
using Syridor.Chameleon.Data.Models.ImportStep;
using Syridor.Chameleon.Data.Repositories;
using Telerik.Lanverel.DynamicModules;
using Telerik.Lanverel.DynamicModules.Model;
using Telerik.Lanverel.Services;
using Telerik.Lanverel.Taxonomies;
using Telerik.Lanverel.Taxonomies.Model;
using Telerik.Lanverel.Utilities.TypeConverters;
using Telerik.OpenAccess;
using Xunit;

namespace BackEnd.Tests
{
    // The host's part, done here: the default site names the provider of the "Environments" module.
    public class EnvironmentDataTests
    {
        /// <summary>
        /// Provider name that the default site hands out for the Environments module, also passed
        /// to DynamicModuleManager.GetManager so that child items land in that same provider.
        /// </summary>
        private const string Provider = "EnvironmentsProvider";
        private readonly EnvironmentRepository _repo;

        /// <summary>
        /// xUnit builds a new instance for every test, so the site list is cleared and refilled
        /// before each one, and the Default site is in place before the repository is created.
        /// </summary>
        public EnvironmentDataTests()
        {
            var sites = SystemManager.CurrentContext.MultisiteContext.Sites;
            sites.Clear();
            var site = new Site { Name = "Default" };
            site.DefaultProviders["Environments"] = Provider;
            sites.Add(site);
            _repo = new EnvironmentRepository();
        }

        /// <summary>
        /// Builds a valid form with a fresh GUID string as SiteId and a fixed address and key;
        /// tests change single fields on the result to make it invalid or to turn it into an edit.
        /// </summary>
        private EnvironmentFormModel Form(string name) => new EnvironmentFormModel
        {
            SiteName = name, LanverelAddress = "http://localhost:5080", SiteId = Guid.NewGuid().ToString(), AccessKey = "key"
        };

        /// <summary>
        /// Creates through the repository, asserts success, then finds the new id by title; Single
        /// throws if the title matches zero or several environments, which is why every caller puts
        /// a new GUID into the name.
        /// </summary>
        private Guid CreateEnvironment(string name)
        {
            Assert.True(_repo.CreateEnvironment(Form(name)));
            return _repo.GetEnvironments().Single(x => x.Title == name).Id;
        }

        /// <summary>
        /// Creates an unsaved item of the given type under parentId in the given workflow state and
        /// sets each (name, value) pair on it; callers must call SaveChanges on the same manager
        /// before reading, and may use the returned item's Id as the parent of further children.
        /// </summary>
        private static DynamicContent Child(DynamicModuleManager manager, Type type, Guid parentId, string state, params (string Name, object Value)[] fields)
        {
            var item = manager.CreateDataItem(type);
            item.SetParent(parentId, null);
            item.SetWorkflowStatus(manager.Provider.ApplicationName, state);
            foreach (var field in fields)
                item.SetValue(field.Name, field.Value);
            return item;
        }

        [Fact]
        public void CreatedEnvironmentReadsBackByIdOnceWithTheDefaultCultureMapping()
        {
            var name = "Env " + Guid.NewGuid();
            var form = Form(name);
            Assert.True(_repo.CreateEnvironment(form));

            var id = _repo.GetEnvironments().Single(x => x.Title == name).Id;
            var environment = _repo.GetEnvironmentById(id);

            // The SiteId string from the form comes back parsed as a Guid.
            Assert.Equal(("http://localhost:5080", "key", new Guid(form.SiteId)), (environment.LanverelAddress, environment.AccessKey, environment.SiteId));
            // No culture mapping was given, yet exactly one comes back: Default, mapping en to en.
            var culture = Assert.Single(environment.CultureMappings);
            Assert.Equal(("Default", "en", "en"), (culture.Title, culture.SourceCulture, culture.TargetCulture));
            Assert.Empty(environment.ImportPlans);
            // An unknown id gives an environment object whose Id is Guid.Empty, not null; reading
            // Id on null would throw here.
            Assert.Equal(Guid.Empty, _repo.GetEnvironmentById(Guid.NewGuid()).Id);
        }

        [Fact]
        public void EditChangesTheStoredEnvironmentAndRefusesMissingOrMalformedInput()
        {
            var id = CreateEnvironment("Env " + Guid.NewGuid());
            // SiteName becomes the Title, so this edit renames the environment; Id is set as a
            // string because the form carries it that way.
            var edit = Form("Edited " + id);
            edit.Id = id.ToString();
            edit.AccessKey = "new-key";

            Assert.True(_repo.EditEnvironment(edit));
            var environment = _repo.GetEnvironmentById(id);
            Assert.Equal(("Edited " + id, "new-key"), (environment.Title, environment.AccessKey));

            // The same edit aimed at an id with no stored environment is refused with false.
            edit.Id = Guid.NewGuid().ToString();
            Assert.False(_repo.EditEnvironment(edit));

            var name = "Bad " + Guid.NewGuid();
            var bad = Form(name);
            // A SiteId that is not a GUID makes creation return false, and the next assert checks
            // that nothing with that title was stored.
            bad.SiteId = "not-a-guid";
            Assert.False(_repo.CreateEnvironment(bad));
            Assert.DoesNotContain(_repo.GetEnvironments(), x => x.Title == name);
        }

        [Fact]
        public void EnvironmentGraphHoldsPublishedCultureMappingsAndPlansByTitle()
        {
            var id = CreateEnvironment("Env " + Guid.NewGuid());
            var manager = DynamicModuleManager.GetManager(Provider);
            // The import-plan type is resolved by its full type name, while culture mappings
            // expose their own ResolvedType.
            var planType = TypeResolutionService.ResolveType("Telerik.Lanverel.DynamicTypes.Model.Environments.Importplan");
            Child(manager, CultureMappings.ResolvedType, id, "Published", ("Title", "German"), ("SourceCulture", "de"), ("TargetCulture", "de-DE"));
            // Unpublished, so it must not show up; with one published mapping present, the Default
            // en mapping from the first test is not returned either.
            Child(manager, CultureMappings.ResolvedType, id, "Unpublished", ("Title", "Old"), ("SourceCulture", "fr"), ("TargetCulture", "fr"));
            // Its field name is written in lower case yet reads back as ImportChildrenDeep, and it
            // is created before the A plan to show that plans are ordered by title, not by
            // creation.
            Child(manager, planType, id, "Published", ("Title", "B plan"), ("importtype", "ImportChildrenDeep"), ("HandleItemId", "h"));
            // The value Custom reads back as ImportType.NotSpecified, as the last assert checks.
            Child(manager, planType, id, "Published", ("Title", "A plan"), ("ImportType", "Custom"));
            // Nothing added above is visible to the repository until this save.
            manager.SaveChanges();

            var environment = _repo.GetEnvironmentById(id);

            var culture = Assert.Single(environment.CultureMappings);
            Assert.Equal(("German", "de", "de-DE"), (culture.Title, culture.SourceCulture, culture.TargetCulture));
            Assert.Equal(new[] { "A plan", "B plan" }, environment.ImportPlans.Select(x => x.Title));
            // Because of the title order, Last is the B plan and First is the A plan.
            var plan = environment.ImportPlans.Last();
            Assert.Equal((ImportType.ImportChildrenDeep, "h", id), (plan.ImportType, plan.HandleItemId, plan.ParentId));
            Assert.Equal(ImportType.NotSpecified, environment.ImportPlans.First().ImportType);
        }

        [Fact]
        public void EnsureKeyCreatesAKeyOnceAndReturnsItAfterwards()
        {
            var parent = Guid.NewGuid();
            var key = "post-" + Guid.NewGuid();

            // EnsureKey is static; the first call for a key and parent creates an entry and
            // returns a non-empty id.
            var created = ItemLookupRepository.EnsureKey(key, parent);

            Assert.NotEqual(Guid.Empty, created);
            // A second call with the same key and parent returns the same id instead of creating
            // another, while a different key under the same parent gets a new id.
            Assert.Equal(created, ItemLookupRepository.EnsureKey(key, parent));
            Assert.NotEqual(created, ItemLookupRepository.EnsureKey(key + "-other", parent));
        }

        [Fact]
        public void StepCarriesItsFieldMappingsWithTheirSpecialType()
        {
            var richText = new Taxon { Title = "Rich Text" };
            // Taxonomies are cleared so that special-types, with two taxa, is the only flat
            // taxonomy; field mappings refer to these taxa by id.
            var taxonomies = TaxonomyManager.GetManager().Taxonomies;
            taxonomies.Clear();
            var special = new FlatTaxonomy { Name = "special-types" };
            special.Taxa.AddRange(new[] { new Taxon { Title = "Image" }, richText });
            taxonomies.Add(special);

            var manager = DynamicModuleManager.GetManager(Provider);
            // The step hangs under a random parent because it is read directly through the view
            // model; StepIndex 2.7 comes back as 2, so the decimal is cut off, not rounded to 3.
            var step = Child(manager, ImportStep.ResolvedType, Guid.NewGuid(), "Published", ("Title", "Posts"), ("Condition", "ItemType"), ("ConditionValue", "Post"), ("StepIndex", 2.7m));
            // Listing the Rich Text taxon id gives the SpecialType RichText, which is the title
            // with its space removed.
            Child(manager, FieldMapping.ResolvedType, step.Id, "Published", ("Title", "Body"), ("SourceFieldName", "post_content"), ("IsKey", true), ("specialtypes", new TrackedList<Guid> { richText.Id }));
            // An empty list gives a null SpecialType, and FallbackToSourceId is stored and read
            // back as the plain string yes.
            Child(manager, FieldMapping.ResolvedType, step.Id, "Published", ("Title", "Name"), ("FallbackToSourceId", "yes"), ("specialtypes", new TrackedList<Guid>()));
            // An id that matches no taxon in special-types also gives null rather than an error.
            Child(manager, FieldMapping.ResolvedType, step.Id, "Published", ("Title", "Gone"), ("specialtypes", new TrackedList<Guid> { Guid.NewGuid() }));
            manager.SaveChanges();

            var model = new ImportStepViewModel(step);

            Assert.Equal(("Posts", 2), (model.Title, model.StepIndex));
            var body = model.FieldMappings.Single(x => x.Title == "Body");
            Assert.Equal(("post_content", true, "RichText"), (body.SourceFieldName, body.IsKey, body.SpecialType));
            var name = model.FieldMappings.Single(x => x.Title == "Name");
            Assert.Equal(("yes", null), (name.FallBackToSourceId, name.SpecialType));
            Assert.Null(model.FieldMappings.Single(x => x.Title == "Gone").SpecialType);
        }

        [Fact]
        public void StepMatchesAnItemTypeIgnoringCaseAndSpaces()
        {
            // A step with no condition matches any item type.
            Assert.True(new ImportStepViewModel().IsStepMatchingItem("anything"));
            // ConditionValue has spaces around it, yet comparing it with post still matches, while
            // page does not.
            var step = new ImportStepViewModel { Condition = ImportStepViewModel.IMPORT_CONDITION_ITEM_TYPE, ConditionValue = " Post " };
            Assert.True(step.IsStepMatchingItem("post"));
            Assert.False(step.IsStepMatchingItem("page"));
            // A condition other than the item-type one never matches, even when the value equals
            // the item type.
            Assert.False(new ImportStepViewModel { Condition = "Other", ConditionValue = "post" }.IsStepMatchingItem("post"));
            // The item-type condition without a value matches nothing.
            Assert.False(new ImportStepViewModel { Condition = ImportStepViewModel.IMPORT_CONDITION_ITEM_TYPE }.IsStepMatchingItem("post"));
        }
    }
}
