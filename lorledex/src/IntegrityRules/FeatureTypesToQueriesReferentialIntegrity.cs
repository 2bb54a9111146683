/*
 * Implements a cascade-delete integrity rule that links datasets to saved queries. GetRelatedItems
 * loads the account's queries and keeps those whose FeatureTypeId matches the dataset, wrapping
 * each in a KQuery together with the dataset. Cascade then deletes each of those queries. Both
 * methods take the dataset from newParent and throw ArgumentException when it is not a KDataset.
 */
using lorledex.api.Entities;
using lorledex.api.Repositories;
using lorledex.entities.Base;
using lorledex.entities.Enums;
using lorledex.entities.Interfaces;

namespace lorledex.IntegrityRules;

public class FeatureTypesToQueriesReferentialIntegrity : IReferentialIntegrity
{
    public FeatureTypesToQueriesReferentialIntegrity(IProfileDataService profileDataService, IQueryDataService queryDataService)
    {
        _queryDataService = queryDataService;
        _profileDataService = profileDataService;
    }

    public CatalogueType Type => CatalogueType.Dataset;
    public ReferentialAction Action => ReferentialAction.CascadeDelete;
    public List<string> CatalogueSubTypes => new List<string>();

    public async Task<List<ICatalogueItem>> GetRelatedItems(ICatalogueItem oldParent, ICatalogueItem newParent, string accountId)
    {
        var profile = newParent as KDataset;
        if (profile == null)
        {
            throw new ArgumentException($"Catalog item is not a feature type");
        }

        var task = _queryDataService.GetQueries(accountId, CancellationToken.None);
        try
        {
            await Task.WhenAll(task);
            if (task.Status == TaskStatus.RanToCompletion)
            {
                var queries = new List<ICatalogueItem>();

                // Matching is an exact, case-sensitive string comparison with the dataset Id;
                // queries with a null or empty FeatureTypeId never match.
                task.Result
                    .Where(q => q.FeatureTypeId != null && !String.IsNullOrEmpty(q.FeatureTypeId) && q.FeatureTypeId.Equals(profile.Id))
                    .ToList()
                    .ForEach(q => queries.Add(new KQuery(profile, q)));

                return queries;
            }

            if (task.Status == TaskStatus.Faulted) throw task.Exception!;
        }
        catch (Exception e)
        {
            throw;
        }

        return null!;
    }

    public List<string> GetRelatedSubItems(ICatalogueItem oldParent, ICatalogueItem newParent, ICatalogueItem child, string subItem)
    {
        throw new NotImplementedException();
    }

    public async Task<ResultBase> Cascade(ICatalogueItem oldParent, ICatalogueItem newParent, List<ICatalogueItem> relatedItems, string accountId)
    {
        // The parent is checked first, so a wrong item type fails before any query is deleted.
        if (!(newParent is KDataset profile))
        {
            throw new ArgumentException($"Catalog item is not a feature type");
        }

        var result = new ResultBase { Success = true, Message = "" };
        if (relatedItems.Count > 0)
            try
            {
                // Deletes run one at a time. A delete that reports failure adds its message and a
                // newline to the result, and the loop continues. A thrown error ends the loop, and
                // earlier deletions are already done. An empty list returns Success true and an
                // empty message.
                for (var i = 0; i < relatedItems.Count; i++)
                {
                    // Each item is expected to be a KQuery built by GetRelatedItems; its
                    // associated object is what the data service deletes.
                    var q = relatedItems[i] as KQuery;
                    //action delete
                    var deleteResult = _queryDataService.DeleteQuery(accountId, q!.GetAssociatedObject());
                    //wait task
                    await Task.WhenAll(deleteResult);
                    if (deleteResult.Status == TaskStatus.RanToCompletion)
                    {
                        if (!deleteResult.Result.Success)
                        {
                            result.Success = false;
                            result.Message += deleteResult.Result.Message + "\n";
                        }
                    }
                    else if (deleteResult.Status == TaskStatus.Faulted) throw deleteResult.Exception!;
                }
            }
            catch (Exception e)
            {
                throw;
            }

        return result;
    }

    public string Definition => "When a feature type is removed, any queries about the feature type will be removed";
    internal IQueryDataService _queryDataService;
    internal IProfileDataService _profileDataService;
}
