/*
 * Declares lookup of resources by name: fetching one as a string, testing whether one exists, and
 * listing all names.
 */
namespace GardeLia.Services
{
    public interface IEmbeddedResourceService
    {
        string GetResource(string resourceName);
        bool ResourceExists(string resourceName);
        string[] GetResourceNames();
    }
}
