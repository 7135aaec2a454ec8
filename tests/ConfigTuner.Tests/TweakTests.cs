/*
 * Runs the Sound, Decals, Particles and Details tweaks directly on XML files written to a
 * temporary folder, and checks the state each reads back, the nodes each leaves behind, and how a
 * missing file or missing nodes are handled. xUnit builds a new instance for each test, so each
 * test gets its own random folder, made in the constructor and deleted with its contents in
 * Dispose.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace ConfigTuner.Tests
{
  /// <summary>
  /// The tweaks through the methods that their SetState calls, on files that the tests write.
  /// </summary>
  public class TweakTests : IDisposable
  {
    /// <summary>
    /// The values are padded with spaces and tabs so that the tests show they are read trimmed.
    /// particlesEnabled is already true here, yet ParticlesSwitchOnAndOff expects the tweak to read
    /// as off on this file.
    /// </summary>
    private const string EngineConfig =
      "<engine_config.xml><renderer><particlesEnabled> true </particlesEnabled></renderer>" +
      "<soundMgr><WWISE_adv_profile><soundRender><use_config>\tfalse\t</use_config>" +
      "<low_sample_rate>\tfalse\t</low_sample_rate><ambients>\ttrue\t</ambients>" +
      "<reverbs>\ttrue\t</reverbs></soundRender></WWISE_adv_profile></soundMgr></engine_config.xml>";

    private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public TweakTests()
    {
      Directory.CreateDirectory(_folder);
    }

    public void Dispose()
    {
      Directory.Delete(_folder, true);
    }

    private string Write(string xml)
    {
      var file = Path.Combine(_folder, Path.GetRandomFileName());
      File.WriteAllText(file, xml);
      return file;
    }

    private static XmlDocument Load(string file)
    {
      var xmlDoc = new XmlDocument();
      xmlDoc.Load(file);
      return xmlDoc;
    }

    /// <summary>
    /// Trims the text so that padded values compare as plain true or false. A path that matches
    /// nothing gives a null node, so the call throws instead of returning.
    /// </summary>
    private static string Text(string file, string xpath)
    {
      return Load(file).SelectSingleNode(xpath).InnerText.Trim();
    }

    [Fact]
    public void SoundSwitchesOnAndOff()
    {
      var file = Write(EngineConfig);
      // The trailing slash lets each child name be appended directly.
      const string soundRender = "/engine_config.xml/soundMgr/WWISE_adv_profile/soundRender/";

      // Switching on is expected to set low_sample_rate to true and ambients and reverbs to false;
      // switching off is expected to reverse all three.
      Sound.SetSound(file, true);
      Assert.True(Sound.GetState(file));
      Assert.Equal("true", Text(file, soundRender + "low_sample_rate"));
      Assert.Equal("false", Text(file, soundRender + "ambients"));
      Assert.Equal("false", Text(file, soundRender + "reverbs"));

      Sound.SetSound(file, false);
      Assert.False(Sound.GetState(file));
      Assert.Equal("false", Text(file, soundRender + "low_sample_rate"));
      Assert.Equal("true", Text(file, soundRender + "ambients"));
      Assert.Equal("true", Text(file, soundRender + "reverbs"));
    }

    [Fact]
    public void DecalsSwitchOnAndOff()
    {
      var file = Write(EngineConfig);

      Decals.setDecals(file, true);
      Assert.True(Decals.GetState(file));

      Decals.setDecals(file, false);
      Assert.False(Decals.GetState(file));
      // Switching off is expected to remove the node entirely, not to leave it set to false.
      Assert.Null(Load(file).SelectSingleNode("//dynamicDecalsEnabled"));
    }

    [Fact]
    public void ParticlesSwitchOnAndOff()
    {
      var file = Write(EngineConfig);
      Assert.False(Particles.GetState(file));

      Particles.SetParticles(file, true);
      Assert.True(Particles.GetState(file));

      Particles.SetParticles(file, false);
      Assert.False(Particles.GetState(file));
      Assert.Null(Load(file).SelectSingleNode("//particlesEnabled"));
    }

    [Fact]
    public void DetailsReadOnlyTheLowOption()
    {
      // {0} and {1} fill the LOW and MEDIUM values.
      const string settings =
        "<graphics_settings.xml><objectLOD>" +
        "<option><label>LOW</label><value>{0}</value></option>" +
        "<option><label>MEDIUM</label><value>{1}</value></option>" +
        "</objectLOD></graphics_settings.xml>";

      // The state follows the LOW value alone: a padded 0.3 under LOW reads as on, while 1.0 under
      // LOW reads as off even though MEDIUM holds 0.3.
      Assert.True(Details.GetState(Write(string.Format(settings, " 0.3 ", "1.0"))));
      Assert.False(Details.GetState(Write(string.Format(settings, "1.0", "0.3"))));
    }

    [Fact]
    public void SwitchingOnTwiceLeavesOneNode()
    {
      var file = Write(EngineConfig);

      Decals.setDecals(file, true);
      Decals.setDecals(file, true);
      Particles.SetParticles(file, true);
      Particles.SetParticles(file, true);

      // A count of one shows that a second switch-on does not add a duplicate node.
      Assert.Equal(1, Load(file).SelectNodes("//dynamicDecalsEnabled").Count);
      Assert.Equal(1, Load(file).SelectNodes("//particlesEnabled").Count);
    }

    [Fact]
    public void MissingFileReadsAsOff()
    {
      // This file is never created, so every tweak must report off rather than throw.
      var file = Path.Combine(_folder, "missing.xml");

      Assert.False(Sound.GetState(file));
      Assert.False(Details.GetState(file));
      Assert.False(Decals.GetState(file));
      Assert.False(Particles.GetState(file));
    }

    [Fact]
    public void SetSoundThrowsWithoutTheSoundRenderNodes()
    {
      // soundRender has no children, so the nodes that SetSound changes are absent.
      var file = Write("<engine_config.xml><soundMgr><WWISE_adv_profile><soundRender />" +
        "</WWISE_adv_profile></soundMgr></engine_config.xml>");

      Assert.ThrowsAny<Exception>(() => Sound.SetSound(file, true));
    }
  }
}
