/*
 * Static holder for the main window and a shared busy flag. Enable and Disable toggle the same
 * three controls: the ratio box and both action buttons.
 */
namespace ConfigTuner
{
  internal static class Ui
  {
    public static MainWindow MWindow { get; set; }
    public static bool InProgress { get; set; }

    public static void Enable()
    {
      MWindow.cbRatio.IsEnabled = true;
      MWindow.btnCleanup.IsEnabled = true;
      MWindow.btnCompress.IsEnabled = true;
    }

    public static void Disable()
    {
      MWindow.cbRatio.IsEnabled = false;
      MWindow.btnCleanup.IsEnabled = false;
      MWindow.btnCompress.IsEnabled = false;
    }
  }
}
