/*
 * Reads an embedded resource as text, by exact full name, from the first loaded assembly that is
 * not dynamic and holds it.
 */
namespace Oblatix.ManicTime.Shared;

public static class ResourceHelper
{
    public static string GetStringResourceByFullName(string resourceName)
    {
        // Dynamic assemblies are skipped because they cannot list manifest resources.
        var assembly = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => !a.IsDynamic && a.GetManifestResourceNames().Contains(resourceName))
            ?? throw new InvalidOperationException("Resource not found: " + resourceName);
        using var stream = assembly.GetManifestResourceStream(resourceName);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
