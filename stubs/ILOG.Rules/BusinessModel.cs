// Stand-in for the rule library's ILOG.Rules.BusinessModel namespace, which can't be had: a business object model
// made of the public classes and interfaces of the assemblies given with /r, and its vocabulary.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ILOG.Rules.Vocabulary;

namespace ILOG.Rules.BusinessModel {
  [Flags]
  public enum BomMemberTypes {
    Class = 1,
    Interface = 2
  }

  public class BomType {
    private readonly Dictionary<string, object> _propertyData = new Dictionary<string, object>();

    public BomType(Type type, bool isExternal) {
      Type = type;
      IsExternal = isExternal;
    }

    public Type Type { get; }
    public bool IsExternal { get; }

    public string FullName {
      get {
        return Type.FullName;
      }
    }

    public void SetPropertyData(string key, object value) {
      _propertyData[key] = value;
    }
  }

  public class BomModel {
    private readonly List<BomType> _types = new List<BomType>();

    public Glossary Glossary { get; } = new Glossary();
    public bool Localizable { get; private set; }

    // The stand-in sends no change notices, so there is nothing to hold back between these two.
    public void BeginUpdate() {
    }

    public void EndUpdate() {
    }

    public void Clear() {
      _types.Clear();
      Glossary.Clear();
      Localizable = false;
    }

    // Base classes that come from another assembly are added as external types.
    public void LoadModel(Assembly assembly) {
      Localizable = assembly.GetManifestResourceNames().Contains("Glossary.resources");
      foreach (Type type in assembly.GetExportedTypes().Where(t => t.IsClass || t.IsInterface)) {
        AddType(new BomType(type, false));
        Type baseType = type.BaseType;
        if (baseType != null && baseType != typeof(object) && baseType.Assembly != assembly) {
          AddType(new BomType(baseType, true));
        }
      }
    }

    public void MergeModel(BomModel source) {
      foreach (BomType type in source._types) {
        AddType(type);
      }
    }

    public IEnumerable<BomType> SelectMembers(BomMemberTypes kinds) {
      return _types.Where(t => (t.Type.IsClass && kinds.HasFlag(BomMemberTypes.Class)) ||
                               (t.Type.IsInterface && kinds.HasFlag(BomMemberTypes.Interface)));
    }

    public BomType FindType(string fullName) {
      return _types.FirstOrDefault(t => t.FullName == fullName);
    }

    private void AddType(BomType type) {
      if (FindType(type.FullName) == null) {
        _types.Add(type);
      }
    }
  }

  public static class BomResourceHelper {
    // The stand-in's terms are the same for every culture, so the culture and the flag are not used.
    public static IDictionary<string, string> ExportResources(BomModel model, CultureInfo culture, bool flag) {
      return new Dictionary<string, string>(model.Glossary);
    }

    public static void ImportResources(BomModel model, IDictionary<string, string> terms, bool flag) {
      GlossaryHelper.MergeGlossary(terms, model.Glossary);
    }
  }

  public static class BomUtilities {
    // The stand-in ships no boot vocabulary, so there is nothing to import.
    public static void ImportBootVocabulary(BomModel model, CultureInfo culture) {
    }
  }
}
