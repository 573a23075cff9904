// Stand-in for the rule library's ILOG.Rules.Vocabulary namespace, which can't be had: a glossary maps terms to
// their text.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;

namespace ILOG.Rules.Vocabulary {
  public class Glossary : Dictionary<string, string> {
  }

  public static class GlossaryHelper {
    // Throws where the manager's assembly has no resources for the culture or its parents.
    public static void LoadResources(Glossary glossary, ResourceManager manager, CultureInfo culture) {
      foreach (DictionaryEntry entry in manager.GetResourceSet(culture, true, true)) {
        if (entry.Value is string text) {
          glossary[(string) entry.Key] = text;
        }
      }
    }

    public static void MergeGlossary(IDictionary<string, string> source, Glossary target) {
      foreach (KeyValuePair<string, string> term in source) {
        target[term.Key] = term.Value;
      }
    }
  }
}
