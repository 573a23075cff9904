/*
 * Implements a command-line rule set compiler: Main creates a Compiler, and Run drives one pass of
 * parsing, file discovery, compilation and reporting before ending the process with an exit code.
 * DecodeParameters dispatches each switch through the _optionCallbacks table to a handler that
 * fills the shared lists, the _options flags and the _assemblyInfos manifest values; plain
 * arguments are kept for FindSourceFiles, which expands patterns, recursive searches and @ list
 * files into _sourceFiles. Compile turns that state into a RuleModel, loader environment and
 * CompilerParameters, hands the sources to the library's RuleSetCompiler and forwards its errors
 * to the message log. MessageAdded collects messages and counts errors and warnings for Report and
 * the exit code, while any command-line problem goes through ReportFatalError, which exits at once
 * with code 1.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Schema;
using System.Linq;
using ILOG.Rules.Model;
using ILOG.Rules.Compilers;
using ILOG.Rules.Xml;
using ILOG.Rules.Query;
using ILOG.Rules.Utilities;
namespace ILOG.Rules.Tools.RuleSetCompiler {
    public class Compiler : IErrorMessageHandler {
      /// <summary>
      /// Maps each switch text, with either a '/' or a '-' prefix, to its handler; keys are matched
      /// by the default case-sensitive comparer, so "/OUT" is reported as an unrecognized option.
      /// </summary>
      private readonly IDictionary<string, OptionCallback> _optionCallbacks = new Dictionary<string, OptionCallback>();
        /// <summary>
        /// Every handler receives the switch without its parameter (cmd) and the text after the
        /// first colon (param), which is empty when no colon was given.
        /// </summary>
        private delegate void OptionCallback(string cmd, string param);
        /// <summary>
        /// First collects explicit paths, @ list entries and pattern matches, then FindSourceFiles
        /// replaces it with the fully resolved list that Compile passes to the rule set compiler.
        /// </summary>
        private List<string> _sourceFiles = new List<string>();
        /// <summary>
        /// Patterns from /recurse; each one is searched in its directory and in all subdirectories.
        /// </summary>
        private readonly List<string> _wildcards = new List<string>();
        /// <summary>
        /// Arguments that don't start with '/' or '-', kept as typed until FindSourceFiles
        /// classifies them.
        /// </summary>
        private readonly List<string> _arguments = new List<string>();
        private readonly List<string> _resourceFiles = new List<string>();
        /// <summary>
        /// Full paths of reference assemblies from /r; Compile loads each of them into memory.
        /// </summary>
        private readonly List<string> _imports = new List<string>();
        private readonly List<string> _schemas = new List<string>();
        /// <summary>
        /// Flag options hold "+" or "-"; rulesetQualifiedName and extractor hold text, with empty
        /// meaning not set.
        /// </summary>
        private IDictionary<string, string> _options = new Dictionary<string, string>();
        /// <summary>
        /// Output path from /out; when it is absent, Run derives it from the first source file.
        /// </summary>
        private string _target;
        private bool _nologo;
        private bool _displayHelp;
        /// <summary>
        /// Ruleset parameters from /inparam, /outparam and /inoutparam, added to the rule model in
        /// command-line order.
        /// </summary>
        private List<RuleSetParameter> _rulesetParams = new List<RuleSetParameter>();
        /// <summary>
        /// Manifest values are keyed by attribute name without the switch prefix. They are strings
        /// except AssemblyDelaySign, which is a bool, and Compile formats the two kinds
        /// differently.
        /// </summary>
        private IDictionary<string, object> _assemblyInfos = new Dictionary<string, object>();
        private readonly ErrorMessageLog _messageLog = new ErrorMessageLog();
        private readonly IList<ErrorMessage> _messages = new List<ErrorMessage>();
        /// <summary>
        /// Changed only in MessageAdded; Run reads them to choose the exit code.
        /// </summary>
        private int _nbErrors = 0, _nbWarnings = 0;
        public Compiler() {
            // The '/' block and the '-' block register the same handlers, so each switch works
            // with either prefix.
            _optionCallbacks["/r"] = HandleReference;
            _optionCallbacks["/reference"] = HandleReference;
            _optionCallbacks["/resource"] = HandleResource;
            _optionCallbacks["/res"] = HandleResource;
            _optionCallbacks["/?"] = HandleHelp;
            _optionCallbacks["/help"] = HandleHelp;
            _optionCallbacks["/recurse"] = HandleRecurse;
            _optionCallbacks["/schema"] = HandleSchemas;
            _optionCallbacks["/s"] = HandleSchemas;
            _optionCallbacks["/out"] = HandleOut;
            _optionCallbacks["/rulesetqname"] = HandleRulesetQName;
            _optionCallbacks["/nologo"] = HandleNologo;
            _optionCallbacks["/debug"] = HandleDebug;
            _optionCallbacks["/inparam"] = HandleInParam;
            _optionCallbacks["/outparam"] = HandleOutParam;
            _optionCallbacks["/inoutparam"] = HandleInOutParam;
            _optionCallbacks["/extractor"] = HandleExtractor;
            _optionCallbacks["/x"] = HandleExtractor;
            _optionCallbacks["/warnaserror"] = HandleWarningsAsErrors;
            _optionCallbacks["/noruleprops"] = HandleNoRuleProperties;
            _optionCallbacks["/verbose"] = HandleVerbose;
            _optionCallbacks["/AssemblyTitle"] = HandleAssemblyAttribute;
            _optionCallbacks["/AssemblyDescription"] = HandleAssemblyAttribute;
            _optionCallbacks["/AssemblyConfiguration"] = HandleAssemblyAttribute;
            _optionCallbacks["/AssemblyCompany"] = HandleAssemblyAttribute;
            _optionCallbacks["/AssemblyProduct"] = HandleAssemblyAttribute;
            _optionCallbacks["/AssemblyCopyright"] = HandleAssemblyAttribute;
            _optionCallbacks["/AssemblyTrademark"] = HandleAssemblyAttribute;
            _optionCallbacks["/AssemblyCulture"] = HandleAssemblyAttribute;
            _optionCallbacks["/AssemblyVersion"] = HandleAssemblyAttribute;
            _optionCallbacks["/AssemblyDelaySign"] = HandleAssemblyDelaySign;
            _optionCallbacks["/AssemblyKeyFile"] = HandleAssemblyAttribute;
            _optionCallbacks["/AssemblyKeyName"] = HandleAssemblyAttribute;
            _optionCallbacks["-r"] = HandleReference;
            _optionCallbacks["-reference"] = HandleReference;
            _optionCallbacks["-resource"] = HandleResource;
            _optionCallbacks["-res"] = HandleResource;
            _optionCallbacks["-?"] = HandleHelp;
            _optionCallbacks["-help"] = HandleHelp;
            _optionCallbacks["-recurse"] = HandleRecurse;
            _optionCallbacks["-schema"] = HandleSchemas;
            _optionCallbacks["-s"] = HandleSchemas;
            _optionCallbacks["-out"] = HandleOut;
            _optionCallbacks["-rulesetqname"] = HandleRulesetQName;
            _optionCallbacks["-nologo"] = HandleNologo;
            _optionCallbacks["-debug"] = HandleDebug;
            _optionCallbacks["-inparam"] = HandleInParam;
            _optionCallbacks["-outparam"] = HandleOutParam;
            _optionCallbacks["-inoutparam"] = HandleInOutParam;
            _optionCallbacks["-extractor"] = HandleExtractor;
            _optionCallbacks["-x"] = HandleExtractor;
            _optionCallbacks["-warnaserror"] = HandleWarningsAsErrors;
            _optionCallbacks["-noruleprops"] = HandleNoRuleProperties;
            _optionCallbacks["-verbose"] = HandleVerbose;
            _optionCallbacks["-AssemblyTitle"] = HandleAssemblyAttribute;
            _optionCallbacks["-AssemblyDescription"] = HandleAssemblyAttribute;
            _optionCallbacks["-AssemblyConfiguration"] = HandleAssemblyAttribute;
            _optionCallbacks["-AssemblyCompany"] = HandleAssemblyAttribute;
            _optionCallbacks["-AssemblyProduct"] = HandleAssemblyAttribute;
            _optionCallbacks["-AssemblyCopyright"] = HandleAssemblyAttribute;
            _optionCallbacks["-AssemblyTrademark"] = HandleAssemblyAttribute;
            _optionCallbacks["-AssemblyCulture"] = HandleAssemblyAttribute;
            _optionCallbacks["-AssemblyVersion"] = HandleAssemblyAttribute;
            _optionCallbacks["-AssemblyDelaySign"] = HandleAssemblyDelaySign;
            _optionCallbacks["-AssemblyKeyFile"] = HandleAssemblyAttribute;
            _optionCallbacks["-AssemblyKeyName"] = HandleAssemblyAttribute;

            // Every manifest key gets a default here, so Compile always writes the full set of
            // attributes, including ones never given on the command line.
            _assemblyInfos["AssemblyTitle"] = string.Empty;
            _assemblyInfos["AssemblyDescription"] = string.Empty;
            _assemblyInfos["AssemblyConfiguration"] = string.Empty;
            _assemblyInfos["AssemblyCompany"] = string.Empty;
            _assemblyInfos["AssemblyProduct"] = string.Empty;
            _assemblyInfos["AssemblyCopyright"] = string.Empty;
            _assemblyInfos["AssemblyTrademark"] = string.Empty;
            _assemblyInfos["AssemblyCulture"] = string.Empty;
            _assemblyInfos["AssemblyVersion"] = "1.0.*";
            _assemblyInfos["AssemblyDelaySign"] = false;
            _assemblyInfos["AssemblyKeyFile"] = string.Empty;
            _assemblyInfos["AssemblyKeyName"] = string.Empty;

            // Defaults for every key that Compile and Run read, so those dictionary lookups can't
            // miss.
            _options["noruleprops"] = "-";
            _options["warnaserror"] = "-";
            _options["debug"] = "-";
            _options["verbose"] = "-";
            _options["rulesetQualifiedName"] = string.Empty;
            _options["extractor"] = string.Empty;

      // Passes this instance, an IErrorMessageHandler, to the log; MessageAdded is the method that
      // collects what Report later prints.
      _messageLog.Add(this);
    }
    [STAThread]
    public static void Main(string[] args) {
      Compiler c = new Compiler();
      c.Run(args);
    }
    /// <summary>
    /// The order matters: parsing comes first so that /nologo can suppress the header, and help
    /// exits with code 0 before any source search, so /? needs no input files.
    /// </summary>
    private void Run(string[] args) {
      DecodeParameters(args);
      DisplayHeader();
      if (_displayHelp) {
        DisplayHelp();
        Environment.Exit(0);
      }
      FindSourceFiles();
      // Example: with no /out and a first source of "rules.txt", the target becomes "rules.dll" in
      // the same folder.
      if (_sourceFiles.Any() && string.IsNullOrEmpty(_target)) {
        _target = Path.ChangeExtension(_sourceFiles[0], "dll");
      }
      Compile();
      Report();
      // The error count covers Severe and Fatal messages, and the warning count covers
      // Error-severity messages (see MessageAdded). Example: 0 errors and 2 warnings exit with 0,
      // or with 1 under /warnaserror.
      bool res = (_nbErrors == 0);
      if (_options["warnaserror"] == "+") {
        Environment.Exit((res && _nbWarnings == 0) ? 0 : 1);
      } else {
        Environment.Exit(res ? 0 : 1);
      }
    }

    /// <summary>
    /// Builds the inputs in a fixed order (reference assemblies, rule model with parameters and
    /// schema extensions, loader environment, compiler parameters), then runs one compilation and
    /// forwards each reported error to _messageLog.
    /// </summary>
    private void Compile() {
      List<Assembly> assemblies = new List<Assembly>();
      foreach (string reference in _imports) {
        // The whole file is read into a byte array and loaded with Assembly.Load(byte[]), so the
        // assembly comes from memory and the stream is closed right afterwards.
        using (FileStream f = new FileStream(reference, FileMode.Open, FileAccess.Read, FileShare.Read)) {
          byte[] data = new byte[f.Length];
          f.Read(data, 0, data.Length);
          assemblies.Add(Assembly.Load(data));
        }
      }
      RuleModel rm = new RuleModel();
      foreach (RuleSetParameter p in _rulesetParams) {
        rm.Parameters.Add(p);
      }
      // Schemas are used twice: here they are loaded as XmlSchema objects to extend the rule model
      // definition, and below they are passed again as RuleModelExtension entries built from the
      // same paths.
      List<XmlSchema> schemas = new List<XmlSchema>();
      foreach (string s in _schemas) {
        XmlSchema schema = XmlSchemaUtilities.LoadSchema(s);
        schemas.Add(schema);
      }
      if (schemas.Any()) {
        rm.ModelDefinition.LoadExtensions(schemas, false, true);
      }

      ILOG.Rules.Compilers.RuleSetCompiler rc = new ILOG.Rules.Compilers.RuleSetCompiler();
      rc.LoaderEnvironment = new LoaderEnvironment(rm, assemblies);

      CompilerParameters cp = new CompilerParameters();
      // Strings become quoted literals with Escape applied, so a title of My "App" is stored as
      // "My \"App\"", outer quotes included. Other values go through ToString().ToLower(), so a
      // delay-sign value of true is written as true rather than True.
      foreach (KeyValuePair<string, object> kvp in _assemblyInfos) {
        string v = kvp.Value as string;
        if (v == null) {
          cp.OutputAssemblyManifest[kvp.Key] = kvp.Value.ToString().ToLower();
        }  else {
          cp.OutputAssemblyManifest[kvp.Key] = "\"" + Escape(v) + "\"";
        }
      }
      cp.GenerateInMemory = false;
      // The "+"/"-" strings set by the handlers become booleans here; noruleprops is inverted,
      // because setting it turns embedding off.
      cp.EmbedArtifactProperties = !(_options["noruleprops"] == "+");
      cp.TreatWarningsAsErrors = _options["warnaserror"] == "+";
      cp.IncludeDebugInformation = _options["debug"] == "+";

      cp.OutputTypes = CompilerOutputTypes.All;

      // Example: the target "out\rules.dll" gives the directory "out" and the base name "rules"; a
      // bare file name gives an empty directory.
      cp.OutputDirectory = Path.GetDirectoryName(_target);
      cp.OutputBaseName = Path.GetFileNameWithoutExtension(_target);
      cp.RuleSetQualifiedName = _options["rulesetQualifiedName"];
      cp.RuleModelExtensions = _schemas.Select(q => RuleModelExtension.FromFile(q)).ToArray();
      cp.EmbeddedResources = _resourceFiles.ToArray();
      string extractorName = _options["extractor"];
      // If the query can't be created, a Fatal message is logged and Compile returns before
      // compiling, so no output is produced; Run still reports and picks the exit code from the
      // counters.
      if (!string.IsNullOrEmpty(extractorName)) {
        RuleQuery query = RuleQuery.Create(rm, extractorName);
        if (query == null) {
          ErrorMessage e = new ErrorMessage();
          e.MessageText = string.Format("Can't load extractor query file '{0}'", extractorName);
          e.Severity = ErrorMessageSeverity.Fatal;
          _messageLog.Add(this, e);
          return;
        }
        cp.ExtractionQuery = query;
      }
      // Only the Errors collection of the result is used, and each entry goes to the log.
      CompilerResults cr = rc.Compile(cp, _sourceFiles);
      foreach (ErrorMessage err in cr.Errors) {
        _messageLog.Add(this, err);
      }
    }
    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added in front of a
    /// quote is not doubled again. For example, a\"b becomes a\\\"b.
    /// </summary>
    private static string Escape(string s) {
      // Compile applies this to every string manifest value before wrapping it in double quotes.
      return s.Replace(@"\", @"\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Each argument that starts with '/' or '-' is split at its first colon only, and later colons
    /// stay in the parameter. Example: "/out:C:\bin\r.dll" gives cmd "/out" and param
    /// "C:\bin\r.dll", while "/nologo" gives an empty param.
    /// </summary>
    private void DecodeParameters(string[] args) {
            foreach (string arg in args) {
                if (arg[0] == '/' || arg[0] == '-') {
                    int pos = arg.IndexOf(":");
                    string cmd = (pos < 0) ? arg : arg.Substring(0, pos);
                    string param = (pos < 0) ? "" : arg.Substring(pos + 1);
                    OptionCallback cb;
            // A repeated switch runs its handler again: list options add more entries, and value
            // options such as /out keep the last value.
            if (_optionCallbacks.TryGetValue(cmd, out cb)) {
              cb(cmd, param);
            } else {
              HandleUnknownCommand(arg);
            }
                } else {
                    HandleArgument(arg);
                }
            }
        }
    /// <summary>
    /// Handlers that require a parameter rely on ReportFatalError ending the process, so the
    /// assignment after the check only runs with non-empty input.
    /// </summary>
    private void HandleExtractor(string cmd, string param) {
      if (param == string.Empty) {
        ReportFatalError("Command line syntax error: Missing '<file>' for {0}", cmd);
      }
      _options["extractor"] = param;
    }
    private void HandleAssemblyAttribute(string cmd, string param) {
      if (param == string.Empty) {
        ReportFatalError("Command line syntax error: Missing '<text>' for {0}", cmd);
      }
      // Drops the one-character '/' or '-' prefix, so "/AssemblyTitle" and "-AssemblyTitle" both
      // store under the AssemblyTitle key set up in the constructor.
      string attributeName = cmd.Substring(1);
      _assemblyInfos[attributeName] = param;
    }
    /// <summary>
    /// Takes no parameter and rejects any ":value" form, so the switch's presence alone sets the
    /// flag to true.
    /// </summary>
    private void HandleAssemblyDelaySign(string cmd, string param) {
      if (param != string.Empty) {
        ReportFatalError("Unrecognized command-line option: '{0}:{1}'", cmd, param);
      }
      _assemblyInfos["AssemblyDelaySign"] = true;
    }
    private void HandleRecurse(string cmd, string param) {
      if (param == string.Empty) {
        ReportFatalError("Command line syntax error: Missing '<text>' for {0}", cmd);
      }
      _wildcards.Add(param);
    }
    /// <summary>
    /// Switches without parameters (help, nologo, warnaserror, noruleprops, debug, verbose) reject
    /// any "switch:value" form as an unrecognized option and only set their flag when given bare.
    /// </summary>
    private void HandleHelp(string cmd, string param) {
      if (param != string.Empty) {
        ReportFatalError("Unrecognized command-line option: '{0}:{1}'", cmd, param);
      }
      _displayHelp = true;
    }
    private void HandleSchemas(string cmd, string param) {
      if (param == string.Empty) {
        ReportFatalError("Command line syntax error: Missing '<text>' for {0}", cmd);
      }
      // Splits a semicolon-separated list and resolves each entry to a full path. Example:
      // "a.xsd;sub\b.xsd" adds two full paths. HandleReference and HandleResource use the same
      // loop for their lists.
      int pos = param.IndexOf(";");
      while (pos >= 0) {
        _schemas.Add(Path.GetFullPath(param.Substring(0, pos)));
        param = param.Substring(pos + 1);
        pos = param.IndexOf(";");
      }
      _schemas.Add(Path.GetFullPath(param));
    }
    private void HandleReference(string cmd, string param) {
      if (param == string.Empty) {
        ReportFatalError("Command line syntax error: Missing '<text>' for {0}", cmd);
      }
      int pos = param.IndexOf(";");
      while (pos >= 0) {
        _imports.Add(Path.GetFullPath(param.Substring(0, pos)));
        param = param.Substring(pos + 1);
        pos = param.IndexOf(";");
      }
      _imports.Add(Path.GetFullPath(param));
    }
    private void HandleResource(string cmd, string param) {
      if (param == string.Empty) {
        ReportFatalError("Command line syntax error: Missing '<text>' for {0}", cmd);
      }
      int pos = param.IndexOf(";");
      while (pos >= 0) {
        _resourceFiles.Add(Path.GetFullPath(param.Substring(0, pos)));
        param = param.Substring(pos + 1);
        pos = param.IndexOf(";");
      }
      _resourceFiles.Add(Path.GetFullPath(param));
    }
    /// <summary>
    /// The last /out wins, and the value is stored as given rather than made absolute.
    /// </summary>
    private void HandleOut(string cmd, string param) {
      if (param == string.Empty) {
        ReportFatalError("Command line syntax error: Missing '<text>' for {0}", cmd);
      }
      _target = param;
    }
    private void HandleRulesetQName(string cmd, string param) {
      if (param == string.Empty) {
        ReportFatalError("Command line syntax error: Missing '<text>' for {0}", cmd);
      }
      _options["rulesetQualifiedName"] = param;
    }
    private void HandleUnknownCommand(string arg) {
      ReportFatalError("Unrecognized command-line option: '{0}'", arg);
    }
    private void HandleArgument(string arg) {
      _arguments.Add(arg);
    }
    private void HandleNologo(string cmd, string param) {
      if (param != string.Empty) {
        ReportFatalError("Unrecognized command-line option: '{0}:{1}'", cmd, param);
      }
      _nologo = true;
    }
    private void HandleWarningsAsErrors(string cmd, string param) {
      if (param != string.Empty) {
        ReportFatalError("Unrecognized command-line option: '{0}:{1}'", cmd, param);
      }
      _options["warnaserror"] = "+";
    }
        private void HandleNoRuleProperties(string cmd, string param) {
      if (param != string.Empty) {
        ReportFatalError("Unrecognized command-line option: '{0}:{1}'", cmd, param);
      }
      _options["noruleprops"] = "+";
    }
    private void HandleDebug(string cmd, string param) {
      if (param != string.Empty) {
        ReportFatalError("Unrecognized command-line option: '{0}:{1}'", cmd, param);
      }
      _options["debug"] = "+";
    }
    private void HandleVerbose(string cmd, string param) {
      if (param != string.Empty) {
        ReportFatalError("Unrecognized command-line option: '{0}:{1}'", cmd, param);
      }
      _options["verbose"] = "+";
    }
    private void HandleInParam(string cmd, string param) {
      // Requires name:type after the switch. Example: "/inparam:count:System.Int32" arrives here
      // as "count:System.Int32", and splitting at the first colon gives the name "count" and the
      // type "System.Int32"; for "a:b:c" the type keeps "b:c".
      if (param == string.Empty || param.IndexOf(":") == -1) {
        ReportFatalError("Command line syntax error: Missing '<name>:<type>' for {0}", cmd);
      }
      int pos = param.IndexOf(":");
      string pName = param.Substring(0, pos);
      string pType = param.Substring(pos + 1);
      _rulesetParams.Add(new RuleSetParameter(pName, pType, RuleSetParameterModes.In));
    }
    /// <summary>
    /// Parses the parameter the same way as HandleInParam; only the parameter mode differs.
    /// </summary>
    private void HandleOutParam(string cmd, string param) {
      if (param == string.Empty || param.IndexOf(":") == -1) {
        ReportFatalError("Command line syntax error: Missing '<name>:<type>' for {0}", cmd);
      }
      int pos = param.IndexOf(":");
      string pName = param.Substring(0, pos);
      string pType = param.Substring(pos + 1);
      _rulesetParams.Add(new RuleSetParameter(pName, pType, RuleSetParameterModes.Out));
    }
    /// <summary>
    /// Parses the parameter the same way as HandleInParam, with the InOut mode.
    /// </summary>
    private void HandleInOutParam(string cmd, string param) {
      if (param == string.Empty || param.IndexOf(":") == -1) {
        ReportFatalError("Command line syntax error: Missing '<name>:<type>' for {0}", cmd);
      }
      int pos = param.IndexOf(":");
      string pName = param.Substring(0, pos);
      string pType = param.Substring(pos + 1);
      _rulesetParams.Add(new RuleSetParameter(pName, pType, RuleSetParameterModes.InOut));
    }

        /// <summary>
        /// Runs in three stages (recursive patterns, then plain arguments, then expansion of @ list
        /// files), and the resolved list replaces _sourceFiles.
        /// </summary>
        private void FindSourceFiles() {
      if (_wildcards.Any()) {
        foreach (string w in _wildcards) {
          // A bare pattern such as "*.txt" has an empty directory part and is searched from the
          // current directory; "src\*.txt" searches src and its subdirectories.
          string directory = Path.GetDirectoryName(w);
          if (directory == string.Empty) {
            directory = Directory.GetCurrentDirectory();
          }
          string searchPattern = Path.GetFileName(w);
          FindRecursiveTargetFiles(directory, searchPattern);
        }
      }
      if (_arguments.Any()) {
        foreach (string a in _arguments) {
          // An argument that starts with '@' or names an existing file is kept as given; anything
          // else is treated as a directory plus a file pattern and must match at least one file.
          if (a[0] == '@' || File.Exists(a)) {
            _sourceFiles.Add(a);
          } else {
            string directory = Path.GetDirectoryName(a);
            if (directory == string.Empty) {
              directory = Directory.GetCurrentDirectory();
            }
            string searchPattern = Path.GetFileName(a);
            try {
              string[] files = Directory.GetFiles(directory, searchPattern);
              // A pattern with no match is fatal rather than quietly compiling fewer files.
              if (files.Length == 0) {
                ReportFatalError("Source file '{0}' could not be found", a);
              }
              _sourceFiles.AddRange(files);
            } catch (DirectoryNotFoundException) {
              ReportFatalError("Can't find directory {0}", directory);
            } catch (IOException) {
              ReportFatalError("Can't access or read directory {0}", directory);
            }
          }
        }
      }
      // Each @name entry is replaced, in order, by the non-empty lines of the named file; those
      // lines are added as written, so they are neither pattern-expanded nor treated as further @
      // lists.
      List<string> resolvedSourceFiles = new List<string>();
      foreach (string sourceFile in _sourceFiles) {
        if (sourceFile[0] == '@') {
          try {
            using (StreamReader sr = File.OpenText(sourceFile.Substring(1))) {
              string line;
              while ((line = sr.ReadLine()) != null) {
                if (!string.IsNullOrEmpty(line)) {
                  resolvedSourceFiles.Add(line);
                }
              }
            }
          } catch {
            ReportFatalError("Can't read file: {0}", sourceFile);
          }
        } else {
          resolvedSourceFiles.Add(sourceFile);
        }
      }
      _sourceFiles = resolvedSourceFiles;
    }

        /// <summary>
        /// Adds the matches in this directory before descending, so results come depth-first, in
        /// the order Directory.GetDirectories returns the subdirectories.
        /// </summary>
        private void FindRecursiveTargetFiles(string directory, string searchPattern) {
            string[] directoryFiles = Directory.GetFiles(directory, searchPattern);
            _sourceFiles.AddRange(directoryFiles);
            string[] subdirectories = Directory.GetDirectories(directory);
            foreach (string subdirectory in subdirectories) {
                FindRecursiveTargetFiles(subdirectory, searchPattern);
            }
        }

        /// <summary>
        /// The first format item is padded to a fixed left-aligned width, and rows with an empty
        /// first item continue the previous description under the same column.
        /// </summary>
        private void DisplayHelp() {
            DisplayMessage("                         RuleSet Compiler C# .NET Options\n");

            DisplayMessage("");

            DisplayMessage("{0,-20:G}{1}", "", "- OUTPUT FILES -");
            DisplayMessage("{0,-24:G}{1}", "/out:<filename>", "Output file name");
            DisplayMessage("{0,-24:G}{1}", "/reference:<file>", "The Business object model and other reference metadata");

            DisplayMessage("{0,-24:G}{1}", "", "from the specified assembly files. (Short form: /r)");

            DisplayMessage("{0,-24:G}{1}", "/resource:<file>", " Embeds the specified resource (Short form: /res)");
            DisplayMessage("{0,-24:G}{1}", "/schema:<file>", "Include the specified XML schema for custom rule");
            DisplayMessage("{0,-24:G}{1}", "", "properties (Short form: /s)");

            DisplayMessage("");

            DisplayMessage("{0,-20:G}{1}", "", "- INPUT FILES -");
            DisplayMessage("{0,-24:G}{1}", "/recurse:<wildcard>", "Include all files in the current directory and");
            DisplayMessage("{0,-24:G}{1}", "", "subdirectories according to the wildcard specifications");
            DisplayMessage("{0,-24:G}{1}", "/extractor:<file>", "A file (.rqx) for selecting specific rule");
            DisplayMessage("{0,-24:G}{1}", "", "artifacts. (Short form: /x)");

            DisplayMessage("");

      DisplayMessage("{0,-20:G}{1}", "", "- CODE GENERATION -");
      DisplayMessage("{0,-24:G}{1}", "/debug:[+|-]", "Emit debugging information.");
      DisplayMessage("{0,-24:G}{1}", "/warnaserror:[+|-]", "Treat warnings as errors.");
      DisplayMessage("{0,-24:G}{1}", "/rulesetqname:<text>", "The qualified name of of the generated sub-class of");
      DisplayMessage("{0,-24:G}{1}", "", "ILOG.Rules.RuleSet");
      DisplayMessage("{0,-24:G}{1}", "/inparam:<name>:<type>", "Define an 'In' ruleset parameter.");
      DisplayMessage("{0,-24:G}{1}", "/outparam:<name>:<type>", "Define an 'Out' ruleset parameter.");
      DisplayMessage("{0,-24:G}{1}", "/inoutparam:<name>:<type>", "Define an 'InOut' ruleset parameter.");
      DisplayMessage("{0,-24:G}{1}", "/noruleprop:[+|-]", "Do not embed the properties of rule artifacts.");

      DisplayMessage("");

      DisplayMessage("{0,-20:G}{1}", "", "- ASSEMBLY MANIFEST -");
      DisplayMessage("{0,-24:G}{1}", "/AssemblyTitle", "The title to use in the assembly manifest.");
      DisplayMessage("{0,-24:G}{1}", "/AssemblyDescription", "The description to use in the assembly manifest.");
      DisplayMessage("{0,-24:G}{1}", "/AssemblyConfiguration", "The configuration to use in the assembly manifest.");
      DisplayMessage("{0,-24:G}{1}", "/AssemblyCompany", "The company to use in the assembly manifest.");
      DisplayMessage("{0,-24:G}{1}", "/AssemblyProduct", "The product to use in the assembly manifest.");
      DisplayMessage("{0,-24:G}{1}", "/AssemblyCopyright", "The copyright to use in the assembly manifest.");
      DisplayMessage("{0,-24:G}{1}", "/AssemblyTrademark", "The trademark to use in the assembly manifest.");
      DisplayMessage("{0,-24:G}{1}", "/AssemblyCulture", "The culture to use in the assembly manifest.");
      DisplayMessage("{0,-24:G}{1}", "/AssemblyVersion", "The version to use in the assembly manifest.");
      DisplayMessage("{0,-24:G}{1}", "/AssemblyDelaySign", "The delay sign flag to use in the assembly manifest.");
      DisplayMessage("{0,-24:G}{1}", "/AssemblyKeyFile", "The key file to use in the assembly manifest.");
      DisplayMessage("{0,-24:G}{1}", "/AssemblyKeyName", "The key name to use in the assembly manifest.");

      DisplayMessage("");

      DisplayMessage("{0,-20:G}{1}", "", "- MISCELLANEOUS -");
      DisplayMessage("{0,-24:G}{1}", "/help", "Display this usage message (Short form: /?)");
      DisplayMessage("{0,-24:G}{1}", "/nologo", "Suppress compiler copyright message");

      DisplayMessage("");
    }

    /// <summary>
    /// Called after all switches are parsed, so /nologo anywhere on the command line suppresses the
    /// header.
    /// </summary>
    private void DisplayHeader() {
            if (!_nologo) {
                DisplayMessage("IBM WebSphere ILOG RuleSet Compiler C# .NET version 3.5");
                DisplayMessage("for IBM WebSphere ILOG Rules for .NET version 7.0");
                DisplayMessage("Copyright (c) IBM S.A. 2004-2009. All rights reserved.\n");
            }
        }
    /// <summary>
    /// Prints a label line and then the formatted message, and ends the process with exit code 1;
    /// callers rely on this and don't continue after invalid input.
    /// </summary>
    private void ReportFatalError(string msg, params object[] args) {
            Console.Out.WriteLine("error: ");
            Console.Out.WriteLine(msg, args);
            Environment.Exit(1);
    }
    private void DisplayMessage(string msg, params object[] args) {
            Console.Out.WriteLine(msg, args);
    }

    /// <summary>
    /// Prints only what MessageAdded stored, in arrival order; the /verbose flag is passed to
    /// ErrorMessage.ToString.
    /// </summary>
    private void Report() {
      bool verbose = _options["verbose"] == "+";
      foreach (ErrorMessage e in _messages) {
        Console.Out.WriteLine(e.ToString(verbose));
      }
    }
    /// <summary>
    /// Stores every message, counting Severe and Fatal as errors and Error as warnings; messages of
    /// any other severity are printed but not counted.
    /// </summary>
    public void MessageAdded(object sender, ErrorMessageEventArgs args) {
      ErrorMessage em = args.Message;
      _messages.Add(em);
      if ((em.Severity == ErrorMessageSeverity.Severe) ||
          (em.Severity == ErrorMessageSeverity.Fatal)) {
        _nbErrors++;
      } else if (em.Severity == ErrorMessageSeverity.Error) {
        _nbWarnings++;
      }
    }
  }
}
