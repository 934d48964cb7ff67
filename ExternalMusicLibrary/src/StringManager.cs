/*
 * Loads localized UI strings into a dictionary and looks them up by key. Init resolves a language
 * folder under Customizations from a vendor name in the registry. Update then reads Smartlet.xml
 * for English and, when another UI language applies, reads that language's file over it. GetString
 * returns the stored text or the key itself, so lookups find nothing until Init has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Globalization;

using Microsoft.Win32;

public class StringManager
{
    private Dictionary<string, string> m_stringDict;
    private string m_strCurrentDir = null;
    private string m_strLanguageDir = null;

    private static readonly string MUSIC_KEYPATH = @"Software\MellaDor\TouchSmart\Music";
    private static readonly string LANGKEY_KEYNAME = "Feature_lang";
    private static readonly string STR_LANGUAGE = "Language";

    public StringManager()
    {
        m_stringDict = new Dictionary<string, string>();
    }

    //load language xml file, and store its content to a dictionary
    public void Init()
    {
        InitFolderPath();
        Update();
    }

    public void Update()
    {
        UpdateFromXml("Smartlet.xml");
    }

    private void InitFolderPath()
    {
        Uri dllpath = new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase);
        string strCodePath = System.IO.Path.GetDirectoryName(dllpath.LocalPath);

        // Two levels above this assembly's folder; the vendor subfolder becomes Generic when
        // opening the registry key or casting its Vendor value throws.
        m_strCurrentDir = Path.Combine(strCodePath, @"..\..\");
        string strVendor;
        try
        {
            RegistryKey machineKey = Registry.LocalMachine;
            machineKey = machineKey.OpenSubKey(MUSIC_KEYPATH);
            object objVendorValue = machineKey.GetValue("Vendor");
            machineKey.Close();
            strVendor = (string)objVendorValue;
        }
        catch
        {
            strVendor = "Generic";
        }
        m_strLanguageDir = Path.Combine(m_strCurrentDir, "Customizations", strVendor, STR_LANGUAGE);
    }

    private void UpdateFromXml(string strFile)
    {
        // The registry setting wins. An empty result, which is returned on any registry error, or
        // a null from a missing value falls back to the current UI culture.
        string strUILang = GetUILangFromRegistry();

        if (String.IsNullOrEmpty(strUILang))
        {
            strUILang = GetUILangFromCurrentUICulture();
        }

        // Load English as fallback language in case custimized UI language doesn't exist
        LoadXMLByLang("ENU", strFile);
        // Loading the localized file second overwrites English entries with the same key, while
        // keys it lacks keep their English text; a missing language file leaves English alone.
        if (strUILang != "ENU")
        {
            LoadXMLByLang(strUILang, strFile);
        }
    }

    private string GetUILangFromCurrentUICulture()
    {
        CultureInfo currentCultureInfo = CultureInfo.CurrentUICulture;
        // Three-letter Windows names such as ENU or DEU match the folder names, and a few variants
        // are folded into the folder of their base language below.
        string cultureName = currentCultureInfo.ThreeLetterWindowsLanguageName;
        // map regional variants to the language folders that exist
        if (cultureName == "ZHH")
        {
            cultureName = "CHT";
        }
        else if (cultureName == "ESN" || cultureName == "ESM") // ES-ES, ES-MX
        {
            cultureName = "ESP";
        }
        else if (cultureName == "FRC") // FR-CA
        {
            cultureName = "FRA";
        }
        return cultureName;
    }
    
    private string GetUILangFromRegistry()
    {
        RegistryKey machineKey = Registry.LocalMachine;
        try
        {
            machineKey = machineKey.OpenSubKey(MUSIC_KEYPATH);
            object objUILang = machineKey.GetValue(LANGKEY_KEYNAME);
            machineKey.Close();
            return (string)objUILang;
        }
        catch (Exception)
        {
            return "";
        }
    }

    private bool LoadXMLByLang(string lang, string strFile)
    {
        string path = Path.Combine(m_strLanguageDir, lang, strFile);
        return LoadXML(path);
    }
    /// <summary>
    /// Scans every node and, wherever the reader can step onto two attributes, takes the first
    /// attribute's value as the key and the second's as the text, whatever their names. For
    /// example, &lt;s id="Play" text="Wiedergabe"/&gt; stores Play → Wiedergabe. Returns false only
    /// when the file does not exist.
    /// </summary>
    private bool LoadXML(string xmlPath)
    {
        if (!File.Exists(xmlPath))
        {
            return false;
        }

        XmlTextReader localXmlTextReader = new XmlTextReader(xmlPath);
        // A null resolver keeps the reader from loading external resources, such as a DTD
        // referenced by the file.
        localXmlTextReader.XmlResolver = null;

        while (localXmlTextReader.Read())
        {
            switch (localXmlTextReader.NodeType)
            {
                case XmlNodeType.Element:
                case XmlNodeType.Attribute:
                case XmlNodeType.Text:
                case XmlNodeType.EndElement:
                    if (localXmlTextReader.MoveToNextAttribute() == true)
                    {
                        string key = localXmlTextReader.Value;
                        if (localXmlTextReader.MoveToNextAttribute() == true)
                        {
                            string value = localXmlTextReader.Value;
                            //store to dictionary
                            try
                            {
                                // A duplicate key makes Add throw, and the catch overwrites the
                                // entry, so the last value read wins.
                                m_stringDict.Add(key, value);
                            }
                            catch (ArgumentException)
                            {
                                m_stringDict[key] = value;
                            }
                        }
                    }
                    break;
            }
        }
        localXmlTextReader.Close();
        return true;
    }


    // Given a key, get its corresponding localized string. If no localized string
    // is found, it will return the key itself 
    public string GetString(string key)
    {
        string localizedString;
        // A null key makes TryGetValue throw ArgumentNullException.
        if (this.m_stringDict.TryGetValue(key, out localizedString))
        {
            return localizedString;
        }
        return key;     // Return key if no localized string can be found
    }
}
