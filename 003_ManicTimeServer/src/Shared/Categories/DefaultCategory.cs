namespace Oblatix.ManicTime.Shared.Categories;

/// <summary>A productivity folder every server knows, in its place among the others ("Neutral" stands at 5).</summary>
public record DefaultCategory(string Name, int Order);
