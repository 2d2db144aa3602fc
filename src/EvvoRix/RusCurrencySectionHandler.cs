using System.Configuration;
using System.Xml;

namespace EvvoRix
{
    public class RusCurrencySectionHandler : IConfigurationSectionHandler
    {
        public object Create(object parent, object configContext, XmlNode section)
        {
            XmlNode x;
            XmlNode x1;
            foreach (XmlNode node in section.ChildNodes)
            {
                if (node.Name == "currency")
                {
                    x = node["senior"];
                    x1 = node["junior"];
                    RusCurrency.Register(
                        node.Attributes["code"].InnerText,
                        node.Attributes["male"].InnerText == "1",
                        x.Attributes["one"].InnerText,
                        x.Attributes["two"].InnerText,
                        x.Attributes["five"].InnerText,
                        x1.Attributes["one"].InnerText,
                        x1.Attributes["two"].InnerText,
                        x1.Attributes["five"].InnerText
                    );
                }
            }

            return null;
        }
    }
}
