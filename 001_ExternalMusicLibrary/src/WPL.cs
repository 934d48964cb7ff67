using System.Xml.Serialization;

namespace ExternalMusicLibrary
{
    [XmlRoot("smil")]
    [System.Serializable()]
    public class WPL
    {
	    [XmlElement("head")]
	    public WPLHead Head {set;get;}
	
	    [XmlElement("body")]
	    public WPLBody Body {set;get;}
    }
}
