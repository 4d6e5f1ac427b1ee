/*
 * Holds two fixed web links and a low-credit threshold of 10 for use elsewhere.
 */
namespace Almetec.Core.Constants;

public static class AppConstants
{
    public const string PricingUrl = "https://almetec.example/pricing";
    public const string SignUpUrl = "https://almetec.example";
    public const int LowCreditThreshold = 10;
}
