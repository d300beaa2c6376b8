/*
 * Checks that System.Text.Json fills AppMetadata from claim JSON whose keys match its lowercase
 * property names.
 */
using System.Text.Json;
using PDF2WordUI;
using Xunit;

public class AppMetadataTests
{
    [Fact]
    public void ReadsTheFeaturesOfTheAppMetadataClaim()
    {
        // As App.Authorize reads the token's "https://www.elmetia.com/app_metadata" claim.
        AppMetadata appMetadata = JsonSerializer.Deserialize<AppMetadata>("{\"features\":[{\"name\":\"PDF2WORD\",\"expiration\":1893456000}]}");

        // Assert.Single fails unless exactly one feature was read, and returns it.
        var feature = Assert.Single(appMetadata.features);
        Assert.Equal("PDF2WORD", feature.name);
        Assert.Equal(1893456000, feature.expiration);
    }
}
