/*
 * Builds a real temporary tree to test DeleteEmptyTree. The first call removes the empty a/b chain
 * but stops at kept, which still holds a file. After the file is deleted, kept goes too, while
 * root, the stop point, survives until the test removes it.
 */
using System.IO;
using Xunit;

namespace ConfigTuner.Tests
{
  public class UtilsTests
  {
    [Fact]
    public void DeleteEmptyTreeStopsAtRootAndKeepsFoldersThatAreNotEmpty()
    {
      var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      var kept = Path.Combine(root, "kept");
      var empty = Path.Combine(kept, "a", "b");
      Directory.CreateDirectory(empty);
      File.WriteAllText(Path.Combine(kept, "file.txt"), "");

      Utils.DeleteEmptyTree(empty, root);
      Assert.False(Directory.Exists(Path.Combine(kept, "a")));
      Assert.True(Directory.Exists(kept));

      File.Delete(Path.Combine(kept, "file.txt"));
      Utils.DeleteEmptyTree(kept, root);
      Assert.False(Directory.Exists(kept));
      Assert.True(Directory.Exists(root));
      Directory.Delete(root);
    }
  }
}
