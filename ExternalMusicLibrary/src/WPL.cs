/*
 * Mirrors the root <smil> element of a .wpl playlist for XmlSerializer, mapping its <head> title
 * and its <body> to properties.
 */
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

namespace ExternalMusicLibrary
{
    // The <head> of a .wpl file.
    [System.Serializable()]
    public class WPLHead
    {
        [XmlElement("title")]
        public string Title {set;get;}
    }
}
