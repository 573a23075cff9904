// Stand-in for the rule library's ILOG.Rules.Query namespace, which can't be had: an extractor query (.rqx) is an
// XML file whose root element's text is a wildcard on rule names.
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using ILOG.Rules.Model;

namespace ILOG.Rules.Query {
  public class RuleQuery {
    private readonly Regex _pattern;

    private RuleQuery(string wildcard) {
      _pattern = new Regex("^" + Regex.Escape(wildcard).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
    }

    // Gives null when the file is missing or is not well-formed XML.
    public static RuleQuery Create(RuleModel model, string path) {
      try {
        return new RuleQuery(XDocument.Load(path).Root.Value.Trim());
      } catch (IOException) {
        return null;
      } catch (XmlException) {
        return null;
      }
    }

    public bool Matches(string ruleName) {
      return _pattern.IsMatch(ruleName);
    }
  }
}
