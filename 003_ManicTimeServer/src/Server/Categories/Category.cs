namespace Oblatix.ManicTime.Server.Categories;

/// <summary>A server folder: a named set of applications, documents or other groups, such as a productivity level.</summary>
public record Category(int CategoryId, string Name, CategoryGroup[] Groups)
{
    public Category SetName(string name) => this with { Name = name };
}
