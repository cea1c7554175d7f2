// Does the CMS host's part for the host-loaded libraries, on the host stand-in (stubs/Lanverel.Host):
// it sets up the default site, then runs the environment, lookup-key, comment and widget-designer code.
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Progress.Lanverel.Renderer.Designers;
using Progress.Lanverel.Renderer.Designers.Attributes;
using Syridor.Chameleon.Data.Models.Environment;
using Syridor.Chameleon.Data.Repositories;
using Syridor.Chameleon.Shared.Utils;
using Telerik.Lanverel.Services;
using Telerik.Lanverel.Services.Comments.Proxies;

// Plays the host's part for the host-loaded libraries and prints what each one gives back. It
// registers a site under the default site name whose Environments module maps to
// EnvironmentsProvider. It then creates, edits and reads back one environment through
// EnvironmentRepository, and asks ItemLookupRepository twice for the key of one source id. Next it
// wraps a message that contains markup in a CommentProxy. Last, it lists the designer categories,
// sections and properties that PropertiesConfigurator builds for HeroWidgetModel. The edit takes
// its Id from the environment the create stored, so the create has to run first.
var site = new Site { Name = Constants.DefaultSiteName };
site.DefaultProviders["Environments"] = "EnvironmentsProvider";
SystemManager.CurrentContext.MultisiteContext.Sites.Add(site);

var repository = new EnvironmentRepository();
var form = new EnvironmentFormModel { SiteName = "Staging", LanverelAddress = "http://localhost:5080", SiteId = Guid.NewGuid().ToString(), AccessKey = "key-1" };
Console.WriteLine($"Created: {repository.CreateEnvironment(form)}");

// Single throws unless GetEnvironments returns exactly one environment, so this step expects the
// create above to be the only one stored.
form.Id = repository.GetEnvironments().Single().Id.ToString();
form.SiteName = "Staging (edited)";
Console.WriteLine($"Edited: {repository.EditEnvironment(form)}");

var environment = repository.GetEnvironmentById(new Guid(form.Id));
Console.WriteLine($"Read back: {environment.Title} at {environment.LanverelAddress}, site {environment.SiteId}");
foreach (var culture in environment.CultureMappings)
    Console.WriteLine($"  Culture mapping {culture.Title}: {culture.SourceCulture} -> {culture.TargetCulture}");
Console.WriteLine($"  Import plans: {environment.ImportPlans.Count}");

var first = ItemLookupRepository.EnsureKey("wp-post-42", environment.Id);
var second = ItemLookupRepository.EnsureKey("wp-post-42", environment.Id);
// Both calls pass the same source id and environment id; the line shows whether the second call
// gave back the first key.
Console.WriteLine($"Lookup key wp-post-42: {first}, again: {second}, same: {first == second}");

var author = new AuthorProxy("Ann", "ann@example.org");
var comment = new CommentProxy("Nice <b>post</b><script>alert(1)</script>", "thread-1", author, "127.0.0.1");
Console.WriteLine($"Comment message: {comment.Message}");

// The renderer host builds the configurator with its default value resolver and asks for a widget's designer.
var configurator = new PropertiesConfigurator(Array.Empty<IPropertyConfigurator>(), new DefaultValueResolver());
foreach (var category in configurator.GetPropertiesHierarchy(typeof(HeroWidgetModel), "Hero", null))
    foreach (var section in category.Sections)
    {
        Console.WriteLine($"Designer {category.Name} / {section.Name}:");
        // A property without a default prints as none, and its extra Properties entries print as
        // key=value pairs joined by commas.
        foreach (var property in section.Properties)
            Console.WriteLine($"  {property.Title} ({property.Type}, default {property.DefaultValue ?? "none"}): "
                + string.Join(", ", property.Properties.Select(p => $"{p.Key}={p.Value}")));
    }

/// <summary>
/// Content is named before Display here, although Layout, the only Display property, is declared
/// first.
/// </summary>
[SectionsOrder("Content", "Display")]
public class HeroWidgetModel
{
    [ContentSection("Display"), DefaultValue(HeroLayout.Narrow)]
    public HeroLayout Layout { get; set; }

    [ContentSection("Content", 1), Required, StringLength(80)]
    public string Heading { get; set; }

    [ContentSection("Content", 2), DisplayName("Items shown"), DefaultValue(3)]
    public int ItemCount { get; set; }
}

public enum HeroLayout { Wide, [Description("Narrow column")] Narrow }
