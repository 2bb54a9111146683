/*
 * Reverts fields that copy values from a deleted dataset back to plain fields. The deleted dataset
 * arrives as newParent, and oldParent is ignored by both methods that use it. GetRelatedItems
 * loads every feature type in the account and wraps, as KDataset, each one with a field whose copy
 * options name that dataset's id. Cascade takes that list, strips the copy options from the
 * matching fields and saves each feature type through the feature collection service.
 */
namespace lorledex.IntegrityRules;

/// <summary>
///   This referential integrity rule handles the case where a parent dataset with a copy value field has been deleted and the fields copying from it should go back to plain fields.
/// </summary>
public class FeatureTypesToFeatureTypesDeleteReferentialIntegrity(api.Repositories.IProfileDataService profileDataService,
    inout.Interfaces.IFeatureCollectionDataService featureCollectionDataService) : IReferentialIntegrity
{
    internal api.Repositories.IProfileDataService _profileDataService = profileDataService;
    internal inout.Interfaces.IFeatureCollectionDataService _featureCollectionDataService = featureCollectionDataService;

    public entities.Enums.CatalogueType Type => entities.Enums.CatalogueType.FeatureTypes;

    /// <summary>
    /// ImportWorker.UpdateForm runs only CascadeUpdate rules, so it passes over this one.
    /// </summary>
    public entities.Enums.ReferentialAction Action => entities.Enums.ReferentialAction.CascadeDelete;

    public List<string> CatalogueSubTypes => [];

    /// <summary>
    ///   Gets the datasets with a field that copies values from the deleted dataset.
    /// </summary>
    public async Task<List<entities.Interfaces.ICatalogueItem>> GetRelatedItems(entities.Interfaces.ICatalogueItem oldParent, entities.Interfaces.ICatalogueItem newParent, string accountId)
    {
        if (newParent is not api.Entities.KDataset featureType)
        {
            throw new ArgumentException("Catalog item is not a feature type");
        }

        List<api.Entities.FeatureType> profiles = await _profileDataService.GetProfiles(accountId, CancellationToken.None);
        // The null checks rule out fields without input or copy options before Equals is called.
        return profiles.Where(d => d.Fields.Any(ff => ff.InputOptions?.AutovalueOptions?.FeatureTypeId is not null && ff.InputOptions.AutovalueOptions.FeatureTypeId.Equals(featureType.Id)))
            .Select(d => (entities.Interfaces.ICatalogueItem)new api.Entities.KDataset(d)).ToList();
    }

    public List<string> GetRelatedSubItems(entities.Interfaces.ICatalogueItem oldParent, entities.Interfaces.ICatalogueItem newParent, entities.Interfaces.ICatalogueItem child, string subItem)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    ///   Processes a Cascading Delete: each field copying from the deleted dataset reverts to its base entry, and its dataset is saved.
    /// </summary>
    public async Task<entities.Base.ResultBase> Cascade(entities.Interfaces.ICatalogueItem oldParent, entities.Interfaces.ICatalogueItem newParent, List<entities.Interfaces.ICatalogueItem> relatedItems, string accountId)
    {
        if (newParent is not api.Entities.KDataset deletedDataset)
        {
            throw new ArgumentException("Catalog item is not a feature type");
        }

        // Starts successful with an empty message, so only failed saves change it.
        entities.Base.ResultBase result = new entities.Base.ResultBase
        {
            Success = true,
            Message = ""
        };

        // Each related item must be a KDataset, as GetRelatedItems returns, or the loop's cast
        // throws.
        foreach (api.Entities.KDataset relatedViewModel in relatedItems)
        {
            api.Entities.FeatureType featureType = relatedViewModel.GetAssociatedObject();
            featureType.Fields.Where(ff => ff.InputOptions?.AutovalueOptions?.FeatureTypeId is not null && ff.InputOptions.AutovalueOptions.FeatureTypeId.Equals(deletedDataset.Id)).ToList().ForEach(f =>
            {
                // InputOptions is non-null here because the filter above required it.
                f.InputOptions!.AutovalueOptions = null;
                // Setting the input type back to the stored data type is what makes it a plain
                // field again.
                f.InputType = f.DataType;
                if (f.ListId is not null)
                {
                    // List-backed fields are handed to the update rule's static helper together
                    // with their feature type.
                    FeatureTypesToFeatureTypesUpdateReferentialIntegrity.removeListRecurse(featureType, f);
                }
            });

            // Saved once per dataset after all its matching fields have changed; a failed save is
            // recorded and the loop carries on.
            entities.Base.SaveResult saveResult = await _featureCollectionDataService.UpdateFeatureType(accountId, featureType);
            if (!saveResult.Success)
            {
                result.Success = false;
                // Messages are appended one per line, so failures with messages A and B leave "A",
                // newline, "B", newline, with Success false.
                result.Message += saveResult.Message + "\n";
            }
        }

        return result;
    }

    public string Definition => "When a dataset used in copy value fields is deleted, those fields stop copying values from it.";
}
