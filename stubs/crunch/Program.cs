// Stand-in for the crunch texture compressor (crunch_upx.exe), a native Windows tool that no package
// registry serves. ConfigTuner embeds this program under that name and runs it once per texture.
// It really rescales uncompressed 32-bit DDS files; for any other file it says why on stderr and
// exits non-zero. Options other than /relrescale, /mipMode, /out and -file change nothing.
using System;
using System.Globalization;
using System.IO;

namespace Crunch
{
  /// <summary>
  /// Parses the arguments, checks that the input is an uncompressed 32-bit DDS, box-filters its top
  /// level to the scaled size, and writes a new header followed by that level and, when mipmaps are
  /// asked for, each halved level down to 1x1. Unlike crunch, which writes block-compressed
  /// formats, this stub keeps the source's uncompressed pixel format in its output.
  /// </summary>
  internal static class Program
  {
    // "DDS " and the 124-byte header that follows it.
    private const int HeaderSize = 128;
    private const int DDPF_FOURCC = 0x4, DDPF_RGB = 0x40;

    private static int Main(string[] args)
    {
      string input = null;
      try
      {
        double scaleX = 1, scaleY = 1;
        string mipMode = "Generate", output = null;
        for (int i = 0; i < args.Length; i++)
        {
          switch (args[i].ToLowerInvariant())
          {
            case "/relrescale":
              scaleX = double.Parse(args[++i], CultureInfo.InvariantCulture);
              scaleY = double.Parse(args[++i], CultureInfo.InvariantCulture);
              break;
            case "/mipmode": mipMode = args[++i]; break;
            case "/out": output = args[++i]; break;
            case "-file": input = args[++i]; break;
          }
        }
        // Unlike crunch, whose UseSource modes keep the source's own mipmaps, any mip mode but
        // Generate writes the top level alone here.
        Rescale(input, output, scaleX, scaleY, mipMode.Equals("Generate", StringComparison.OrdinalIgnoreCase));
        return 0;
      }
      catch (Exception e)
      {
        Console.Error.WriteLine("crunch: " + (input ?? "no -file given") + ": " + e.Message);
        return 1;
      }
    }

    private static void Rescale(string input, string output, double scaleX, double scaleY, bool mipmaps)
    {
      byte[] source = File.ReadAllBytes(input);
      if (source.Length < HeaderSize || BitConverter.ToUInt32(source, 0) != 0x20534444 || BitConverter.ToInt32(source, 4) != 124)
        throw new InvalidDataException("not a DDS file");
      int pixelFlags = BitConverter.ToInt32(source, 80);
      if ((pixelFlags & DDPF_FOURCC) != 0 || (pixelFlags & DDPF_RGB) == 0 || BitConverter.ToInt32(source, 88) != 32)
        throw new InvalidDataException("only uncompressed 32-bit DDS files are read");
      int height = BitConverter.ToInt32(source, 12), width = BitConverter.ToInt32(source, 16);
      if (width < 1 || height < 1 || (long)width * height * 4 > source.Length - HeaderSize)
        throw new InvalidDataException("bad size or pixel data cut short");

      int levelWidth = Math.Max(1, (int)(width * scaleX)), levelHeight = Math.Max(1, (int)(height * scaleY));
      int mipCount = 1;
      if (mipmaps)
        for (int size = Math.Max(levelWidth, levelHeight); size > 1; size /= 2)
          mipCount++;

      byte[] level = Resize(source, HeaderSize, width, height, levelWidth, levelHeight);
      using (var writer = new BinaryWriter(File.Create(output)))
      {
        WriteHeader(writer, source, levelWidth, levelHeight, mipCount);
        writer.Write(level);
        for (int i = 1; i < mipCount; i++)
        {
          int nextWidth = Math.Max(1, levelWidth / 2), nextHeight = Math.Max(1, levelHeight / 2);
          level = Resize(level, 0, levelWidth, levelHeight, nextWidth, nextHeight);
          writer.Write(level);
          levelWidth = nextWidth;
          levelHeight = nextHeight;
        }
      }
    }

    /// <summary>
    /// Each target pixel gets the average, channel by channel, of the source pixels it covers.
    /// </summary>
    private static byte[] Resize(byte[] source, int offset, int width, int height, int newWidth, int newHeight)
    {
      var target = new byte[newWidth * newHeight * 4];
      for (int y = 0; y < newHeight; y++)
      {
        int top = (int)((long)y * height / newHeight);
        int bottom = Math.Max(top + 1, (int)((long)(y + 1) * height / newHeight));
        for (int x = 0; x < newWidth; x++)
        {
          int left = (int)((long)x * width / newWidth);
          int right = Math.Max(left + 1, (int)((long)(x + 1) * width / newWidth));
          int count = (bottom - top) * (right - left);
          for (int channel = 0; channel < 4; channel++)
          {
            long sum = 0;
            for (int sy = top; sy < bottom; sy++)
              for (int sx = left; sx < right; sx++)
                sum += source[offset + ((long)sy * width + sx) * 4 + channel];
            target[((long)y * newWidth + x) * 4 + channel] = (byte)((sum + count / 2) / count);
          }
        }
      }
      return target;
    }

    private static void WriteHeader(BinaryWriter writer, byte[] source, int width, int height, int mipCount)
    {
      const int DDSD_CAPS = 0x1, DDSD_HEIGHT = 0x2, DDSD_WIDTH = 0x4, DDSD_PITCH = 0x8,
        DDSD_PIXELFORMAT = 0x1000, DDSD_MIPMAPCOUNT = 0x20000;
      const int DDSCAPS_COMPLEX = 0x8, DDSCAPS_TEXTURE = 0x1000, DDSCAPS_MIPMAP = 0x400000;
      bool mipmapped = mipCount > 1;

      writer.Write(0x20534444);
      writer.Write(124);
      writer.Write(DDSD_CAPS | DDSD_HEIGHT | DDSD_WIDTH | DDSD_PITCH | DDSD_PIXELFORMAT | (mipmapped ? DDSD_MIPMAPCOUNT : 0));
      writer.Write(height);
      writer.Write(width);
      writer.Write(width * 4);
      writer.Write(0);
      writer.Write(mipCount);
      writer.Write(new byte[44]);
      // The source's own pixel format block, masks included.
      writer.Write(source, 76, 32);
      writer.Write(DDSCAPS_TEXTURE | (mipmapped ? DDSCAPS_COMPLEX | DDSCAPS_MIPMAP : 0));
      writer.Write(new byte[16]);
    }
  }
}
