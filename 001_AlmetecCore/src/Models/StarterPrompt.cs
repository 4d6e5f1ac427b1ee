/*
 * A titled starter prompt with a description and its prompt text.
 */
namespace Almetec.Core.Models;

public record StarterPrompt(string Title, string Description, string Prompt);
