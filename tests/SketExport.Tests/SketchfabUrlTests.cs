/*
 * Checks that SketchfabUrl.TryParse reads the 32-character uid, lowercased, and the slug before it
 * from model pages, with or without a language segment and trailing slash, and gives a null slug
 * for embed URLs. IsModelUrl must refuse http, other hosts and relative paths.
 */
using SketExport.Core;

namespace SketExport.Tests;

public class SketchfabUrlTests
{
    private const string Uid = "0123456789abcdef0123456789abcdef";

    [Fact]
    public void TryParse_ReadsModelPagesAndEmbeds_AndRefusesOthers()
    {
        // The slug is the text before the final "-uid".
        Assert.True(SketchfabUrl.TryParse("https://sketchfab.com/3d-models/old-chair-" + Uid, out var uid, out var slug));
        Assert.Equal((Uid, "old-chair"), (uid, slug));
        // An uppercase uid is returned in lowercase.
        Assert.True(SketchfabUrl.TryParse("https://sketchfab.com/fr/3d-models/chaise-" + Uid.ToUpperInvariant() + "/", out uid, out slug));
        Assert.Equal((Uid, "chaise"), (uid, slug));
        Assert.True(SketchfabUrl.TryParse("https://www.sketchfab.com/models/" + Uid + "/embed", out uid, out slug));
        Assert.Equal((Uid, (string?)null), (uid, slug));

        Assert.False(SketchfabUrl.IsModelUrl("http://sketchfab.com/3d-models/chair-" + Uid));
        Assert.False(SketchfabUrl.IsModelUrl("https://example.com/3d-models/chair-" + Uid));
        Assert.False(SketchfabUrl.IsModelUrl("3d-models/chair-" + Uid));
    }
}
