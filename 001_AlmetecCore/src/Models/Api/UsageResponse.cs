/*
 * Credit balance reply with the next credits to expire; NextExpiration stays null when the
 * response carries none.
 */
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Api;

public class ExpirationInfo
{
    [JsonPropertyName("amount")] public decimal Amount { get; init; }
    [JsonPropertyName("expires_at")] public DateTime ExpiresAt { get; init; }
}

public class UsageResponse
{
    [JsonPropertyName("credit_balance")] public decimal CreditBalance { get; init; }
    [JsonPropertyName("next_expiration")] public ExpirationInfo? NextExpiration { get; init; }
}
