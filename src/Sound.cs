/*
 * Switches a reduced sound profile in the engine config. SetSound writes four soundRender flags
 * together, while GetState reads back only use_config and reports true when it trims to true.
 */
using System;

namespace ConfigTuner
{
  internal static class Sound
  {
    public static void SetState(bool enable)
    {
      Ui.InProgress = true;
      Utils.EnsureEngineConfig();
      SetSound(App.engineConfig, enable);
      Utils.RemoveEqualEngineConfig();
      Ui.InProgress = false;
    }

    public static bool GetState(string filename)
    {
      var xmlDoc = new System.Xml.XmlDocument();
      try
      {
        xmlDoc.Load(filename);
        return xmlDoc.DocumentElement
          .SelectSingleNode(@"/engine_config.xml/soundMgr/WWISE_adv_profile/soundRender/use_config")
          .InnerText.Trim().ToLower() == "true";
      }
      catch (Exception) { return false; }
    }

    public static void SetSound(string filename, bool state)
    {
      var xmlDoc = new System.Xml.XmlDocument();
      xmlDoc.Load(filename);

      var soundconfig = xmlDoc.DocumentElement.SelectSingleNode(@"/engine_config.xml/soundMgr/WWISE_adv_profile/soundRender");
      // use_config and low_sample_rate follow state, and ambients and reverbs get its opposite;
      // state true writes true, true, false, false. The Trim in GetState drops the tab padding. A
      // missing child node throws before the save.
      soundconfig.SelectSingleNode("use_config").InnerText = (state ? "\ttrue\t" : "\tfalse\t");
      soundconfig.SelectSingleNode("low_sample_rate").InnerText = (state ? "\ttrue\t" : "\tfalse\t");
      soundconfig.SelectSingleNode("ambients").InnerText = (state ? "\tfalse\t" : "\ttrue\t");
      soundconfig.SelectSingleNode("reverbs").InnerText = (state ? "\tfalse\t" : "\ttrue\t");

      try { xmlDoc.Save(filename); }
      catch (Exception) { throw new Exception("Unable to save XML data to " + filename); }
    }
  }
}
