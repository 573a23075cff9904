// Stand-in for the rule library's ILOG.Rules.Parser namespace, which can't be had. A rule file (.brl) is XML holding
// one rule: <rule name="gold" author="Ann">definition</rule>. Every attribute is a rule property, and the
// definition is carried as written, not translated from the business language.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using ILOG.Rules.BusinessModel;
using ILOG.Rules.Model;
using ILOG.Rules.Utilities;

namespace ILOG.Rules.Parser {
  public class RuleParserProvider {
    public RuleParser GetParser(BomModel model, RuleModel ruleModel, CultureInfo culture, string definition) {
      return new RuleParser(ruleModel);
    }
  }

  public class Rule {
    public string Name { get; set; }
    public string Definition { get; set; }
    public IDictionary<string, string> Properties { get; set; }
  }

  public class RuleParser {
    private readonly RuleModel _ruleModel;

    public RuleParser(RuleModel ruleModel) {
      _ruleModel = ruleModel;
    }

    // Reads one rule file, checked against the rule model's extension schemas. A file that can't be read or
    // checked adds a Severe message to errors and gives null.
    public Rule Parse(string fileName, IList<ErrorMessage> errors) {
      XmlReaderSettings settings = new XmlReaderSettings();
      if (_ruleModel.ModelDefinition.Schemas.Count > 0) {
        settings.ValidationType = ValidationType.Schema;
        settings.Schemas = _ruleModel.ModelDefinition.Schemas;
      }
      int line = 0;
      string text;
      try {
        using (XmlReader reader = XmlReader.Create(fileName, settings)) {
          XElement root = XElement.Load(reader, LoadOptions.SetLineInfo);
          string name = (string) root.Attribute("name");
          if (!string.IsNullOrEmpty(name)) {
            return new Rule {
              Name = name,
              Definition = root.Value.Trim(),
              Properties = root.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value)
            };
          }
          line = ((IXmlLineInfo) root).LineNumber;
          text = "The rule has no name";
        }
      } catch (XmlException e) {
        line = e.LineNumber;
        text = e.Message;
      } catch (XmlSchemaException e) {
        line = e.LineNumber;
        text = e.Message;
      } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
        text = "Can't read the rule file: " + e.Message;
      }
      errors.Add(new ErrorMessage {
        MessageText = text,
        Severity = ErrorMessageSeverity.Severe,
        FileName = fileName,
        Line = line
      });
      return null;
    }
  }
}
