/*
 * Checks two things. A logo.png in the data folder replaces the title logo and drops its shadow
 * until the file is deleted. ImageLoader.TryLoad refuses a wrong extension, undecodable bytes, an
 * oversize file and an oversize image, each with its own reason. The oversize image is built in
 * memory as a small PNG, so no large file is needed.
 */
using System.IO;
using System.IO.Compression;
using Xunit;

namespace ValhallaMenuCompanion.Tests
{
public class LogoTests
{
    [Fact]
    public void TitleShowsLogoPngUntilTheFileIsRemoved()
    {
        using var run = new GameRun().Set("Branding", "Enabled", "true").Png("logo.png").Start();
        string shown = run.Do("show");
        Assert.Contains("image LOGO: ValhallaCompanion_TitleLogo", shown);
        Assert.DoesNotContain("LogoShadow", shown);

        // The 5-second reload notices the file is gone and gives the game's logo back.
        File.Delete(run.Data("logo.png"));
        // Six seconds lets one 5-second reload pass, with a second to spare.
        run.Do("wait 6");
        shown = run.Do("show");
        // The pattern is anchored at both ends so only the bare name matches, not
        // valheim_logo_shadow. The \r? allows a CRLF listing.
        Assert.Matches(@"(?m)^\s*image LOGO: valheim_logo\r?$", shown);
        Assert.Contains("image LogoShadow: valheim_logo_shadow", shown);
    }

    [Fact]
    public void ImageLoaderRefusesWhatIsNoImageOrTooBig()
    {
        string folder = Directory.CreateTempSubdirectory("vmc-img").FullName;
        try
        {
            string text = Path.Combine(folder, "notes.txt");
            File.WriteAllText(text, "hello");
            string fake = Path.Combine(folder, "fake.png");
            File.WriteAllText(fake, "not a picture");
            // Sparse: the length is checked before anything is read.
            string huge = Path.Combine(folder, "huge.png");
            // 16 MiB is 16,777,216 bytes, so this file is one byte over the limit.
            using (var stream = File.Create(huge)) stream.SetLength(16L * 1024 * 1024 + 1);
            string wide = Path.Combine(folder, "wide.png");
            // 4097 × 4096 is 16,781,312 pixels, 4096 over 16 × 1024 × 1024, while the file itself
            // stays small.
            File.WriteAllBytes(wide, GreyPng(4097, 4096));

            string reason;
            Assert.Null(ImageLoader.TryLoad(text, out reason));
            Assert.Equal("not a .png or .jpg file", reason);
            Assert.Null(ImageLoader.TryLoad(fake, out reason));
            Assert.Equal("could not decode the image", reason);
            Assert.Null(ImageLoader.TryLoad(huge, out reason));
            Assert.Equal("file larger than 16 MiB", reason);
            Assert.Null(ImageLoader.TryLoad(wide, out reason));
            Assert.Equal("image larger than 16 megapixels", reason);
        }
        finally { Directory.Delete(folder, true); }
    }

    // A small file of many black pixels: grey 8-bit rows, zlib-packed (the decoder skips CRCs).
    private static byte[] GreyPng(int width, int height)
    {
        var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var header = new MemoryStream();
        header.Write(BigEndian(width));
        header.Write(BigEndian(height));
        // After width and height, the PNG header holds bit depth 8, then zeros for colour type,
        // compression, filter and interlace.
        header.Write(new byte[] { 8, 0, 0, 0, 0 });
        Chunk(png, "IHDR", header.ToArray());
        var data = new MemoryStream();
        // Each row is a filter byte plus one byte per pixel, all zero: 4098 × 4096 bytes before
        // packing.
        using (var zlib = new ZLibStream(data, CompressionLevel.Fastest, true)) zlib.Write(new byte[(width + 1) * height]);
        Chunk(png, "IDAT", data.ToArray());
        Chunk(png, "IEND", new byte[0]);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        // A chunk is its data length, its type, the data and a four-byte trailer, which is left
        // zero here.
        png.Write(BigEndian(data.Length));
        png.Write(System.Text.Encoding.ASCII.GetBytes(type));
        png.Write(data);
        png.Write(new byte[4]);
    }

    private static byte[] BigEndian(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
}
}
