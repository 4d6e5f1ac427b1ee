/*
 * Result of a login attempt: a success flag plus an error message.
 */
namespace Almetec.Core.Models.Api;

public record LoginResult(bool Success, string ErrorMessage);
