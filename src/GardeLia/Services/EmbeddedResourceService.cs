/*
 * Reads text resources compiled into the running assembly. A resource matches when its full
 * manifest name ends with the requested name, so callers can pass a short name such as
 * "index.html". GetResource and ResourceExists use the same suffix test, and GetResourceNames
 * returns the raw list.
 */
using System.Reflection;
namespace GardeLia.Services;
public class EmbeddedResourceService : IEmbeddedResourceService
{
    private readonly Assembly _assembly;
    private readonly ILogger<EmbeddedResourceService> _logger;

    public EmbeddedResourceService(ILogger<EmbeddedResourceService> logger)
    {
        _assembly = Assembly.GetExecutingAssembly();
        _logger = logger;
    }

    public string? GetResource(string resourceName)
    {
        // When several resource names share the suffix, the first one listed wins; for example,
        // asking for "index.html" also matches a name ending in "myindex.html".
        var fullName = _assembly.GetManifestResourceNames()
            .FirstOrDefault(r => r.EndsWith(resourceName));

        if (fullName == null)
        {
            _logger.LogWarning("Resource not found: {ResourceName}", resourceName);
            return null;
        }

        using var stream = _assembly.GetManifestResourceStream(fullName);
        if (stream == null)
        {
            _logger.LogWarning("Cannot open stream for: {ResourceName}", resourceName);
            return null;
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public bool ResourceExists(string resourceName)
    {
        return _assembly.GetManifestResourceNames()
            .Any(r => r.EndsWith(resourceName));
    }

    public string[] GetResourceNames()
    {
        return _assembly.GetManifestResourceNames();
    }
}
