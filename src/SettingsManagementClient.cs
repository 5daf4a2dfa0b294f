using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using ProtoBuf.Grpc.Client;
using Settings.Server.Grpc.Client.Contracts.Models;
using Settings.Server.Grpc.Client.Contracts.Services;
using Settings.Server.Grpc.Management.Contracts.Models;
using Settings.Server.Grpc.Management.Contracts.Services;

namespace Settings.Client.Management;

/// <summary>
/// Settings Management Client - Provides programmatic access to Settings server
/// for both value queries and management tasks
/// </summary>
public class SettingsManagementClient : IDisposable
{
    /// <summary>
    /// One channel carries all four service proxies, so disposing it ends every operation of this
    /// client at once.
    /// </summary>
    private readonly GrpcChannel _channel;
    private readonly IValuesService _valuesService;
    private readonly IFeaturesService _featuresService;
    private readonly IMigrationsService _migrationsService;
    private readonly IConfigurationService _configurationService;
    /// <summary>
    /// Null when no logger is supplied; every log call below uses ?. so logging stays optional.
    /// </summary>
    private readonly ILogger<SettingsManagementClient>? _logger;

    /// <summary>
    /// Creates a new instance of SettingsManagementClient
    /// </summary>
    /// <param name="serverAddress">The address of the Settings gRPC server (e.g., https://localhost:7110)</param>
    /// <param name="logger">Optional logger for diagnostics</param>
    public SettingsManagementClient(string serverAddress, ILogger<SettingsManagementClient>? logger = null)
    {
        _logger = logger;
        // The channel is created here, eagerly, but no connection is opened until the first call
        // is made.
        _channel = GrpcChannel.ForAddress(serverAddress);
        
        // Values service for value queries and updates
        _valuesService = _channel.CreateGrpcService<IValuesService>();
        
        // Management services for admin operations
        _featuresService = _channel.CreateGrpcService<IFeaturesService>();
        // Each proxy is built from a contract interface over the shared channel; the interface
        // defines the wire methods, so a mismatch with the server only shows up at call time.
        _migrationsService = _channel.CreateGrpcService<IMigrationsService>();
        _configurationService = _channel.CreateGrpcService<IConfigurationService>();
    }

    #region Value Operations (from IValuesService)

    /// <summary>
    /// Gets a feature value for the specified configuration
    /// </summary>
    /// <param name="featureName">The feature name</param>
    /// <param name="environment">The environment</param>
    /// <param name="scopeKey">The scope key (e.g., tenant, user, client, deploy)</param>
    /// <param name="scopeValue">The scope value (e.g., "contoso", "user123", "web", "1.2.0")</param>
    /// <param name="version">Optional specific version</param>
    /// <returns>Value response with data or error information</returns>
    public async Task<GetValueResponse> GetValueAsync(
        string featureName,
        string environment,
        string scopeKey,
        string scopeValue,
        int? version = null)
    {
        // Version is passed through as given; null leaves version selection to the server.
        var request = new GetValueRequest
        {
            FeatureName = featureName,
            Environment = environment,
            Scope = new ScopeDto { Key = scopeKey, Value = scopeValue },
            Version = version
        };

        // The two branches differ only in whether the version appears in the log message.
        if (version.HasValue)
        {
            _logger?.LogInformation(
                "Getting value for feature '{Feature}' in environment '{Environment}' with scope {Scope}={Value} (version: {Version})",
                featureName, environment, scopeKey, scopeValue, version.Value);
        }
        else
        {
            _logger?.LogInformation(
                "Getting value for feature '{Feature}' in environment '{Environment}' with scope {Scope}={Value}",
                featureName, environment, scopeKey, scopeValue);
        }

        // Server-side failures come back as a response with IsSuccess false and a Message;
        // transport failures surface as exceptions from this await and are not caught here.
        var response = await _valuesService.GetValueAsync(request);

        if (response.IsSuccess)
        {
            _logger?.LogInformation("Value retrieved successfully");
        }
        else
        {
            _logger?.LogWarning("Failed to get value: {Message}", response.Message);
        }

        // The response is returned on both success and failure, so callers must check IsSuccess
        // themselves.
        return response;
    }

    /// <summary>
    /// Gets batch feature values for multiple features
    /// </summary>
    /// <param name="environment">The environment</param>
    /// <param name="scopeKey">The scope key</param>
    /// <param name="scopeValue">The scope value</param>
    /// <param name="requests">List of feature requests</param>
    /// <returns>Batch values response</returns>
    public async Task<GetBatchValuesResponse> GetBatchValuesAsync(
        string environment,
        string scopeKey,
        string scopeValue,
        List<FeatureValueRequestDto> requests)
    {
        // All features in the batch share one environment and one scope; per-feature details
        // travel in each request item.
        var request = new GetBatchValuesRequest
        {
            Environment = environment,
            Scope = new ScopeDto { Key = scopeKey, Value = scopeValue },
            Requests = requests
        };

        // requests.Count is read before the call, so a null list throws here rather than reaching
        // the server.
        _logger?.LogInformation(
            "Getting batch values for {Count} features in environment '{Environment}', scope: {ScopeKey}={ScopeValue}",
            requests.Count, environment, scopeKey, scopeValue);

        var response = await _valuesService.GetBatchValuesAsync(request);

        // Counts come from the returned results, not from the request list, so they can differ
        // from the logged request count if the server returns fewer or more items. Example: 5
        // results with 3 successes logs Success=3, Failed=2.
        var successCount = response.Results.Count(r => r.IsSuccess);
        var failureCount = response.Results.Count - successCount;

        _logger?.LogInformation("Batch values retrieved: Success={Success}, Failed={Failed}",
            successCount, failureCount);

        return response;
    }

    /// <summary>
    /// Upserts a feature value
    /// </summary>
    /// <param name="featureName">The feature name</param>
    /// <param name="environment">The environment</param>
    /// <param name="scopeKey">The scope key</param>
    /// <param name="scopeValue">The scope value</param>
    /// <param name="data">The versioned data containing schema version and payload</param>
    /// <returns>Update response</returns>
    public async Task<UpdateValueResponse> UpdateValueAsync(
        string featureName,
        string environment,
        string scopeKey,
        string scopeValue,
        VersionedDataDto data)
    {
        // The versioned data carries both the schema version and the payload, so the server can
        // check the payload against that schema version.
        var request = new UpdateValueRequest
        {
            FeatureName = featureName,
            Environment = environment,
            Scope = new ScopeDto { Key = scopeKey, Value = scopeValue },
            Data = data
        };

        _logger?.LogInformation(
            "Upserting value for feature '{Feature}' in environment '{Environment}' with scope {Scope}={Value}",
            featureName, environment, scopeKey, scopeValue);

        var response = await _valuesService.UpdateValueAsync(request);

        if (response.IsSuccess)
        {
            // ValueId, Version and UpdatedAt are only logged on success; on failure they are not
            // read.
            _logger?.LogInformation(
                "Value upserted successfully. ValueId: {ValueId}, Version: {Version}, Updated: {UpdatedAt}",
                response.ValueId, response.Version, response.UpdatedAt);
        }
        else
        {
            _logger?.LogWarning("Failed to upsert value: {Message}", response.Message);
        }

        return response;
    }

    #endregion

    #region Feature Management Operations

    /// <summary>
    /// Batch registers features without scope-specific values (lightweight)
    /// </summary>
    /// <param name="environment">The environment</param>
    /// <param name="features">List of feature registrations (metadata only)</param>
    /// <returns>Batch registration response</returns>
    public async Task<RegisterFeaturesResponse> RegisterFeaturesAsync(
        string environment,
        List<FeatureRegistrationDto> features)
    {
        // Registration sends metadata only; no scope-specific values are part of this request.
        var request = new RegisterFeaturesRequest
        {
            Environment = environment,
            Features = features
        };

        _logger?.LogInformation("Batch registering {Count} features for environment '{Environment}'",
            features.Count, environment);

        var response = await _featuresService.BatchRegisterAsync(request);

        if (response.IsSuccess)
        {
            _logger?.LogInformation("Batch registration completed: {Message}", response.Message);
        }
        else
        {
            _logger?.LogWarning("Batch registration failed: {Message}", response.Message);
        }

        return response;
    }

    /// <summary>
    /// Generates migration between schema versions
    /// </summary>
    /// <param name="featureName">The feature name</param>
    /// <param name="environment">The environment</param>
    /// <param name="newSchemaJson">The new JSON schema</param>
    /// <returns>Migration response</returns>
    public async Task<GenerateMigrationResponse> GenerateMigrationAsync(
        string featureName,
        string environment,
        string newSchemaJson)
    {
        var request = new GenerateMigrationRequest
        {
            FeatureName = featureName,
            Environment = environment,
            JsonSchema = newSchemaJson
        };

        _logger?.LogInformation("Generating migration for feature '{Feature}' in environment '{Environment}'",
            featureName, environment);

        var response = await _migrationsService.GenerateMigrationAsync(request);

        if (response.IsSuccess)
        {
            // Suggestions is joined with ", " for a single log line; an empty list logs an empty
            // string.
            _logger?.LogInformation("Migration generated: {MigrationId}. Suggestions: {Suggestions}",
                response.MigrationId, string.Join(", ", response.Suggestions));
        }
        else
        {
            _logger?.LogWarning("Failed to generate migration: {Message}", response.Message);
        }

        return response;
    }

    /// <summary>
    /// Gets feature schema and metadata
    /// </summary>
    /// <param name="featureName">The feature name</param>
    /// <param name="environment">The environment</param>
    /// <param name="version">Optional version (uses latest if not provided)</param>
    /// <returns>Feature schema response</returns>
    public async Task<GetFeatureResponse> GetFeatureAsync(
        string featureName,
        string environment,
        int? version = null)
    {
        var request = new GetFeatureRequest
        {
            FeatureName = featureName,
            Environment = environment,
            Version = version
        };

        _logger?.LogInformation("Getting feature '{Feature}' in environment '{Environment}'",
            featureName, environment);

        var response = await _featuresService.GetAsync(request);

        // Success alone is not enough here; the feature must also be present before its Version is
        // read.
        if (response?.IsSuccess == true && response.Feature != null)
        {
            _logger?.LogInformation("Feature retrieved: v{Version}", response.Feature.Version);
        }
        else
        {
            // The null-forgiving operator assumes a response object; if the call returns null this
            // line throws a NullReferenceException.
            _logger?.LogWarning("Failed to get feature: {Message}", response!.Message);
        }

        // Returned as is, even when IsSuccess is true but Feature is null, so callers must check
        // Feature too.
        return response!;
    }

    /// <summary>
    /// Gets all features for an environment
    /// </summary>
    /// <param name="environment">The environment</param>
    /// <returns>List of all features</returns>
    public async Task<GetFeaturesResponse> GetFeaturesAsync(string environment)
    {
        var request = new GetFeaturesRequest
        {
            Environment = environment
        };

        _logger?.LogInformation("Getting all features for environment '{Environment}'", environment);

        var response = await _featuresService.GetAllAsync(request);

        if (response.IsSuccess)
        {
            // Features.Count is only read after a successful response.
            _logger?.LogInformation("Retrieved {Count} features", response.Features.Count);
        }
        else
        {
            _logger?.LogWarning("Failed to get features: {Message}", response.Message);
        }

        return response;
    }

    #endregion

    #region Configuration Operations

    /// <summary>
    /// Applies complete environment configuration (syncs features, scopes, and values).
    /// This is the unified bootstrap/sync API.
    /// </summary>
    /// <param name="environments">Environment configurations to sync.</param>
    /// <returns>Apply configuration response with sync stats.</returns>
    public async Task<ApplyConfigurationResponse> ApplyConfigurationAsync(
        List<EnvironmentDto> environments)
    {
        // All environments go in one request, and the response reports aggregated sync stats for
        // them.
        var request = new ApplyConfigurationRequest
        {
            Environments = environments
        };

        _logger?.LogInformation("Syncing {Count} environments", environments.Count);

        var response = await _configurationService.ApplyConfigurationAsync(request);

        // The stats block is required in addition to IsSuccess, since its counters are read for
        // logging.
        if (response?.IsSuccess == true && response.EnvironmentsSync != null)
        {
            // The counters split the synced environments into added, updated, deleted, restored
            // and unchanged.
            _logger?.LogInformation(
                "Environments synced: Added={Added}, Updated={Updated}, Deleted={Deleted}, Restored={Restored}, Unchanged={Unchanged}",
                response.EnvironmentsSync.Added, response.EnvironmentsSync.Updated,
                response.EnvironmentsSync.Deleted, response.EnvironmentsSync.Restored,
                response.EnvironmentsSync.Unchanged);
        }
        else
        {
            // The null-forgiving operator assumes a response object; if the call returns null,
            // logging throws here before anything is returned.
            _logger?.LogWarning("Failed to apply configuration: {Message}", response!.Message);
        }

        return response!;
    }

    /// <summary>
    /// Exports environment configuration including features, scopes, and values.
    /// Useful for bootstrap, backup, or synchronization scenarios.
    /// </summary>
    /// <param name="includeDeleted">Whether to include deleted records in export.</param>
    /// <returns>Export configuration response.</returns>
    public async Task<ExportConfigurationResponse> ExportConfigurationAsync(
        bool includeDeleted = false)
    {
        // With includeDeleted false, the server is asked to leave deleted records out of the
        // export.
        var request = new ExportConfigurationRequest
        {
            IncludeDeleted = includeDeleted
        };

        _logger?.LogInformation("Exporting configuration (includeDeleted: {IncludeDeleted})", includeDeleted);

        var response = await _configurationService.ExportConfigurationAsync(request);

        if (response.IsSuccess)
        {
            _logger?.LogInformation("Exported {Count} environments", response.Environments.Count);
        }
        else
        {
            _logger?.LogWarning("Failed to export configuration: {Message}", response.Message);
        }

        return response;
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// Disposes the gRPC channel resources.
    /// </summary>
    public void Dispose()
    {
        // After disposal every proxy on this channel becomes unusable, so the client must not be
        // reused.
        _channel.Dispose();
        // Suppressing finalization has no effect unless a derived type adds a finalizer.
        GC.SuppressFinalize(this);
    }

    #endregion
}
