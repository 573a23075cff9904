/*
 * Runs the built rule-set compiler as a separate `dotnet` process, checks its exit code and
 * standard output, and inspects what it wrote. Each test writes its rule files, list files,
 * schemas, queries and resources into a private temporary folder, then passes the compiler paths
 * relative to that folder. Generated assemblies are loaded from bytes, and the compiled rules are
 * read back through reflection from the static `Rules` field of the generated class. xUnit builds
 * a new instance for every test and disposes it afterwards, so each test starts with an empty
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace ILOG.Rules.Tools.RuleSetCompiler.Tests {
  // A business class: the test assembly serves as the business object model given with /r.
  public class Order {
    public decimal Total { get; set; }
  }

  public class CompilerTests : IDisposable {
    /// <summary>
    /// Allows a `rule` element with text content and only the `name` and `author` attributes, so a
    /// rule file with any other attribute fails schema validation.
    /// </summary>
    private const string PropertySchema =
        "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='rule'><xs:complexType>" +
        "<xs:simpleContent><xs:extension base='xs:string'><xs:attribute name='name' type='xs:string'/>" +
        "<xs:attribute name='author' type='xs:string'/></xs:extension></xs:simpleContent></xs:complexType>" +
        "</xs:element></xs:schema>";

    private readonly string _folder = Directory.CreateTempSubdirectory("rulesetcompiler").FullName;

    public void Dispose() {
      // Deletes recursively, which also removes every file the compiler wrote into the folder.
      Directory.Delete(_folder, true);
    }

    private void Write(string path, string text) {
      string fullPath = Path.Combine(_folder, path);
      // Creates the parent folders first, so nested paths such as rules/sub/b.brl can be written.
      Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
      File.WriteAllText(fullPath, text);
    }

    private void WriteRule(string path, string name) {
      // For the name "a" this writes `<rule name="a">if a then act</rule>`, and the compiled
      // definition is "if a then act".
      Write(path, "<rule name=\"" + name + "\">if " + name + " then act</rule>");
    }

    private bool Exists(string path) {
      return File.Exists(Path.Combine(_folder, path));
    }

    // Starts the built compiler in the test's folder, as the README's start command does.
    private (int, string) Run(params string[] args) {
      // Only standard output is redirected, and every message the tests check is read from it. The
      // working directory makes the relative paths in the arguments resolve inside the test's
      // folder.
      ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = _folder, RedirectStandardOutput = true };
      info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RuleSetCompiler.dll"));
      foreach (string arg in args) {
        info.ArgumentList.Add(arg);
      }
      using (Process process = Process.Start(info)) {
        // Reading the output to the end before waiting keeps the child from blocking on a full
        // pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
      }
    }

    private Assembly Load(string path) {
      // Loading from bytes does not lock the file, so Dispose can still delete the folder.
      return Assembly.Load(File.ReadAllBytes(Path.Combine(_folder, path)));
    }

    private static KeyValuePair<string, string>[] Rules(Assembly assembly, string className) {
      // The name must include the namespace when /rulesetqname gives one, for example
      // "Shop.Discounts".
      return (KeyValuePair<string, string>[]) assembly.GetType(className).GetField("Rules").GetValue(null);
    }

    private static string[] RuleNames(Assembly assembly) {
      // "RuleSet" is the class name produced when no /rulesetqname is given.
      return Rules(assembly, "RuleSet").Select(r => r.Key).ToArray();
    }

    [Fact]
    public void HelpPrintsTheOptionsAndNologoDropsTheHeader() {
      (int code, string output) = Run("/help");
      Assert.Equal(0, code);
      Assert.Contains("All rights reserved", output);
      Assert.Contains("/out:<filename>", output);
      (code, output) = Run("-?", "/nologo");
      Assert.Equal(0, code);
      Assert.DoesNotContain("All rights reserved", output);
      Assert.Contains("/out:<filename>", output);
    }

    [Theory]
    [InlineData("/Out:a.dll")]
    [InlineData("/out")]
    [InlineData("/nologo:yes")]
    [InlineData("/inparam:order")]
    public void OptionErrorsCompileNothing(string option) {
      // The cases are wrong case, a missing value, a value given to a flag, and a parameter with
      // no type. None of them may produce a.dll, the name the output would take after the first
      // source file.
      WriteRule("a.brl", "a");
      (int code, string output) = Run(option, "a.brl");
      Assert.Equal(1, code);
      Assert.StartsWith("error:", output);
      Assert.False(Exists("a.dll"));
    }

    [Fact]
    public void WildcardNamesTheOutputAfterTheFirstSourceFile() {
      WriteRule("rules/a.brl", "a");
      // a.txt sits in the same folder but must not match *.brl. The output goes beside the first
      // source file as rules/a.dll.
      Write("rules/a.txt", "not a rule");
      (int code, string output) = Run("rules/*.brl");
      Assert.Equal(0, code);
      Assert.Equal(new[] { "a" }, RuleNames(Load("rules/a.dll")));
    }

    [Fact]
    public void RecurseAndListFilesFindTheRuleFiles() {
      WriteRule("rules/a.brl", "a");
      WriteRule("rules/sub/b.brl", "b");
      WriteRule("c.brl", "c");
      // One path per line. The empty line in the middle yields neither an error nor a rule.
      Write("list.txt", "rules/sub/b.brl\n\nc.brl\n");
      (int code, string output) = Run("/recurse:rules/*.brl", "/out:all.dll");
      Assert.Equal(0, code);
      // /recurse finds rules/sub/b.brl but not c.brl, which lies outside rules.
      Assert.Equal(new[] { "a", "b" }, RuleNames(Load("all.dll")));
      (code, output) = Run("@list.txt", "/out:list.dll");
      Assert.Equal(0, code);
      Assert.Equal(new[] { "b", "c" }, RuleNames(Load("list.dll")));
    }

    [Theory]
    [InlineData("rules/*.xyz", "Source file 'rules/*.xyz' could not be found")]
    [InlineData("nowhere/*.brl", "Can't find directory nowhere")]
    [InlineData("@missing.txt", "Can't read file: @missing.txt")]
    public void SourcesThatMatchNothingAreErrors(string source, string message) {
      WriteRule("rules/a.brl", "a");
      (int code, string output) = Run("/out:a.dll", source);
      Assert.Equal(1, code);
      Assert.Contains(message, output);
      Assert.False(Exists("a.dll"));
    }

    [Fact]
    public void RuleFilesCompileIntoTheRuleSetClass() {
      // The definition spans lines and contains quotes. It must come back trimmed, with its quotes
      // intact.
      Write("a.brl", "<rule name=\"gold\" author=\"Ann\">\n  if the total is over 100 then give \"10%\" off\n</rule>");
      WriteRule("b.brl", "silver");
      (int code, string output) = Run("/rulesetqname:Shop.Discounts", "/out:out/shop.dll", "a.brl", "b.brl");
      Assert.Equal(0, code);
      Assert.True(Exists("out/shop.cs"));
      Assert.Equal(new[] {
        new KeyValuePair<string, string>("gold", "if the total is over 100 then give \"10%\" off"),
        new KeyValuePair<string, string>("silver", "if silver then act")
      }, Rules(Load("out/shop.dll"), "Shop.Discounts"));
    }

    // The list file names a rule file that is not there; /nologo alone leaves no rule file at all.
    [Theory]
    [InlineData("@list.txt", "Severe: Can't read the rule file")]
    [InlineData("noname.brl", "Severe: The rule has no name")]
    [InlineData("/nologo", "Severe: There are no rule files")]
    public void RuleFileErrorsWriteNoAssembly(string source, string message) {
      // Both files are written in every case, but each case passes only one source.
      Write("list.txt", "gone.brl");
      Write("noname.brl", "<rule>if a then b</rule>");
      (int code, string output) = Run("/out:x.dll", source);
      Assert.Equal(1, code);
      Assert.Contains(message, output);
      Assert.False(Exists("x.dll"));
    }

    [Fact]
    public void ManifestOptionsSetTheAssemblyAttributes() {
      WriteRule("a.brl", "a");
      (int code, string output) = Run("/AssemblyTitle:Say \"hi\" C:\\rules\\", "/AssemblyCompany:Acme", "a.brl");
      Assert.Equal(0, code);
      Assembly assembly = Load("a.dll");
      Assert.Equal("Say \"hi\" C:\\rules\\", assembly.GetCustomAttribute<AssemblyTitleAttribute>().Title);
      Assert.Equal("Acme", assembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company);
      // The version is expected to read 1.0 with a nonzero build number.
      Assert.Equal(new Version(1, 0), new Version(assembly.GetName().Version.ToString(2)));
      Assert.NotEqual(0, assembly.GetName().Version.Build);
    }

    [Fact]
    public void WarningsBecomeErrorsWithWarnaserror() {
      WriteRule("a.brl", "a");
      // Delay signing with no key is a warning of the C# compiler.
      (int code, string output) = Run("/AssemblyDelaySign", "/debug", "a.brl");
      Assert.Equal(0, code);
      Assert.Contains("Error: CS7033", output);
      Assert.True(Exists("a.pdb"));
      (code, output) = Run("/AssemblyDelaySign", "/warnaserror", "/out:b.dll", "a.brl");
      Assert.Equal(1, code);
      Assert.Contains("Severe: CS7033", output);
      Assert.False(Exists("b.dll"));
    }

    [Fact]
    public void VerboseMessagesShowTheFileAndLine() {
      Write("bad.brl", "<rule name=\"a\">\n<open></rule>");
      (int code, string output) = Run("/verbose", "bad.brl");
      Assert.Equal(1, code);
      Assert.Contains("bad.brl(2): Severe:", output);
      Assert.False(Exists("bad.dll"));
    }

    [Fact]
    public void ParametersBecomePropertiesTypedFromTheBusinessModel() {
      WriteRule("a.brl", "a");
      (int code, string output) = Run("/r:" + typeof(Order).Assembly.Location, "/inparam:order:" + typeof(Order).FullName,
                                      "/outparam:discount:System.Decimal", "/inoutparam:count:int", "a.brl");
      Assert.Equal(0, code);
      Type ruleSet = Load("a.dll").GetType("RuleSet");
      PropertyInfo order = ruleSet.GetProperty("order");
      Assert.Equal(typeof(Order).FullName, order.PropertyType.FullName);
      // GetGetMethod returns only a public accessor, so an in parameter shows a setter only, an
      // out parameter a getter only, and an in-out parameter both.
      Assert.Null(order.GetGetMethod());
      Assert.NotNull(order.GetSetMethod());
      PropertyInfo discount = ruleSet.GetProperty("discount");
      Assert.NotNull(discount.GetGetMethod());
      Assert.Null(discount.GetSetMethod());
      PropertyInfo count = ruleSet.GetProperty("count");
      Assert.NotNull(count.GetGetMethod());
      Assert.NotNull(count.GetSetMethod());
    }

    [Fact]
    public void ParameterTypeFoundNowhereIsAnError() {
      WriteRule("a.brl", "a");
      (int code, string output) = Run("/inparam:order:Shop.Order", "a.brl");
      Assert.Equal(1, code);
      Assert.Contains("Severe: CS0246", output);
      Assert.False(Exists("a.dll"));
    }

    [Fact]
    public void SchemasAreEmbeddedAndRulePropertiesBecomeMetadata() {
      Write("props.xsd", PropertySchema);
      Write("a.brl", "<rule name=\"gold\" author=\"Ann\">if a then b</rule>");
      (int code, string output) = Run("/s:props.xsd", "a.brl");
      Assert.Equal(0, code);
      Assembly assembly = Load("a.dll");
      Assert.Contains("props.xsd", assembly.GetManifestResourceNames());
      Assert.Equal("Ann", assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(m => m.Key == "gold.author").Value);
      (code, output) = Run("/s:props.xsd", "/noruleprops", "/out:b.dll", "a.brl");
      Assert.Equal(0, code);
      Assert.Empty(Load("b.dll").GetCustomAttributes<AssemblyMetadataAttribute>());
    }

    [Fact]
    public void RulePropertyThatTheSchemaRejectsIsAnError() {
      Write("props.xsd", PropertySchema);
      Write("a.brl", "<rule name=\"gold\" owner=\"Bob\">if a then b</rule>");
      (int code, string output) = Run("/s:props.xsd", "/verbose", "a.brl");
      Assert.Equal(1, code);
      Assert.Contains("a.brl(1): Severe:", output);
      Assert.False(Exists("a.dll"));
    }

    [Fact]
    public void ResourcesAreEmbeddedByFileName() {
      WriteRule("a.brl", "a");
      Write("data/notes.txt", "hello");
      Write("logo.txt", "logo");
      (int code, string output) = Run("/res:data/notes.txt;logo.txt", "a.brl");
      Assert.Equal(0, code);
      Assembly assembly = Load("a.dll");
      Assert.Contains("logo.txt", assembly.GetManifestResourceNames());
      using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream("notes.txt"))) {
        Assert.Equal("hello", reader.ReadToEnd());
      }
    }

    [Fact]
    public void ExtractorKeepsTheRulesThatTheQuerySelects() {
      WriteRule("gold.brl", "gold");
      WriteRule("silver.brl", "silver");
      WriteRule("golden.brl", "golden");
      // "gold*" matches gold and golden but not silver, and the kept rules stay in argument order.
      Write("q.rqx", "<query>gold*</query>");
      (int code, string output) = Run("/x:q.rqx", "/out:x.dll", "gold.brl", "silver.brl", "golden.brl");
      Assert.Equal(0, code);
      Assert.Equal(new[] { "gold", "golden" }, RuleNames(Load("x.dll")));
    }

    [Theory]
    [InlineData("missing.rqx")]
    [InlineData("bad.rqx")]
    public void QueryThatCannotBeLoadedIsFatal(string query) {
      WriteRule("a.brl", "a");
      // bad.rqx is written in both cases but is passed only in the second. The first case names a
      // file that does not exist.
      Write("bad.rqx", "<query>gold*");
      (int code, string output) = Run("/x:" + query, "a.brl");
      Assert.Equal(1, code);
      Assert.Contains("Fatal: Can't load extractor query file", output);
      Assert.False(Exists("a.dll"));
    }
  }
}
