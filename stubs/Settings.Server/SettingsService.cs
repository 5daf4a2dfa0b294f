// Stand-in for the Settings gRPC server: the four services the client library calls, over one
// in-memory store (one EnvironmentDto a name) that is lost when the server stops. Every refusal is a
// response with IsSuccess false and a Message naming what is wrong.
using System.Text.Json;
using System.Text.Json.Nodes;
using Json.Schema;
using ProtoBuf;
using Settings.Server.Grpc.Client.Contracts.Models;
using Settings.Server.Grpc.Client.Contracts.Services;
using Settings.Server.Grpc.Management.Contracts.Models;
using Settings.Server.Grpc.Management.Contracts.Services;

namespace Settings.Server;

public class SettingsService : IValuesService, IFeaturesService, IMigrationsService, IConfigurationService
{
    private sealed class Refused(string message) : Exception(message);

    private readonly Dictionary<string, EnvironmentDto> _environments = new();

    private static T Try<T>(Func<T> call, Func<string, T> refuse)
    {
        try { return call(); }
        catch (Refused e) { return refuse(e.Message); }
    }

    /// <summary>
    /// Runs one call under the store's lock; a refusal becomes the response's Message.
    /// </summary>
    private Task<T> Run<T>(Func<T> call, Func<string, T> refuse)
    {
        lock (_environments) return Task.FromResult(Try(call, refuse));
    }

    private EnvironmentDto Env(string name) =>
        _environments.TryGetValue(name, out var env) && !env.IsDeleted
            ? env : throw new Refused($"Unknown environment '{name}'");

    /// <summary>
    /// The given schema version of a feature, else its latest.
    /// </summary>
    private static FeatureDto Feature(EnvironmentDto env, string name, int? version = null) =>
        env.Features.Where(f => f.Name == name && (version == null || f.Version == version)).MaxBy(f => f.Version)
        ?? throw new Refused(env.Features.Any(f => f.Name == name)
            ? $"Unknown version {version} of feature '{name}'"
            : $"Unknown feature '{name}' in environment '{env.Name}'");

    private static JsonSchema Schema(string json, string feature)
    {
        try { return JsonSchema.FromText(json); }
        catch (Exception e) { throw new Refused($"The schema of '{feature}' is not a JSON Schema: {e.Message}"); }
    }

    private static bool Same(ValueDto value, string feature, ScopeDto scope) =>
        value.FeatureName == feature && value.Scope.Key == scope.Key && value.Scope.Value == scope.Value;

    private static IEnumerable<string> Errors(EvaluationResults results) =>
        (results.Errors?.Values.AsEnumerable() ?? []).Concat((results.Details ?? []).SelectMany(Errors));

    private static byte[] Bytes(EnvironmentDto env)
    {
        using var stream = new MemoryStream();
        Serializer.Serialize(stream, env);
        return stream.ToArray();
    }

    private GetValueResponse GetValue(string environment, ScopeDto scope, string feature, int? version)
    {
        var env = Env(environment);
        Feature(env, feature);
        var value = env.Values.Where(v => Same(v, feature, scope) && (version == null || v.Version == version))
            .MaxBy(v => v.Version)
            ?? throw new Refused($"No value{(version == null ? "" : $" version {version}")} of '{feature}' for scope {scope.Key}={scope.Value}");
        return new GetValueResponse { IsSuccess = true, Message = $"Version {value.Version}", Data = value.Data };
    }

    public Task<GetValueResponse> GetValueAsync(GetValueRequest request) =>
        Run(() => GetValue(request.Environment, request.Scope, request.FeatureName, request.Version),
            m => new GetValueResponse { Message = m });

    public Task<GetBatchValuesResponse> GetBatchValuesAsync(GetBatchValuesRequest request) =>
        Run(() => new GetBatchValuesResponse
        {
            Results = request.Requests.Select(r => Try(
                () => GetValue(request.Environment, request.Scope, r.FeatureName, r.Version),
                m => new GetValueResponse { Message = m })).ToList()
        }, m => new GetBatchValuesResponse());

    public Task<UpdateValueResponse> UpdateValueAsync(UpdateValueRequest request) => Run(() =>
    {
        var env = Env(request.Environment);
        var feature = Feature(env, request.FeatureName, request.Data.SchemaVersion);
        JsonElement payload;
        try { payload = JsonDocument.Parse(request.Data.Payload).RootElement; }
        catch (JsonException e) { throw new Refused($"The payload is not JSON: {e.Message}"); }
        var results = Schema(feature.JsonSchema, feature.Name).Evaluate(payload, new EvaluationOptions { OutputFormat = OutputFormat.List });
        if (!results.IsValid)
            throw new Refused($"The payload breaks schema version {feature.Version} of '{feature.Name}': {string.Join("; ", Errors(results))}");
        var last = env.Values.Where(v => Same(v, feature.Name, request.Scope)).MaxBy(v => v.Version);
        var value = new ValueDto
        {
            FeatureName = feature.Name, Scope = request.Scope, Data = request.Data,
            ValueId = last?.ValueId ?? Guid.NewGuid().ToString(), Version = (last?.Version ?? 0) + 1,
            UpdatedAt = DateTime.UtcNow
        };
        env.Values.Add(value);
        return new UpdateValueResponse
        {
            IsSuccess = true, Message = $"Version {value.Version} stored",
            ValueId = value.ValueId, Version = value.Version, UpdatedAt = value.UpdatedAt
        };
    }, m => new UpdateValueResponse { Message = m });

    public Task<RegisterFeaturesResponse> BatchRegisterAsync(RegisterFeaturesRequest request) => Run(() =>
    {
        foreach (var feature in request.Features) Schema(feature.JsonSchema, feature.Name);
        var env = _environments.ContainsKey(request.Environment)
            ? Env(request.Environment)
            : _environments[request.Environment] = new EnvironmentDto { Name = request.Environment };
        var added = 0;
        foreach (var feature in request.Features.Where(f => env.Features.All(x => x.Name != f.Name)))
        {
            env.Features.Add(new FeatureDto { Name = feature.Name, Version = 1, JsonSchema = feature.JsonSchema });
            added++;
        }
        return new RegisterFeaturesResponse
        {
            IsSuccess = true, Message = $"{added} added, {request.Features.Count - added} already present"
        };
    }, m => new RegisterFeaturesResponse { Message = m });

    public Task<GetFeatureResponse> GetAsync(GetFeatureRequest request) =>
        Run(() => new GetFeatureResponse
        {
            IsSuccess = true, Feature = Feature(Env(request.Environment), request.FeatureName, request.Version)
        }, m => new GetFeatureResponse { Message = m });

    public Task<GetFeaturesResponse> GetAllAsync(GetFeaturesRequest request) =>
        Run(() => new GetFeaturesResponse
        {
            IsSuccess = true,
            Features = Env(request.Environment).Features.GroupBy(f => f.Name).Select(g => g.MaxBy(f => f.Version)!).ToList()
        }, m => new GetFeaturesResponse { Message = m });

    /// <summary>
    /// The "type" of each top-level property of a schema, by property name.
    /// </summary>
    private static Dictionary<string, string> Properties(string schema) =>
        ((JsonNode.Parse(schema) as JsonObject)?["properties"] as JsonObject)?
            .ToDictionary(p => p.Key, p => (p.Value as JsonObject)?["type"]?.ToJsonString() ?? "none") ?? new();

    public Task<GenerateMigrationResponse> GenerateMigrationAsync(GenerateMigrationRequest request) => Run(() =>
    {
        var env = Env(request.Environment);
        var latest = Feature(env, request.FeatureName);
        Schema(request.JsonSchema, request.FeatureName);
        var before = Properties(latest.JsonSchema);
        var after = Properties(request.JsonSchema);
        var suggestions = after.Keys.Except(before.Keys).Select(p => $"Add property '{p}'")
            .Concat(before.Keys.Except(after.Keys).Select(p => $"Remove property '{p}'"))
            .Concat(after.Where(p => before.TryGetValue(p.Key, out var type) && type != p.Value)
                .Select(p => $"Change the type of '{p.Key}' from {before[p.Key]} to {p.Value}"))
            .ToList();
        env.Features.Add(new FeatureDto
        {
            Name = latest.Name, Version = latest.Version + 1, JsonSchema = request.JsonSchema
        });
        return new GenerateMigrationResponse
        {
            IsSuccess = true, Message = $"Schema version {latest.Version + 1} of '{latest.Name}' stored",
            MigrationId = Guid.NewGuid().ToString(), Suggestions = suggestions
        };
    }, m => new GenerateMigrationResponse { Message = m });

    public Task<ApplyConfigurationResponse> ApplyConfigurationAsync(ApplyConfigurationRequest request)
    {
        lock (_environments)
        {
            var stats = new SyncStatsDto();
            foreach (var env in request.Environments)
            {
                env.IsDeleted = false;
                if (!_environments.TryGetValue(env.Name, out var stored)) stats.Added++;
                else if (stored.IsDeleted) stats.Restored++;
                else if (Bytes(stored).SequenceEqual(Bytes(env))) stats.Unchanged++;
                else stats.Updated++;
                _environments[env.Name] = env;
            }
            foreach (var left in _environments.Values.Where(e => !e.IsDeleted && request.Environments.All(r => r.Name != e.Name)))
            {
                left.IsDeleted = true;
                stats.Deleted++;
            }
            return Task.FromResult(new ApplyConfigurationResponse
            {
                IsSuccess = true, Message = $"{request.Environments.Count} environments applied", EnvironmentsSync = stats
            });
        }
    }

    public Task<ExportConfigurationResponse> ExportConfigurationAsync(ExportConfigurationRequest request)
    {
        lock (_environments)
        {
            // A copy, so that later calls don't change what is still being sent.
            var environments = Serializer.DeepClone(
                _environments.Values.Where(e => request.IncludeDeleted || !e.IsDeleted).ToList());
            return Task.FromResult(new ExportConfigurationResponse
            {
                IsSuccess = true, Message = $"{environments.Count} environments exported", Environments = environments
            });
        }
    }
}
