// Stand-in for the rule library's ILOG.Rules.Compilers namespace, which can't be had. It writes the rule-set class
// as C# source and hands the compiling to Roslyn (Microsoft.CodeAnalysis.CSharp).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Text;
using ILOG.Rules.BusinessModel;
using ILOG.Rules.Model;
using ILOG.Rules.Parser;
using ILOG.Rules.Query;
using ILOG.Rules.Utilities;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;

namespace ILOG.Rules.Compilers {
  [Flags]
  public enum CompilerOutputTypes {
    Assembly = 1,
    Source = 2,
    All = Assembly | Source
  }

  public class CompilerParameters {
    // Each value is already a C# literal.
    public IDictionary<string, string> OutputAssemblyManifest { get; } = new Dictionary<string, string>();
    public bool GenerateInMemory { get; set; }
    public bool EmbedArtifactProperties { get; set; }
    public bool TreatWarningsAsErrors { get; set; }
    public bool IncludeDebugInformation { get; set; }
    public CompilerOutputTypes OutputTypes { get; set; }
    public string OutputDirectory { get; set; }
    public string OutputBaseName { get; set; }
    public string RuleSetQualifiedName { get; set; }
    public RuleModelExtension[] RuleModelExtensions { get; set; }
    public string[] EmbeddedResources { get; set; }
    public RuleQuery ExtractionQuery { get; set; }
  }

  public class CompilerResults {
    public List<ErrorMessage> Errors { get; } = new List<ErrorMessage>();
  }

  public class RuleSetCompiler {
    public ILoaderEnvironment LoaderEnvironment { get; set; }

    public CompilerResults Compile(CompilerParameters parameters, IEnumerable<string> files) {
      CompilerResults results = new CompilerResults();
      if (!files.Any()) {
        results.Errors.Add(new ErrorMessage { MessageText = "There are no rule files to compile", Severity = ErrorMessageSeverity.Severe });
        return results;
      }
      RuleParser parser = LoaderEnvironment.RuleParser;
      List<Rule> rules = new List<Rule>();
      foreach (string file in files) {
        Rule rule = parser.Parse(file, results.Errors);
        if (rule != null && (parameters.ExtractionQuery == null || parameters.ExtractionQuery.Matches(rule.Name))) {
          rules.Add(rule);
        }
      }
      // The parser adds only Severe messages.
      if (results.Errors.Any()) {
        return results;
      }
      List<Assembly> businessAssemblies = new List<Assembly>();
      string source = GenerateSource(parameters, rules, businessAssemblies);
      string basePath = Path.GetFullPath(Path.Combine(parameters.OutputDirectory, parameters.OutputBaseName));
      Directory.CreateDirectory(Path.GetDirectoryName(basePath));
      if (parameters.OutputTypes.HasFlag(CompilerOutputTypes.Source)) {
        File.WriteAllText(basePath + ".cs", source);
      }
      if (parameters.OutputTypes.HasFlag(CompilerOutputTypes.Assembly)) {
        Emit(parameters, source, basePath, businessAssemblies, results);
      }
      return results;
    }

    // Adds to businessAssemblies the assembly of each parameter type that the business object model holds.
    private string GenerateSource(CompilerParameters parameters, List<Rule> rules, List<Assembly> businessAssemblies) {
      StringBuilder code = new StringBuilder();
      foreach (KeyValuePair<string, string> entry in parameters.OutputAssemblyManifest) {
        code.AppendFormat("[assembly: System.Reflection.{0}({1})]\n", entry.Key, entry.Value);
      }
      if (parameters.EmbedArtifactProperties) {
        foreach (Rule rule in rules) {
          foreach (KeyValuePair<string, string> property in rule.Properties) {
            code.AppendFormat("[assembly: System.Reflection.AssemblyMetadata({0}, {1})]\n",
                              Literal(rule.Name + "." + property.Key), Literal(property.Value));
          }
        }
      }
      string qualifiedName = parameters.RuleSetQualifiedName;
      int dot = qualifiedName.LastIndexOf('.');
      if (dot > 0) {
        code.AppendFormat("namespace {0} {{\n", qualifiedName.Substring(0, dot));
      }
      code.AppendFormat("public class {0} {{\n", qualifiedName.Length == 0 ? "RuleSet" : qualifiedName.Substring(dot + 1));
      code.Append("  public static readonly System.Collections.Generic.KeyValuePair<string, string>[] Rules = {\n");
      foreach (Rule rule in rules) {
        code.AppendFormat("    new System.Collections.Generic.KeyValuePair<string, string>({0}, {1}),\n",
                          Literal(rule.Name), Literal(rule.Definition));
      }
      code.Append("  };\n");
      foreach (RuleSetParameter parameter in LoaderEnvironment.RuleModel.Parameters) {
        string accessors = "get; set;";
        if (parameter.Mode == RuleSetParameterModes.In) {
          accessors = "private get; set;";
        } else if (parameter.Mode == RuleSetParameterModes.Out) {
          accessors = "get; private set;";
        }
        code.AppendFormat("  public {0} {1} {{ {2} }}\n", parameter.Type, parameter.Name, accessors);
        BomType type = LoaderEnvironment.BusinessObjectModel.FindType(parameter.Type);
        if (type != null && !type.IsExternal) {
          businessAssemblies.Add(type.Type.Assembly);
        }
      }
      code.Append(dot > 0 ? "}\n}\n" : "}\n");
      return code.ToString();
    }

    private static string Literal(string value) {
      return SymbolDisplay.FormatLiteral(value, true);
    }

    // Writes the .dll, and the .pdb with debug information, only when the C# compiler succeeds.
    private static void Emit(CompilerParameters parameters, string source, string basePath,
                             List<Assembly> businessAssemblies, CompilerResults results) {
      bool debug = parameters.IncludeDebugInformation;
      SyntaxTree tree = CSharpSyntaxTree.ParseText(source, path: basePath + ".cs", encoding: Encoding.UTF8);
      string frameworkDirectory = Path.GetDirectoryName(typeof(object).Assembly.Location);
      IEnumerable<MetadataReference> references = Directory.GetFiles(frameworkDirectory, "*.dll")
          .Select(f => (MetadataReference) MetadataReference.CreateFromFile(f))
          .Concat(businessAssemblies.Distinct().Select(RawMetadataReference));
      CSharpCompilationOptions options = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary,
          optimizationLevel: debug ? OptimizationLevel.Debug : OptimizationLevel.Release,
          generalDiagnosticOption: parameters.TreatWarningsAsErrors ? ReportDiagnostic.Error : ReportDiagnostic.Default,
          strongNameProvider: new DesktopStrongNameProvider());
      CSharpCompilation compilation = CSharpCompilation.Create(parameters.OutputBaseName, new[] { tree }, references, options);
      IEnumerable<ResourceDescription> resources = parameters.EmbeddedResources
          .Concat(parameters.RuleModelExtensions.Select(e => e.FileName))
          .Select(f => new ResourceDescription(Path.GetFileName(f), () => File.OpenRead(f), true));
      MemoryStream assembly = new MemoryStream();
      MemoryStream pdb = debug ? new MemoryStream() : null;
      EmitResult result = compilation.Emit(assembly, pdb, manifestResources: resources,
          options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb, pdbFilePath: basePath + ".pdb"));
      foreach (Diagnostic diagnostic in result.Diagnostics.Where(d => d.Severity >= DiagnosticSeverity.Warning)) {
        FileLinePositionSpan span = diagnostic.Location.GetLineSpan();
        results.Errors.Add(new ErrorMessage {
          MessageText = diagnostic.Id + ": " + diagnostic.GetMessage(),
          Severity = diagnostic.Severity == DiagnosticSeverity.Error ? ErrorMessageSeverity.Severe : ErrorMessageSeverity.Error,
          FileName = span.Path,
          Line = span.StartLinePosition.Line + 1
        });
      }
      if (result.Success) {
        File.WriteAllBytes(basePath + ".dll", assembly.ToArray());
        if (debug) {
          File.WriteAllBytes(basePath + ".pdb", pdb.ToArray());
        }
      }
    }

    // A business assembly is loaded from bytes and has no file, so Roslyn takes its metadata from memory.
    private static unsafe MetadataReference RawMetadataReference(Assembly assembly) {
      assembly.TryGetRawMetadata(out byte* blob, out int length);
      return AssemblyMetadata.Create(ModuleMetadata.CreateFromMetadata((IntPtr) blob, length)).GetReference();
    }
  }
}
