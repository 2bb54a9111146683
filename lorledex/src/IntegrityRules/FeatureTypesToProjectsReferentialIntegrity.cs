/*
 * Implements a cascade-delete integrity rule for datasets. When a dataset goes away, each project
 * whose map has a layer sourced from that dataset is found and has that layer removed.
 * GetRelatedItems loads the environment's projects and wraps each match in a KProject. The caller
 * then passes that list to Cascade, which edits and saves each project in turn. Both methods read
 * the dataset from newParent and throw ArgumentException when it is not a KDataset.
 */
using lorledex.api.Entities;
using lorledex.api.Repositories;
using lorledex.entities.Base;
using lorledex.entities.Enums;
using lorledex.entities.Interfaces;

namespace lorledex.IntegrityRules;

public class FeatureTypesToProjectsReferentialIntegrity : IReferentialIntegrity
{
    public FeatureTypesToProjectsReferentialIntegrity(IProfileDataService profileDataService, IProjectDataService projectDataService)
    {
        _projectDataService = projectDataService;
        _profileDataService = profileDataService;
    }

    public CatalogueType Type => CatalogueType.Dataset;
    public ReferentialAction Action => ReferentialAction.CascadeDelete;
    /// <summary>
    /// Returns a fresh empty list on each read.
    /// </summary>
    public List<string> CatalogueSubTypes => new List<string>();
    
    //Projects that contain the feature type
    public async Task<List<ICatalogueItem>> GetRelatedItems(ICatalogueItem oldParent, ICatalogueItem newParent, string envId)
    {
        var profile = newParent as KDataset;
        if (profile == null)
        {
            throw new ArgumentException($"Catalog item is not a feature type");
        }

        var task = _projectDataService.GetProjects(CancellationToken.None, envId);
        try
        {
            await Task.WhenAll(task);
            if (task.Status == TaskStatus.RanToCompletion)
            {
                var projects = new List<ICatalogueItem>();

                // A project qualifies if any layer's source FeatureTypeId equals the dataset Id
                // exactly, using an ordinal, case-sensitive comparison. A project is added once
                // even if several of its layers use the dataset. Projects without a map or layers
                // are skipped.
                task.Result
                    .Where(p => p.Map != null && p.Map.Layers != null && p.Map.Layers.Any(l =>
                        l.LayerSource != null && !string.IsNullOrEmpty(l.LayerSource.FeatureTypeId) &&
                        l.LayerSource.FeatureTypeId.Equals(profile.Id)))
                    .ToList()
                    .ForEach(p => projects.Add(new KProject(p)));

                return projects;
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

    public async Task<ResultBase> Cascade(ICatalogueItem oldParent, ICatalogueItem newParent, List<ICatalogueItem> relatedItems, string envId)
    {
        var profile = newParent as KDataset;
        if (profile == null)
        {
            throw new ArgumentException($"Catalog item is not a feature type");
        }

        var result = new ResultBase { Success = true, Message = "" };
        if (relatedItems.Count > 0)
            try
            {
                // Projects are updated one at a time, and each save is awaited before the next
                // begins. A save that reports failure is recorded and the loop goes on. A thrown
                // error stops the loop, and earlier saves stay in place. An empty list returns
                // Success true with an empty message.
                for (var i = 0; i < relatedItems.Count; i++)
                {
                    var p = relatedItems[i] as KProject;
                    //Remove layer/profile from project layers
                    p!.RemoveLayer(profile);
                       
                    //save
                    var saveResult = _projectDataService.UpdateProject(p.GetAssociatedObject(), envId);
                    //wait task
                    await Task.WhenAll(saveResult);
                    if (saveResult.Status == TaskStatus.RanToCompletion)
                    {
                        // Example: three projects, and the second save returns Success false with
                        // message M. The result ends as Success false with Message "M\n", and the
                        // third project is still saved.
                        if (!saveResult.Result.Success)
                        {
                            result.Success = false;
                            result.Message += saveResult.Result.Message + "\n";
                        }
                    }
                    else if (saveResult.Status == TaskStatus.Faulted) throw saveResult.Exception!;
                }
            }
            catch (Exception e)
            {
                throw;
            }

        return result;
    }

    public string Definition => "When a feature type is removed, it is removed from any projects containing it.";
    internal IProjectDataService _projectDataService;
    internal IProfileDataService _profileDataService;
}
