// Stand-in for the Settings server's management contract package
// (Settings.Server.Grpc.Management.Contracts), which no registry serves: the feature, migration and
// configuration messages and services, as the client library calls them.
using ProtoBuf;
using ProtoBuf.Grpc.Configuration;
using Settings.Server.Grpc.Client.Contracts.Models;
using Settings.Server.Grpc.Management.Contracts.Models;

namespace Settings.Server.Grpc.Management.Contracts.Models
{
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class FeatureRegistrationDto
    {
        public string Name { get; set; } = "";
        public string JsonSchema { get; set; } = "";
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class RegisterFeaturesRequest
    {
        public string Environment { get; set; } = "";
        public List<FeatureRegistrationDto> Features { get; set; } = new();
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class RegisterFeaturesResponse
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; } = "";
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class FeatureDto
    {
        public string Name { get; set; } = "";
        /// <summary>Schema version, from 1</summary>
        public int Version { get; set; }
        public string JsonSchema { get; set; } = "";
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GetFeatureRequest
    {
        public string FeatureName { get; set; } = "";
        public string Environment { get; set; } = "";
        public int? Version { get; set; }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GetFeatureResponse
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; } = "";
        public FeatureDto? Feature { get; set; }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GetFeaturesRequest
    {
        public string Environment { get; set; } = "";
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GetFeaturesResponse
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; } = "";
        public List<FeatureDto> Features { get; set; } = new();
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GenerateMigrationRequest
    {
        public string FeatureName { get; set; } = "";
        public string Environment { get; set; } = "";
        public string JsonSchema { get; set; } = "";
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GenerateMigrationResponse
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; } = "";
        public string MigrationId { get; set; } = "";
        public List<string> Suggestions { get; set; } = new();
    }

    /// <summary>One stored version of a value</summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ValueDto
    {
        public string FeatureName { get; set; } = "";
        public ScopeDto Scope { get; set; } = new();
        public VersionedDataDto Data { get; set; } = new();
        public string ValueId { get; set; } = "";
        public int Version { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class EnvironmentDto
    {
        public string Name { get; set; } = "";
        public bool IsDeleted { get; set; }
        /// <summary>Every schema version of every feature</summary>
        public List<FeatureDto> Features { get; set; } = new();
        /// <summary>Every version of every value</summary>
        public List<ValueDto> Values { get; set; } = new();
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class SyncStatsDto
    {
        public int Added { get; set; }
        public int Updated { get; set; }
        public int Deleted { get; set; }
        public int Restored { get; set; }
        public int Unchanged { get; set; }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ApplyConfigurationRequest
    {
        public List<EnvironmentDto> Environments { get; set; } = new();
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ApplyConfigurationResponse
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; } = "";
        public SyncStatsDto? EnvironmentsSync { get; set; }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ExportConfigurationRequest
    {
        public bool IncludeDeleted { get; set; }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ExportConfigurationResponse
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; } = "";
        public List<EnvironmentDto> Environments { get; set; } = new();
    }
}

namespace Settings.Server.Grpc.Management.Contracts.Services
{
    [Service]
    public interface IFeaturesService
    {
        Task<RegisterFeaturesResponse> BatchRegisterAsync(RegisterFeaturesRequest request);
        Task<GetFeatureResponse> GetAsync(GetFeatureRequest request);
        Task<GetFeaturesResponse> GetAllAsync(GetFeaturesRequest request);
    }

    [Service]
    public interface IMigrationsService
    {
        Task<GenerateMigrationResponse> GenerateMigrationAsync(GenerateMigrationRequest request);
    }

    [Service]
    public interface IConfigurationService
    {
        Task<ApplyConfigurationResponse> ApplyConfigurationAsync(ApplyConfigurationRequest request);
        Task<ExportConfigurationResponse> ExportConfigurationAsync(ExportConfigurationRequest request);
    }
}
