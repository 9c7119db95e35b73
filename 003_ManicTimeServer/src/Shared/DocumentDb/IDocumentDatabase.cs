namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>A store over the document database; Configure tells it the store's document types.</summary>
public interface IDocumentDatabase
{
    void Configure();
}
