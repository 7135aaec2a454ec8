/*
 * Toggles particles in the engine config in the same steps as the decals setting. SetState runs
 * SetParticles between Utils.EnsureEngineConfig and Utils.RemoveEqualEngineConfig, and GetState
 * reads the flag back.
 */
using System;
using System.Xml;

namespace ConfigTuner
{
  internal static class Particles
  {
    public static void SetState(bool enable)
    {
      Ui.InProgress = true;
      Utils.EnsureEngineConfig();
      SetParticles(App.engineConfig, enable);
      Utils.RemoveEqualEngineConfig();
      Ui.InProgress = false;
    }

    public static bool GetState(string filename)
    {
      var xmlDoc = new XmlDocument();
      try
      {
        xmlDoc.Load(filename);
        // Any load or lookup exception yields false, so true means the file loads and
        // particlesEnabled trims to false.
        return xmlDoc.DocumentElement
          .SelectSingleNode("/engine_config.xml/renderer/particlesEnabled")
          .InnerText.Trim().ToLower() == "false";
      }
      catch (Exception) { return false; }
    }

    public static void SetParticles(string filename, bool state)
    {
      var xmlDoc = new XmlDocument();
      xmlDoc.Load(filename);

      var renderer = xmlDoc.DocumentElement.SelectSingleNode("/engine_config.xml/renderer");
      // All existing particlesEnabled children are removed first, so a write never adds a
      // duplicate.
      foreach (XmlNode node in renderer.SelectNodes("particlesEnabled"))
        renderer.RemoveChild(node);

      if (state)
        renderer.InnerXml += "<particlesEnabled> false </particlesEnabled>";

      try { xmlDoc.Save(filename); }
      catch (Exception) { throw new Exception("Unable to save XML data to " + filename); }
    }
  }
}
