namespace SolviTra.Core.Image;

/// <summary>
/// Base of the image operation services; it declares no member of its own.
/// </summary>
public interface IMatrixOperationService
{
}
