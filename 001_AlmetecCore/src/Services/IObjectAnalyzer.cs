/*
 * Turns mentioned items, or created object ids plus mentions, into a string.
 */
using System.Collections.Generic;
using Almetec.Core.Models.Api;

namespace Almetec.Core.Services;

public interface IObjectAnalyzer
{
    string AnalyzeMentioned(List<MentionedItem> items);
    string AnalyzeCreated(List<string> createdIds, List<MentionedItem> mentionedItems);
}
