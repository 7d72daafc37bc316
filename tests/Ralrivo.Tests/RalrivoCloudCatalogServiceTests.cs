using System.Net;
using Ralrivo.Storage.Integration.Lightroom;

namespace Ralrivo.Tests;

public class RalrivoCloudCatalogServiceTests(RalrivoServiceFixture service) : IClassFixture<RalrivoServiceFixture>
{
    [Fact]
    public async Task RefusedWhileUnpaidThenCatalogBuiltOncePaid()
    {
        using var temp = new TempFolder();
        var folder = temp.Combine("2024-05-06 Trip");
        var photo = TestMedia.WriteJpeg(Path.Combine(folder, "a.jpg"), new DateTime(2024, 5, 6, 7, 8, 9));
        var catalog = Path.Combine(folder, "Lightroom Catalog", "2024-05-06 Trip.lrcat");
        var (client, email) = await SignInAsync();

        var access = await client.GetAccessAsync(true, default);
        var refused = await client.CreateAsync(folder, [], LightroomPreset.None, default);
        var permit = await Assert.ThrowsAsync<RalrivoServiceException>(() => client.GetPreviewPermitAsync(catalog, default));

        Assert.Equal((false, "none"), (access.IsActive, access.Status));
        Assert.Equal(LightroomCatalogStatus.Failed, refused.Status);
        Assert.Contains("Lightroom plan is needed", refused.Error);
        Assert.False(File.Exists(catalog));
        Assert.Equal((HttpStatusCode.PaymentRequired, "LIGHTROOM_PLAN_REQUIRED"), (permit.StatusCode, permit.Code));

        await service.MarkPaidAsync(email);
        Assert.False((await client.GetAccessAsync(false, default)).IsActive);
        Assert.True((await client.GetAccessAsync(true, default)).IsActive);
        var created = await client.CreateAsync(folder, [], LightroomPreset.None, default);

        Assert.Equal((LightroomCatalogStatus.Created, catalog, 1, 1, ""), (created.Status, created.CatalogPath, created.PhotoCount, created.TotalPhotoCount, created.Error));
        Assert.Equal([photo], created.AddedPhotoPaths);
        Assert.Equal([LightroomCatalogManifestWriter.NormalizePath(photo)], LightroomCatalogManifestWriter.ReadPhotoPaths(catalog));
        Assert.Equal(catalog, (await client.GetPreviewPermitAsync(catalog, default)).CatalogPath);
    }

    [Fact]
    public async Task UpdateAddsOnlyNewPhotosInPlaceKeepingTheIdentity()
    {
        using var temp = new TempFolder();
        var folder = temp.Combine("Shoot");
        TestMedia.WriteJpeg(Path.Combine(folder, "a.jpg"), new DateTime(2024, 5, 6, 7, 8, 9));
        var catalog = Path.Combine(folder, "Lightroom Catalog", "Shoot.lrcat");
        var (client, email) = await SignInAsync();
        await service.MarkPaidAsync(email);
        await client.CreateAsync(folder, [], LightroomPreset.None, default);
        var identity = LightroomCatalogManifestWriter.ReadIdentity(catalog);
        var added = TestMedia.WriteJpeg(Path.Combine(folder, "day 2", "b.jpg"), new DateTime(2024, 5, 7, 7, 8, 9));

        // Lightroom holds the catalog's lock file while the catalog is open.
        LightroomCatalogResult whileOpen;
        using (File.Create(catalog + ".lock"))
            whileOpen = await client.CreateAsync(folder, [], LightroomPreset.None, default);
        File.Delete(catalog + ".lock");
        var updated = await client.CreateAsync(folder, [], LightroomPreset.None, default);
        var again = await client.CreateAsync(folder, [], LightroomPreset.None, default);

        Assert.Equal(LightroomCatalogStatus.Failed, whileOpen.Status);
        Assert.Contains("Close this catalog in Lightroom", whileOpen.Error);
        Assert.Equal((LightroomCatalogStatus.Updated, 1, 2), (updated.Status, updated.PhotoCount, updated.TotalPhotoCount));
        Assert.Equal([added], updated.AddedPhotoPaths);
        Assert.Equal(2, LightroomCatalogManifestWriter.ReadPhotoPaths(catalog).Count);
        Assert.Equal(identity, LightroomCatalogManifestWriter.ReadIdentity(catalog));
        Assert.False(Directory.Exists(Path.Combine(folder, "Ralrivo Temp")));
        Assert.Equal((LightroomCatalogStatus.AlreadyExists, 0, 2), (again.Status, again.PhotoCount, again.TotalPhotoCount));
    }

    private async Task<(RalrivoCloudCatalogService Client, string Email)> SignInAsync()
    {
        var email = $"{Guid.NewGuid():N}@example.test";
        var token = (await service.StartSessionAsync(email)).GetProperty("accessToken").GetString();
        return (new RalrivoCloudCatalogService(service.BaseAddress, () => token), email);
    }
}
