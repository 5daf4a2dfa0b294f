// The library's example: each operation of SettingsManagementClient once, against the server whose
// address is the first argument (e.g. http://localhost:7110).
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Settings.Client.Management;
using Settings.Server.Grpc.Client.Contracts.Models;
using Settings.Server.Grpc.Management.Contracts.Models;

// Logging goes to the console at one line per entry, so any log lines appear between the Show
// lines. AddSettingsManagementClient gets the server address from the first argument.
var services = new ServiceCollection()
    .AddLogging(logging => logging.AddSimpleConsole(o => o.SingleLine = true))
    .AddSettingsManagementClient(args[0]);
// The client comes from this provider, so it is disposed with the provider when the program ends.
// The test AddSettingsManagementClient_SharesOneClientThatTheProviderDisposes shows that calls
// made after that throw ObjectDisposedException.
using var provider = services.BuildServiceProvider();
var client = provider.GetRequiredService<SettingsManagementClient>();

var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
// Show prints the whole response, IsSuccess and Message included, so a refusing response is
// printed like any other.
void Show(string call, object response) => Console.WriteLine($"{call}: {JsonSerializer.Serialize(response, json)}");

const string env = "example";
// The timeout schema requires an integer seconds. The refused upsert below breaks this rule, while
// banner has no required property.
var timeout = """{"type":"object","properties":{"seconds":{"type":"integer"}},"required":["seconds"]}""";
var banner = """{"type":"object","properties":{"text":{"type":"string"}}}""";
// Registration comes first because every later call names this environment and these two features.
Show("Register", await client.RegisterFeaturesAsync(env,
    [new() { Name = "timeout", JsonSchema = timeout }, new() { Name = "banner", JsonSchema = banner }]));
Show("List", await client.GetFeaturesAsync(env));
// SchemaVersion 1 checks the payload against the schema registered just above, which is the first
// version of timeout.
Show("Upsert timeout", await client.UpdateValueAsync("timeout", env, "tenant", "contoso",
    new VersionedDataDto { SchemaVersion = 1, Payload = """{"seconds":30}""" }));
Show("Upsert banner", await client.UpdateValueAsync("banner", env, "tenant", "contoso",
    new VersionedDataDto { SchemaVersion = 1, Payload = """{"text":"Hello"}""" }));
// A harmless mistake: seconds must be an integer, so the server refuses this payload.
Show("Upsert a payload that breaks the schema", await client.UpdateValueAsync("timeout", env, "tenant", "contoso",
    new VersionedDataDto { SchemaVersion = 1, Payload = """{"seconds":"soon"}""" }));
// No version is given, so this returns the latest stored value of timeout for tenant contoso: the
// 30-second one, because the refused upsert stored nothing.
Show("Get", await client.GetValueAsync("timeout", env, "tenant", "contoso"));
Show("Batch", await client.GetBatchValuesAsync(env, "tenant", "contoso",
    [new() { FeatureName = "timeout" }, new() { FeatureName = "banner" }]));
// The new schema drops seconds and adds milliseconds. It is stored as schema version 2, which is
// why the two GetFeatureAsync calls below can ask for version 1 and version 2.
Show("Migrate", await client.GenerateMigrationAsync("timeout", env,
    """{"type":"object","properties":{"milliseconds":{"type":"integer"}}}"""));
Show("Feature v1", await client.GetFeatureAsync("timeout", env, 1));
Show("Feature v2", await client.GetFeatureAsync("timeout", env, 2));
// The export is kept in a variable so that its environments can be sent straight back by the apply
// call below.
var export = await client.ExportConfigurationAsync();
Show("Export", export);
Show("Apply", await client.ApplyConfigurationAsync(export.Environments));
