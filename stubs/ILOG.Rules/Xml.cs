// Stand-in for the rule library's ILOG.Rules.Xml namespace, which can't be had.
using System.Xml;
using System.Xml.Schema;

namespace ILOG.Rules.Xml {
  public static class XmlSchemaUtilities {
    public static XmlSchema LoadSchema(string path) {
      using (XmlReader reader = XmlReader.Create(path)) {
        return XmlSchema.Read(reader, null);
      }
    }
  }
}
