using System.Text.Json.Serialization;

namespace MELRORO.Modules.Lighter.Models
{
    public sealed record AccountOrdersResponse
    {
        [JsonPropertyName("code")]
        public int Code { get; set; }

        [JsonPropertyName("orders")]
        public List<AccountOrder> Orders { get; set; } = [];
    }
}

namespace MELRORO.Modules.Lighter.Models
{
    /// <summary>One row of AccountOrdersResponse; nothing reads its fields yet.</summary>
    public sealed record AccountOrder;
}
