/*
 * Toggles dynamic decals in the engine config. SetState runs setDecals between
 * Utils.EnsureEngineConfig and Utils.RemoveEqualEngineConfig while Ui.InProgress is set, and
 * GetState reads back the flag that setDecals writes.
 */
using System;

namespace ConfigTuner
{
  internal static class Decals
  {
    public static void SetState(bool enable)
    {
      Ui.InProgress = true;
      Utils.EnsureEngineConfig();
      setDecals(App.engineConfig, enable);
      Utils.RemoveEqualEngineConfig();
      Ui.InProgress = false;
    }

    /// <summary>
    /// Returns true only when renderer/dynamicDecalsEnabled reads false after trimming and
    /// lowercasing, so " false " matches. A missing file or node throws inside the try and gives
    /// false.
    /// </summary>
    public static bool GetState(string filename)
    {
      var xmlDoc = new System.Xml.XmlDocument();
      try
      {
        xmlDoc.Load(filename);
        return xmlDoc.DocumentElement
          .SelectSingleNode("/engine_config.xml/renderer/dynamicDecalsEnabled")
          .InnerText.Trim().ToLower() == "false";
      }
      catch (Exception) { return false; }
    }

    public static void setDecals(string filename, bool state)
    {
      var xmlDoc = new System.Xml.XmlDocument();
      xmlDoc.Load(filename);

      var renderer = xmlDoc.DocumentElement.SelectSingleNode("/engine_config.xml/renderer");
      // Every existing entry is removed first, so there is never more than one. With state false
      // the element is simply left out.
      foreach (System.Xml.XmlNode node in renderer.SelectNodes("dynamicDecalsEnabled"))
        renderer.RemoveChild(node);

      if (state)
        renderer.InnerXml += "<dynamicDecalsEnabled> false </dynamicDecalsEnabled>";

      try { xmlDoc.Save(filename); }
      catch (Exception) { throw new Exception("Unable to save XML data to " + filename); }
    }
  }
}
