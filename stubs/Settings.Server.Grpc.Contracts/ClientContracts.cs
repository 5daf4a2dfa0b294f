// Stand-in for the Settings server's client contract package (Settings.Server.Grpc.Client.Contracts),
// which no registry serves: the value messages and IValuesService, as the client library calls them.
using ProtoBuf;
using ProtoBuf.Grpc.Configuration;
using Settings.Server.Grpc.Client.Contracts.Models;

namespace Settings.Server.Grpc.Client.Contracts.Models
{
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class ScopeDto
    {
        public string Key { get; set; } = "";
        public string Value { get; set; } = "";
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class VersionedDataDto
    {
        public int SchemaVersion { get; set; }
        /// <summary>JSON text</summary>
        public string Payload { get; set; } = "";
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GetValueRequest
    {
        public string FeatureName { get; set; } = "";
        public string Environment { get; set; } = "";
        public ScopeDto Scope { get; set; } = new();
        public int? Version { get; set; }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GetValueResponse
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; } = "";
        public VersionedDataDto? Data { get; set; }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class FeatureValueRequestDto
    {
        public string FeatureName { get; set; } = "";
        public int? Version { get; set; }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GetBatchValuesRequest
    {
        public string Environment { get; set; } = "";
        public ScopeDto Scope { get; set; } = new();
        public List<FeatureValueRequestDto> Requests { get; set; } = new();
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class GetBatchValuesResponse
    {
        /// <summary>One result per request item, in its order</summary>
        public List<GetValueResponse> Results { get; set; } = new();
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class UpdateValueRequest
    {
        public string FeatureName { get; set; } = "";
        public string Environment { get; set; } = "";
        public ScopeDto Scope { get; set; } = new();
        public VersionedDataDto Data { get; set; } = new();
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class UpdateValueResponse
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; } = "";
        public string ValueId { get; set; } = "";
        public int Version { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}

namespace Settings.Server.Grpc.Client.Contracts.Services
{
    [Service]
    public interface IValuesService
    {
        Task<GetValueResponse> GetValueAsync(GetValueRequest request);
        Task<GetBatchValuesResponse> GetBatchValuesAsync(GetBatchValuesRequest request);
        Task<UpdateValueResponse> UpdateValueAsync(UpdateValueRequest request);
    }
}
