namespace lorledex.IntegrityRules;

/// <summary>
///   This referential integrity rule handles the case where a parent dataset with a copy value field has been changed and the field affected should now be updated.
/// </summary>
public class FeatureTypesToFeatureTypesUpdateReferentialIntegrity(api.Repositories.IProfileDataService profileDataService,
    inout.Interfaces.IFeatureCollectionDataService featureCollectionDataService) : IReferentialIntegrity
{
    internal api.Repositories.IProfileDataService _profileDataService = profileDataService;
    internal inout.Interfaces.IFeatureCollectionDataService _featureCollectionDataService = featureCollectionDataService;

    /// <summary>
    ///   Gets the type of the catalogue item this rule is for.
    /// </summary>
    /// <value>
    ///   The type.
    /// </value>
    public entities.Enums.CatalogueType Type
    {
        get
        {
            return entities.Enums.CatalogueType.FeatureTypes;
        }
    }

    /// <summary>
    ///   Gets the actions this rule is for.
    /// </summary>
    /// <value>
    ///   The action.
    /// </value>
    public entities.Enums.ReferentialAction Action
    {
        get
        {
            return entities.Enums.ReferentialAction.CascadeUpdate;
        }
    }

    /// <summary>
    /// Gets a list of catalogue sub types this rule is for.
    /// </summary>
    /// <value>
    /// The catalogue sub types.
    /// </value>
    public List<string> CatalogueSubTypes
    {
        get
        {
            // An empty list places no restriction on catalogue sub types.
            return [];
        }
    }

    /// <summary>
    ///   Gets the related items that need to be updated.
    /// </summary>
    /// <param name="oldParent">The old parent.</param>
    /// <param name="newParent">The new parent</param>
    /// <param name="accountId">The user account id</param>
    /// <returns>
    ///   A list of related items
    /// </returns>
    /// <exception cref="ArgumentException">Catalog item is not a feature type</exception>
    public async Task<List<entities.Interfaces.ICatalogueItem>> GetRelatedItems(entities.Interfaces.ICatalogueItem oldParent, entities.Interfaces.ICatalogueItem newParent, string accountId)
    {
        if (newParent is not api.Entities.KDataset featureType)
        {
            throw new ArgumentException("Catalog item is not a feature type");
        }

        Task<List<api.Entities.FeatureType>> profileResult = _profileDataService.GetProfiles(accountId, CancellationToken.None);

        try
        {
            // Awaiting rethrows a faulted task's first exception, so the Faulted branch below is
            // reached only if the await does not throw.
            await Task.WhenAll([profileResult]);
            if (profileResult.Status == TaskStatus.RanToCompletion)
            {
                List<entities.Interfaces.ICatalogueItem> featureTypes = [];
                // A profile is related when at least one of its fields copies values from this
                // dataset; profiles without input or autovalue options never match.
                profileResult.Result.Where(d => d.Fields.Any(ff => ff.InputOptions is not null && ff.InputOptions.AutovalueOptions is not null && ff.InputOptions.AutovalueOptions.FeatureTypeId is not null && ff.InputOptions.AutovalueOptions.FeatureTypeId.Equals(featureType.Id))).ToList().ForEach(d =>
                {
                    // Each match is wrapped as a KDataset because Cascade casts every related item
                    // to KDataset.
                    featureTypes.Add(new api.Entities.KDataset(d));
                });
                return featureTypes;
            }
            else if (profileResult.Status == TaskStatus.Faulted)
            {
                throw profileResult.Exception!;
            }
        }
        catch (Exception)
        {
            throw;
        }

        // Not reached in practice: the await above throws unless the profile task ran to completion.
        return null!;
    }

    public List<string> GetRelatedSubItems(entities.Interfaces.ICatalogueItem oldParent, entities.Interfaces.ICatalogueItem newParent, entities.Interfaces.ICatalogueItem child, string subItem)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    ///   Processes a Cascading Update
    /// </summary>
    /// <param name="oldParent">The parent item before the update</param>
    /// <param name="newParent">The patent after the update</param>
    /// <param name="relatedItems">The related items.</param>
    /// <param name="accountId">The acccount id.</param>
    /// <returns>
    ///   A result object
    /// </returns>
    public async Task<entities.Base.ResultBase> Cascade(entities.Interfaces.ICatalogueItem oldParent, entities.Interfaces.ICatalogueItem newParent, List<entities.Interfaces.ICatalogueItem> relatedItems, string accountId)
    {
        if (newParent is not api.Entities.KDataset newDataset)
        {
            throw new ArgumentException("Catalog item is not a feature type");
        }

        // The fields of the changed dataset are the source that dependent copy value fields are
        // compared against and aligned with.
        api.Entities.FeatureType newFeatureType = newDataset.GetAssociatedObject();
        entities.Base.ResultBase result = new entities.Base.ResultBase
        {
            Success = true,
            Message = ""
        };

        if (relatedItems.Count > 0)
        {
            try
            {
                for (int i = 0; i < relatedItems.Count; i++)
                {
                    api.Entities.KDataset relatedViewModel = (api.Entities.KDataset)relatedItems[i];
                    api.Entities.FeatureType featureType = relatedViewModel.GetAssociatedObject();

                    bool changed = false;
                    // Only fields that copy from this dataset are touched; other fields of the
                    // related profile keep their state.
                    featureType.Fields.Where(ff => ff.InputOptions is not null && ff.InputOptions.AutovalueOptions is not null && ff.InputOptions.AutovalueOptions.FeatureTypeId is not null && ff.InputOptions.AutovalueOptions.FeatureTypeId.Equals(newFeatureType.Id)).ToList().ForEach(f =>
                    {

                        // if the field is not in the parent item it needs to be converted back,
                        // otherwise update it where its type, precision, width or list differ
                        if (newFeatureType.Fields.Any(pf => pf.Id.Equals(f.InputOptions!.AutovalueOptions!.FieldId)))
                        {
                            api.Entities.Field newField = newFeatureType.Fields.First(pf => pf.Id.Equals(f.InputOptions!.AutovalueOptions!.FieldId));
                            // A field is rewritten only when type, precision, width or list
                            // differ, so an unchanged dependent is neither saved nor recursed
                            // into.
                            if (f.DataType != newField.DataType || f.DataTypePrecision != newField.DataTypePrecision || f.DataTypeWidth != newField.DataTypeWidth || f.ListId != newField.ListId)
                            {
                                f.DataType = newField.DataType;
                                f.DataTypePrecision = newField.DataTypePrecision;
                                f.DataTypeWidth = newField.DataTypeWidth;

                                // The old list and its child rules are removed before the new
                                // ListId is assigned, because removeListRecurse sets ListId to
                                // null and also resets InputType to the data type.
                                if (f.ListId is not null)
                                {
                                    removeListRecurse(featureType, f);
                                }

                                f.ListId = newField.ListId;
                                changed = true;
                            }
                        }
                        else
                        {
                            // revert back to base entry
                            f.InputOptions!.AutovalueOptions = null;
                            // With the source field gone, the field stops copying and its input
                            // falls back to its own data type.
                            f.InputType = f.DataType;

                            if (f.ListId is not null)
                            {
                                removeListRecurse(featureType, f);
                            }

                            changed = true;
                        }
                    });

                    // Saving and recursing happen once per related profile, after all of its
                    // fields are processed, and only if one of them changed.
                    if (changed)
                    {
                        // try to save the update
                        Task<entities.Base.SaveResult> saveResult = _featureCollectionDataService.UpdateFeatureType(accountId, featureType);
                        await Task.WhenAll([saveResult]);
                        if (saveResult.Status == TaskStatus.RanToCompletion)
                        {
                            if (!saveResult.Result.Success)
                            {
                                result.Success = false;
                                // Save failures are collected into the message and processing
                                // continues with the next profile instead of stopping.
                                result.Message += saveResult.Result.Message + "\n";
                            }
                        }
                        else if (saveResult.Status == TaskStatus.Faulted)
                        {
                            throw saveResult.Exception!;
                        }

                        //recurse
                        Task<entities.Base.ResultBase> recurseResult = Recurse(relatedViewModel, relatedViewModel, accountId);
                        await Task.WhenAll([recurseResult]);
                        if (recurseResult.Status == TaskStatus.RanToCompletion)
                        {
                            if (!recurseResult.Result.Success)
                            {
                                result.Success = false;
                                result.Message += recurseResult.Result.Message + "\n";
                            }
                        }
                        else if (recurseResult.Status == TaskStatus.Faulted)
                        {
                            throw recurseResult.Exception!;
                        }
                    }

                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        return result;
    }

    /// <summary>
    /// Clears a field's list and, depth first, every field that a "list_id" rule makes dependent on
    /// it. For example, if rule R1 targets B from A and R2 targets C from B, clearing A removes R1,
    /// clears B, removes R2 and clears C.
    /// </summary>
    internal static void removeListRecurse(api.Entities.FeatureType featureType, api.Entities.Field f)
    {
        List<api.Entities.Field> childFields = [];
        List<api.Entities.FieldRule> removeRules = [];
        f.ListId = null;
        f.ListParent = null;
        f.InputType = f.DataType;
        if (featureType.Rules is not null && featureType.Rules.Count > 0)
        {
            for (int rin = 0; rin < featureType.Rules.Count; rin++)
            {
                // A rule counts only when it changes "list_id", is driven by this field and
                // targets a field that exists; rules pointing to missing fields are left in place.
                if (featureType.Rules[rin].ChangeProperty.Equals("list_id") && featureType.Rules[rin].FieldId is not null && featureType.Rules[rin].FieldId!.Equals(f.Id) && featureType.Fields.Any(ff => ff.Id.Equals(featureType.Rules[rin].TargetId)))
                {
                    childFields.Add(featureType.Fields.First(ff => ff.Id.Equals(featureType.Rules[rin].TargetId)));
                    removeRules.Add(featureType.Rules[rin]);
                }
            }
        }

        // Matching rules are removed after the scan so that the indexed loop above is not shifted
        // while it runs.
        removeRules.ForEach(r =>
        {
            featureType.Rules!.Remove(r);
        });

        // Children are cleared after their rules are removed, so the recursive calls do not find
        // the same rules again.
        for (int i = 0; i < childFields.Count; i++)
        {
            removeListRecurse(featureType, childFields[i]);
        }
    }

    /// <summary>
    ///  Tail recurse the function
    /// </summary>
    /// <param name="oldParent">The old parent</param>
    /// <param name="newParent">The new parent</param>
    /// <param name="accountId">The account id</param>
    /// <returns>A resultbase object</returns>
    private async Task<entities.Base.ResultBase> Recurse(entities.Interfaces.ICatalogueItem oldParent, entities.Interfaces.ICatalogueItem newParent, string accountId)
    {
        entities.Base.ResultBase result = new entities.Base.ResultBase
        {
            Success = true,
            Message = ""
        };

        // The same item is passed as old and new parent, since GetRelatedItems and Cascade only
        // read the new one.
        Task<List<entities.Interfaces.ICatalogueItem>> relatedItemsResult = GetRelatedItems(oldParent, newParent, accountId);
        await Task.WhenAll([relatedItemsResult]);
        if (relatedItemsResult.Status == TaskStatus.RanToCompletion)
        {
            Task<entities.Base.ResultBase> cascadeResult = Cascade(oldParent, newParent, relatedItemsResult.Result, accountId);
            await Task.WhenAll([cascadeResult]);
            if (cascadeResult.Status == TaskStatus.RanToCompletion)
            {
                if (!cascadeResult.Result.Success)
                {
                    result.Success = false;
                    result.Message += cascadeResult.Result.Message + "\n";
                }
            }
            else if (cascadeResult.Status == TaskStatus.Faulted)
            {
                throw cascadeResult.Exception!;
            }
        }
        else if (relatedItemsResult.Status == TaskStatus.Faulted)
        {
            throw relatedItemsResult.Exception!;
        }

        return result;
    }

    /// <summary>
    ///   Gets the definition.
    /// </summary>
    /// <value>
    ///   The definition.
    /// </value>
    public string Definition
    {
        get
        {
            return
                "When a dataset is used in copy value fields and the parent field changes the child dataset needs to have the copy value field updated.";
        }
    }
}
