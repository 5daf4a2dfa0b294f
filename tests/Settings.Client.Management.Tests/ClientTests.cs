/*
 * Integration tests that start the settings server in-process and drive it through
 * SettingsManagementClient. xUnit builds one ServerFixture per test class, so all tests in a class
 * share one server and one client. ClientTests keeps its tests apart by giving each test its own
 * environment name. Apply and export tests sit in separate classes, each with a fresh server. Most
 * tests first register features, then store values or schema versions, and then check the fields
 * of the responses.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Settings.Server;
using Settings.Server.Grpc.Client.Contracts.Models;
using Settings.Server.Grpc.Management.Contracts.Models;

namespace Settings.Client.Management.Tests;

/// <summary>
/// The stand-in server, started in-process on a free loopback port, and a client from a container.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// The port 0 lets Kestrel choose a free loopback port. The log level Warning keeps the
    /// server's request logging out of the test output.
    /// </summary>
    private readonly WebApplication _app =
        SettingsServer.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
    private ServiceProvider? _provider;

    /// <summary>
    /// This is read after StartAsync, when Urls holds the port that was actually bound and not the
    /// configured 0.
    /// </summary>
    public string Address => _app.Urls.First();
    public SettingsManagementClient Client => _provider!.GetRequiredService<SettingsManagementClient>();

    public async Task InitializeAsync()
    {
        await _app.StartAsync();
        // The provider is built only after the server has started, because Address is known only
        // from then on.
        _provider = new ServiceCollection().AddSettingsManagementClient(Address).BuildServiceProvider();
    }

    public async Task DisposeAsync()
    {
        // The provider is disposed first, so the client is disposed while the server is still
        // running.
        _provider?.Dispose();
        await _app.DisposeAsync();
    }
}

public class ClientTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Any object whose n, if present, is an integer passes this schema. A payload of {"n":"two"}
    /// breaks it.
    /// </summary>
    private const string Schema = """{"type":"object","properties":{"n":{"type":"integer"}}}""";
    /// <summary>
    /// This client is shared by every test in the class, which is why each test below uses an
    /// environment name of its own.
    /// </summary>
    private readonly SettingsManagementClient _client = server.Client;

    /// <summary>
    /// Every feature is registered with Schema, and the helper fails the test at once if
    /// registration is refused.
    /// </summary>
    private async Task Register(string environment, params string[] features) =>
        Assert.True((await _client.RegisterFeaturesAsync(environment,
            features.Select(f => new FeatureRegistrationDto { Name = f, JsonSchema = Schema }).ToList())).IsSuccess);

    /// <summary>
    /// Every upsert targets scope tenant=t1 under schema version 1.
    /// </summary>
    private Task<UpdateValueResponse> Upsert(string environment, string feature, string payload) =>
        _client.UpdateValueAsync(feature, environment, "tenant", "t1",
            new VersionedDataDto { SchemaVersion = 1, Payload = payload });

    [Fact]
    public async Task AddSettingsManagementClient_SharesOneClientThatTheProviderDisposes()
    {
        var provider = new ServiceCollection().AddSettingsManagementClient(server.Address).BuildServiceProvider();
        var client = provider.GetRequiredService<SettingsManagementClient>();
        Assert.Same(client, provider.GetRequiredService<SettingsManagementClient>());
        // The environment di was never registered, so the refusal comes back as the Message of a
        // response and not as an exception. This shows the client reached the server.
        Assert.Equal("Unknown environment 'di'", (await client.GetFeaturesAsync("di")).Message);

        provider.Dispose();

        // After provider.Dispose, the same client instance throws ObjectDisposedException.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => client.GetFeaturesAsync("di"));
    }

    [Fact]
    public async Task GetValue_ReturnsTheLatestOrTheGivenVersion()
    {
        await Register("get", "f");
        await Upsert("get", "f", """{"n":1}""");
        await Upsert("get", "f", """{"n":2}""");

        // With no version given, the highest stored version (2) wins. Asking for version 1 returns
        // the first upsert.
        Assert.Equal("""{"n":2}""", (await _client.GetValueAsync("f", "get", "tenant", "t1")).Data!.Payload);
        Assert.Equal("""{"n":1}""", (await _client.GetValueAsync("f", "get", "tenant", "t1", 1)).Data!.Payload);
    }

    [Fact]
    public async Task GetBatchValues_AnswersEachRequestInOrder()
    {
        await Register("batch", "a", "b");
        await Upsert("batch", "a", """{"n":1}""");
        await Upsert("batch", "b", """{"n":2}""");

        // missing was never registered, so its item fails on its own, while a and b still come
        // back in their positions.
        var results = (await _client.GetBatchValuesAsync("batch", "tenant", "t1",
            [new() { FeatureName = "a" }, new() { FeatureName = "missing" }, new() { FeatureName = "b" }])).Results;

        Assert.Equal(["""{"n":1}""", null, """{"n":2}"""], results.Select(r => r.Data?.Payload));
        Assert.Equal([true, false, true], results.Select(r => r.IsSuccess));
    }

    [Fact]
    public async Task UpdateValue_KeepsTheValueIdAndRefusesAPayloadThatBreaksTheSchema()
    {
        await Register("update", "f");
        var first = await Upsert("update", "f", """{"n":1}""");
        var second = await Upsert("update", "f", """{"n":2}""");
        // A second upsert of the same feature and scope keeps the ValueId and counts up to version
        // 2.
        Assert.Equal((first.ValueId, 2), (second.ValueId, second.Version));

        // "two" is a string where the schema wants an integer, so the payload is refused and
        // nothing is stored.
        var refused = await Upsert("update", "f", """{"n":"two"}""");
        Assert.False(refused.IsSuccess);
        Assert.Contains("schema version 1 of 'f'", refused.Message);
    }

    [Fact]
    public async Task RegisterFeatures_LeavesARegisteredFeatureAsItWas()
    {
        await Register("register", "f");
        // f is already registered, so its new "{}" schema is ignored and only g is added. That
        // gives the message "1 added, 1 already present".
        var again = await _client.RegisterFeaturesAsync("register",
            [new() { Name = "f", JsonSchema = "{}" }, new() { Name = "g", JsonSchema = "{}" }]);

        Assert.Equal("1 added, 1 already present", again.Message);
        Assert.Equal(Schema, (await _client.GetFeatureAsync("f", "register")).Feature!.JsonSchema);
    }

    [Fact]
    public async Task GenerateMigration_SuggestsEachChangeAndStoresTheNextVersion()
    {
        await Register("migrate", "f");
        // Compared with Schema, m is new and n is gone. Additions are listed before removals, and
        // there is no type change because no property is in both schemas.
        var migration = await _client.GenerateMigrationAsync("f", "migrate",
            """{"type":"object","properties":{"m":{"type":"integer"}}}""");

        Assert.Equal(["Add property 'm'", "Remove property 'n'"], migration.Suggestions);
        Assert.Equal(2, (await _client.GetFeatureAsync("f", "migrate")).Feature!.Version);
    }

    [Fact]
    public async Task GetFeature_ReturnsTheLatestOrTheGivenVersion()
    {
        await Register("feature", "f");
        // This stores "{}" as schema version 2. The lookup without a version returns it, while
        // version 1 still returns Schema.
        await _client.GenerateMigrationAsync("f", "feature", "{}");

        Assert.Equal("{}", (await _client.GetFeatureAsync("f", "feature")).Feature!.JsonSchema);
        Assert.Equal(Schema, (await _client.GetFeatureAsync("f", "feature", 1)).Feature!.JsonSchema);
        Assert.False((await _client.GetFeatureAsync("missing", "feature")).IsSuccess);
    }

    [Fact]
    public async Task GetFeatures_ListsEveryFeatureOfTheEnvironment()
    {
        await Register("list", "a", "b");

        // One entry comes back per feature name, in the order the features were registered.
        Assert.Equal(["a", "b"], (await _client.GetFeaturesAsync("list")).Features.Select(f => f.Name));
        Assert.False((await _client.GetFeaturesAsync("missing")).IsSuccess);
    }
}

/// <summary>
/// Each apply marks every environment that it leaves out as deleted, so these tests get a server each.
/// </summary>
public class ApplyConfigurationTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task ApplyConfiguration_CountsAddedUpdatedDeletedAndRestored()
    {
        var a = new EnvironmentDto { Name = "a" };
        var b = new EnvironmentDto { Name = "b" };
        // Neither environment exists yet, so both count as added.
        var first = (await server.Client.ApplyConfigurationAsync([a, b])).EnvironmentsSync!;
        Assert.Equal(2, first.Added);

        a.Features.Add(new FeatureDto { Name = "f", Version = 1, JsonSchema = "{}" });
        // a now differs from what is stored, so it counts as updated. b is left out, so it is
        // marked deleted.
        var second = (await server.Client.ApplyConfigurationAsync([a])).EnvironmentsSync!;
        Assert.Equal((1, 1), (second.Updated, second.Deleted));

        // b comes back from deleted and counts as restored. a is sent with the same content as
        // last time, so it counts as unchanged.
        var third = (await server.Client.ApplyConfigurationAsync([a, b])).EnvironmentsSync!;
        Assert.Equal((1, 1), (third.Restored, third.Unchanged));
    }
}

/// <summary>
/// Applying also marks environments as deleted here, so this class gets its own server as well.
/// </summary>
public class ExportConfigurationTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task ExportConfiguration_ShowsDeletedEnvironmentsOnlyWhenAsked()
    {
        var client = server.Client;
        await client.ApplyConfigurationAsync([new() { Name = "kept" }, new() { Name = "dropped" }]);
        // This second apply leaves out dropped, which marks it as deleted but keeps it stored.
        await client.ApplyConfigurationAsync([new() { Name = "kept" }]);

        Assert.Equal(["kept"], (await client.ExportConfigurationAsync()).Environments.Select(e => e.Name));
        var all = (await client.ExportConfigurationAsync(includeDeleted: true)).Environments;
        Assert.Equal([("kept", false), ("dropped", true)], all.Select(e => (e.Name, e.IsDeleted)));

        var export = await client.ExportConfigurationAsync();
        // The exported kept environment, sent straight back, matches the stored one byte for byte,
        // so it counts as unchanged.
        Assert.Equal(1, (await client.ApplyConfigurationAsync(export.Environments)).EnvironmentsSync!.Unchanged);
    }
}
