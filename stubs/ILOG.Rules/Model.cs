// Stand-in for the rule library's ILOG.Rules.Model namespace, which can't be had: the rule model with its
// parameters and its custom rule property schemas, and the loader environment that the compiler reads it through.
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Schema;
using ILOG.Rules.BusinessModel;
using ILOG.Rules.Parser;

namespace ILOG.Rules.Model {
  public enum RuleSetParameterModes {
    In,
    Out,
    InOut
  }

  public class RuleSetParameter {
    public RuleSetParameter(string name, string type, RuleSetParameterModes mode) {
      Name = name;
      Type = type;
      Mode = mode;
    }

    public string Name { get; }
    public string Type { get; }
    public RuleSetParameterModes Mode { get; }
  }

  public class RuleModel {
    public List<RuleSetParameter> Parameters { get; } = new List<RuleSetParameter>();
    public ModelDefinition ModelDefinition { get; } = new ModelDefinition();
  }

  public class ModelDefinition {
    // The rule parser checks rule files against these schemas.
    public XmlSchemaSet Schemas { get; } = new XmlSchemaSet();

    // The stand-in takes the library's two flags and does not use them.
    public void LoadExtensions(IEnumerable<XmlSchema> schemas, bool first, bool second) {
      foreach (XmlSchema schema in schemas) {
        Schemas.Add(schema);
      }
      Schemas.Compile();
    }
  }

  public class RuleModelExtension {
    private RuleModelExtension(string fileName) {
      FileName = fileName;
    }

    public string FileName { get; }

    public static RuleModelExtension FromFile(string path) {
      return new RuleModelExtension(path);
    }
  }

  public interface ILoaderEnvironment {
    RuleParserProvider ParserProvider { get; }
    CultureInfo CurrentCulture { get; }
    BomModel BusinessObjectModel { get; }
    RuleParser RuleParser { get; }
    RuleParser GetRuleParser(CultureInfo culture, string definition);
    RuleModel RuleModel { get; }
  }
}
