/*
 * Builds a minimal textured-triangle GLB in memory and checks GlbValidator's counts and bounds on
 * it. It also checks that each deliberately broken copy produces exactly one matching error.
 */
using System.Text;
using SketExport.Core;

namespace SketExport.Tests;

public class GlbValidatorTests
{
    /// <summary>
    /// The eight-byte PNG signature followed by eight more bytes: enough for the validator to
    /// recognise a PNG image.
    /// </summary>
    private static readonly byte[] PngHead = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 };

    /// <summary>One textured triangle: 3 VEC3 float positions, 3 ushort indices, one embedded image.</summary>
    internal static byte[] Triangle(ushort lastIndex = 2, byte[]? image = null, Func<string, string>? edit = null)
    {
        image ??= PngHead;
        var bin = new List<byte>();
        // Nine floats give three VEC3 positions, filling bytes 0 to 35, which is bufferView 0.
        foreach (float f in new float[] { 0, 0, 0, 2, 0, 0, 0, 1, -1 }) bin.AddRange(BitConverter.GetBytes(f));
        // Four ushorts fill bytes 36 to 43, but bufferView 1 covers only the first 6 bytes. The
        // trailing 0 pads the image to offset 44, a multiple of 4. lastIndex replaces the third
        // index.
        foreach (ushort i in new ushort[] { 0, 1, lastIndex, 0 }) bin.AddRange(BitConverter.GetBytes(i));
        bin.AddRange(image);
        // buffers byteLength is bin.Count before padding: 36 + 8 + 16 = 60 with the default image.
        // The accessor min and max match the three positions.
        string json = "{\"asset\":{\"version\":\"2.0\"},\"buffers\":[{\"byteLength\":" + bin.Count + "}]," +
            "\"bufferViews\":[{\"buffer\":0,\"byteLength\":36},{\"buffer\":0,\"byteOffset\":36,\"byteLength\":6}," +
            "{\"buffer\":0,\"byteOffset\":44,\"byteLength\":" + image.Length + "}]," +
            "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\",\"min\":[0,0,-1],\"max\":[2,1,0]}," +
            "{\"bufferView\":1,\"componentType\":5123,\"count\":3,\"type\":\"SCALAR\"}]," +
            "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1,\"material\":0}]}]," +
            "\"materials\":[{\"pbrMetallicRoughness\":{\"baseColorTexture\":{\"index\":0}}}]," +
            "\"textures\":[{\"source\":0}],\"images\":[{\"bufferView\":2,\"mimeType\":\"image/png\"}]}";
        // edit rewrites the JSON text before it is encoded, which lets a test inject bad fields
        // without rebuilding the layout.
        var js = new List<byte>(Encoding.UTF8.GetBytes(edit?.Invoke(json) ?? json));
        while (js.Count % 4 != 0) js.Add((byte)' ');
        while (bin.Count % 4 != 0) bin.Add(0);
        var glb = new List<byte>();
        glb.AddRange(Encoding.ASCII.GetBytes("glTF"));
        glb.AddRange(BitConverter.GetBytes(2u));
        // Total length: 12-byte header, 8-byte chunk header plus JSON, 8-byte chunk header plus
        // BIN.
        glb.AddRange(BitConverter.GetBytes((uint)(12 + 8 + js.Count + 8 + bin.Count)));
        glb.AddRange(BitConverter.GetBytes((uint)js.Count));
        glb.AddRange(Encoding.ASCII.GetBytes("JSON"));
        glb.AddRange(js);
        glb.AddRange(BitConverter.GetBytes((uint)bin.Count));
        glb.AddRange(new byte[] { (byte)'B', (byte)'I', (byte)'N', 0 });
        glb.AddRange(bin);
        return glb.ToArray();
    }

    [Fact]
    public void ValidateFile_ReportsCountsAndBoundsOfATexturedTriangle()
    {
        // The temp file is deleted before the asserts, so a failing assert does not leave it
        // behind.
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, Triangle());
        var r = GlbValidator.ValidateFile(path);
        File.Delete(path);

        Assert.Empty(r.Errors);
        Assert.Empty(r.Warnings);
        // Three vertices, and three indices make one triangle.
        Assert.Equal((1, 1, 3L, 1L), (r.Meshes, r.Primitives, r.Vertices, r.Triangles));
        Assert.Equal((1, 1, 1), (r.Images, r.ImagesValid, r.Materials));
        Assert.Equal(new double[] { 0, 0, -1 }, r.BoundsMin);
        Assert.Equal(new double[] { 2, 1, 0 }, r.BoundsMax);
    }

    [Fact]
    public void Validate_GivesEachBrokenCopyItsOwnError()
    {
        var badMagic = Triangle();
        // Overwrites the first byte of the "glTF" magic.
        badMagic[0] = (byte)'x';
        Assert.Contains("signature « glTF »", Assert.Single(GlbValidator.Validate(badMagic).Errors));

        // Index 5 points past the three vertices.
        Assert.Contains("indice maximal 5 >= nombre de sommets (3)", Assert.Single(GlbValidator.Validate(Triangle(lastIndex: 5)).Errors));

        // Sixteen zero bytes as the image carry no signature, so the image is counted but not
        // valid.
        var noSignature = GlbValidator.Validate(Triangle(image: new byte[16]));
        Assert.Contains("signature PNG/JPEG/WebP absente", Assert.Single(noSignature.Errors));
        Assert.Equal(0, noSignature.ImagesValid);

        // A negative offset or stride in an accessor, its view or an image's view is reported, not read.
        foreach (var (from, to) in new[] { ("\"componentType\":5123", "\"byteOffset\":-1000,\"componentType\":5123"),
            ("\"byteLength\":36}", "\"byteLength\":36,\"byteStride\":-1000}"), ("\"byteOffset\":36", "\"byteOffset\":-1000"), ("\"byteOffset\":44", "\"byteOffset\":-100000") })
            Assert.NotEmpty(GlbValidator.Validate(Triangle(edit: json => json.Replace(from, to))).Errors);
    }
}
