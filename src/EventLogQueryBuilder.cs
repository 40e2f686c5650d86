/*
 * Builds a System-element XPath filter from optional level and event ID sets, and returns null
 * when neither set adds a predicate.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zenrerix.EventLog.Agent;

internal static class EventLogQueryBuilder
{
    internal static string BuildSystemXPath(IReadOnlyCollection<int> levels, IReadOnlyCollection<int> eventIds)
    {
        var predicates = new List<string>();
        if (levels != null)
        {
            var levelCount = levels.Count;
            // Six or more levels add no level predicate. Example: levels {2,1} and IDs {4624} give
            // *[System[(Level=1 or Level=2) and (EventID=4624)]].
            if (levelCount > 0 && levelCount < 6)
            {
                predicates.Add("(" + string.Join(" or ", levels.OrderBy(l => l).Select(level => $"Level={level}")) + ")");
            }
        }

        if (eventIds != null && eventIds.Count > 0)
        {
            predicates.Add("(" + string.Join(" or ", eventIds.OrderBy(id => id).Select(id => $"EventID={id}")) + ")");
        }

        return predicates.Count > 0 ? "*[System[" + string.Join(" and ", predicates) + "]]" : null;
    }
}
