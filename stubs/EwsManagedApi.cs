// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data), which no registry
// serves here: only the members that the EwsData classes call.
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum LogicalOperator { And, Or }

    public abstract class SearchFilter
    {
        public class SearchFilterCollection : SearchFilter
        {
            public LogicalOperator LogicalOperator { get; }
            public List<SearchFilter> Filters { get; }

            public SearchFilterCollection(LogicalOperator logicalOperator, params SearchFilter[] searchFilters)
            {
                LogicalOperator = logicalOperator;
                Filters = new List<SearchFilter>(searchFilters);
            }
        }
    }
}
