/*
 * Reads currency entries from a configuration section and registers each with RusCurrency, passing
 * its code, a gender flag and three forms each for the senior and junior units.
 */
using System.Configuration;
using System.Xml;

namespace EvvoRix
{
    public class RusCurrencySectionHandler : IConfigurationSectionHandler
    {
        public object Create(object parent, object configContext, XmlNode section)
        {
            XmlNode senior;
            XmlNode junior;
            foreach (XmlNode node in section.ChildNodes)
            {
                // Other child nodes, such as comments or differently named elements, are skipped.
                if (node.Name == "currency")
                {
                    senior = node["senior"];
                    junior = node["junior"];
                    // male is true only for the exact text "1"; a missing senior, junior or
                    // attribute throws here.
                    RusCurrency.Register(
                        node.Attributes["code"].InnerText,
                        node.Attributes["male"].InnerText == "1",
                        senior.Attributes["one"].InnerText,
                        senior.Attributes["two"].InnerText,
                        senior.Attributes["five"].InnerText,
                        junior.Attributes["one"].InnerText,
                        junior.Attributes["two"].InnerText,
                        junior.Attributes["five"].InnerText
                    );
                }
            }

            // The section yields no object; its effect is only the registrations above.
            return null;
        }
    }
}
