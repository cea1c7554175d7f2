/*
 * Compiles C# snippets with the Roslyn scripting API and keeps them in a process-wide cache keyed
 * by a trimmed, case-insensitive name. It then runs them against a FieldMappingScriptContext whose
 * members the script sees as globals. A script must first be stored by Compile or EnsureCompiled
 * under the same name, or RunAsync and Run throw. Clear empties the cache, after which runs fail
 * until the scripts are compiled again. One lock guards the cache and also covers compilation, so
 * concurrent compiles run one after another. Runs take the lock only for the lookup and execute
 * outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Syridor.Odata.Importers.Models;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace Syridor.Odata.Importers
{
    /// <summary>
    /// Compiles and runs C# field mapping scripts with
    /// <see cref="FieldMappingScriptContext"/> as the execution globals.
    /// </summary>
    public static class ImportFieldMappingScriptEngine
    {
        /// <summary>
        /// Because lookups trim the name and ignore case, " Price" and "price" share one entry.
        /// </summary>
        private static readonly Dictionary<string, Script<FieldMappingScriptContext>> Scripts =
            new Dictionary<string, Script<FieldMappingScriptContext>>(StringComparer.OrdinalIgnoreCase);

        private static readonly object Gate = new object();

        public static void Clear()
        {
            lock (Gate)
            {
                Scripts.Clear();
            }
        }

        /// <summary>
        /// Returns an empty list on success. On failure nothing is stored, so a script already
        /// cached under the same name stays in place.
        /// </summary>
        public static IReadOnlyList<string> Compile(string scriptText, string uniqueName)
        {
            if (string.IsNullOrWhiteSpace(uniqueName))
            {
                throw new ArgumentException("uniqueName is required.", nameof(uniqueName));
            }

            var errors = new List<string>();
            lock (Gate)
            {
                try
                {
                    // A null script text is compiled as an empty script.
                    var script = CreateScript(scriptText ?? "");
                    // Compile returns its diagnostics and does not throw, so errors are thrown here.
                    var diagnostics = script.Compile();
                    if (diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error))
                    {
                        throw new CompilationErrorException("The script does not compile.", diagnostics);
                    }
                    // The name is trimmed here and in RunAsync, so both refer to the same entry.
                    Scripts[uniqueName.Trim()] = script;
                }
                catch (CompilationErrorException ex)
                {
                    // Every diagnostic from the compile is listed, so warnings appear alongside
                    // the errors that caused the failure.
                    foreach (var diag in ex.Diagnostics)
                    {
                        errors.Add(diag.ToString());
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure, such as one raised while gathering references, is
                    // returned as its message instead of being thrown.
                    errors.Add(ex.Message);
                }
            }

            return errors;
        }

        public static void EnsureCompiled(string scriptText, string uniqueName)
        {
            // Compile itself throws ArgumentException for a blank name before any list is
            // produced.
            var compileErrors = Compile(scriptText, uniqueName);
            if (compileErrors.Count > 0)
            {
                throw new InvalidOperationException(
                    "Custom field script \"" + uniqueName + "\" failed to compile:" + Environment.NewLine +
                    string.Join(Environment.NewLine, compileErrors));
            }
        }

        /// <summary>
        /// Exceptions thrown by the script's own code propagate unchanged. Only
        /// CompilationErrorException is wrapped, and it carries the formatted diagnostics.
        /// </summary>
        public static async Task RunAsync(string uniqueName, FieldMappingScriptContext context, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (string.IsNullOrWhiteSpace(uniqueName))
            {
                throw new ArgumentException("uniqueName is required.", nameof(uniqueName));
            }

            Script<FieldMappingScriptContext> script;
            lock (Gate)
            {
                // A null cache entry counts as not compiled.
                if (!Scripts.TryGetValue(uniqueName.Trim(), out script) || script == null)
                {
                    throw new InvalidOperationException(
                        "Custom field script \"" + uniqueName + "\" is not compiled. Save mappings and start import again.");
                }
            }

            try
            {
                // Runs outside the lock, so the same cached script can run at once for different
                // contexts.
                var state = await script.RunAsync(context, cancellationToken).ConfigureAwait(false);
                // The context's LanverelResult is replaced only when the script returns a
                // context with a non-null result. A null return keeps whatever the script set
                // directly.
                if (state.ReturnValue != null && state.ReturnValue.LanverelResult != null)
                {
                    context.LanverelResult = state.ReturnValue.LanverelResult;
                }
            }
            catch (CompilationErrorException ex)
            {
                throw new InvalidOperationException(
                    "Custom field script \"" + uniqueName + "\" failed at runtime:" + Environment.NewLine +
                    FormatDiagnostics(ex.Diagnostics), ex);
            }
        }

        public static void Run(string uniqueName, FieldMappingScriptContext context)
        {
            // Blocks the calling thread until the script finishes, and passes no cancellation
            // token.
            RunAsync(uniqueName, context).GetAwaiter().GetResult();
        }

        private static Script<FieldMappingScriptContext> CreateScript(string scriptText)
        {
            var options = BuildScriptOptions();
            // Passing the globals type lets the script read context members, such as
            // LanverelResult, by bare name.
            return CSharpScript.Create<FieldMappingScriptContext>(scriptText, options, typeof(FieldMappingScriptContext));
        }

        private static ScriptOptions BuildScriptOptions()
        {
            // These imports let scripts use types such as JObject or CultureInfo without naming
            // their namespaces.
            return ScriptOptions.Default
                .WithImports(
                    "System",
                    "System.Linq",
                    "System.Collections.Generic",
                    "System.Globalization",
                    "System.IO",
                    "Newtonsoft.Json.Linq")
                .WithReferences(GetDefaultReferences());
        }

        private static IEnumerable<MetadataReference> GetDefaultReferences()
        {
            // The four seed assemblies are always referenced, whatever happens to be loaded at the
            // time.
            var assemblies = new HashSet<Assembly>(AssemblyReferenceComparer.Instance)
            {
                typeof(object).Assembly,
                typeof(Newtonsoft.Json.Linq.JObject).Assembly,
                typeof(FieldMappingScriptContext).Assembly,
                typeof(Syridor.Chameleon.Shared.Models.BaseModel).Assembly
            };

            // Only assemblies already loaded when Compile runs are considered. A script can
            // therefore fail to compile before an assembly it needs has loaded, and compile after
            // it has.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // A file reference needs a path on disk, so dynamic assemblies and assemblies
                // without a location are skipped.
                if (assembly.IsDynamic || string.IsNullOrWhiteSpace(assembly.Location))
                {
                    continue;
                }

                if (assembly.FullName != null &&
                    assembly.FullName.StartsWith("System.", StringComparison.Ordinal))
                {
                    assemblies.Add(assembly);
                }
            }

            return assemblies.Select(a => MetadataReference.CreateFromFile(a.Location));
        }

        /// <summary>
        /// Compares Assembly objects by identity, so a seed assembly that the loop also matches is
        /// referenced only once.
        /// </summary>
        private sealed class AssemblyReferenceComparer : IEqualityComparer<Assembly>
        {
            public static readonly AssemblyReferenceComparer Instance = new AssemblyReferenceComparer();

            public bool Equals(Assembly x, Assembly y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(Assembly obj)
            {
                // A null assembly hashes to 0.
                return obj == null ? 0 : obj.GetHashCode();
            }
        }

        private static string FormatDiagnostics(IEnumerable<Diagnostic> diagnostics)
        {
            var sb = new StringBuilder();
            foreach (var diag in diagnostics)
            {
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                }

                sb.Append(diag);
            }

            // With no diagnostics the message falls back to fixed text, so the exception never has
            // an empty explanation.
            return sb.Length > 0 ? sb.ToString() : "Unknown script error.";
        }
    }
}
