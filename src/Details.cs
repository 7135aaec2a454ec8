/*
 * Switches the LOW object-detail option in the graphics settings file. SetDetails(true) sets that
 * option's value to 0.3 and strips its distance entries, SetDetails(false) deletes the file, and
 * GetState reports whether the 0.3 value is present.
 */
using System;
using System.IO;
using System.Xml;

namespace ConfigTuner
{
  internal static class Details
  {
    public static void SetState(bool enable)
    {
      Ui.InProgress = true;
      Utils.EnsureGraphicsSettings();
      SetDetails(App.graphicsSettings, enable);
      Ui.InProgress = false;
    }

    public static bool GetState(string filename)
    {
      var xmlDoc = new XmlDocument();
      try
      {
        xmlDoc.Load(filename);
        // True only when the LOW option's value trims to "0.3". A missing file or node falls into
        // the catch and gives false.
        return xmlDoc.DocumentElement
          .SelectSingleNode("/graphics_settings.xml/objectLOD/option[label/text()='LOW']/value")
          .InnerText.Trim().ToLower() == "0.3";
      }
      catch (Exception) { return false; }
    }

    public static void SetDetails(string filename, bool state)
    {
      if (state)
      {
        var xmlDoc = new XmlDocument();
        xmlDoc.Load(filename);

        var odLow = xmlDoc.DocumentElement.SelectSingleNode("/graphics_settings.xml/objectLOD/option[label/text()='LOW']");
        foreach (XmlNode node in odLow.SelectNodes("switch_distance|second_value"))
          odLow.RemoveChild(node);

        odLow.SelectSingleNode("value").InnerText = "0.3";

        try { xmlDoc.Save(filename); }
        catch (Exception) { throw new Exception("Unable to save XML data to " + filename); }
      }
      else
      {
        try
        {
          // Turning this off removes the whole file, then Utils.DeleteEmptyTree prunes its folder
          // upward toward res_mods\<fullVersion>. Any failure is rethrown as "Unable to delete".
          File.Delete(filename);
          Utils.DeleteEmptyTree(Path.GetDirectoryName(filename),
            App.CurrentFolder + @"\res_mods\" + App.fullVersion);
        }
        catch (Exception) { throw new Exception("Unable to delete " + filename); }
      }
    }
  }
}
