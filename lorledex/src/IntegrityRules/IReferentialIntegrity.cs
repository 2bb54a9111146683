/*
 * Contract for a rule applied when a catalogue item's parent changes from oldParent to newParent.
 * Type and CatalogueSubTypes say which items the rule covers, Action gives its referential action,
 * and Definition describes it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using lorledex.entities.Base;
using lorledex.entities.Enums;
using lorledex.entities.Interfaces;

namespace lorledex.IntegrityRules
{ 
    public interface IReferentialIntegrity
    {
        public CatalogueType Type { get; }
        public ReferentialAction Action { get; }

        public List<string> CatalogueSubTypes { get; }
        public Task<List<ICatalogueItem>> GetRelatedItems(ICatalogueItem oldParent, ICatalogueItem newParent, string envId);
        public List<string> GetRelatedSubItems(ICatalogueItem oldParent, ICatalogueItem newParent, ICatalogueItem child, string subItem);
        /// <summary>
        /// Takes the list that GetRelatedItems produced for the same old parent, new parent and
        /// environment, and reports the outcome as a ResultBase.
        /// </summary>
        public Task<ResultBase> Cascade(ICatalogueItem oldParent, ICatalogueItem newParent, List<ICatalogueItem> relatedItems, string envId);
        public string Definition { get; }

    }
}
