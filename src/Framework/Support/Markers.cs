namespace GallaTor.Hosting;

/// <summary>
/// Marque une classe de paramètres de l'application.
/// </summary>
public interface IApplicationSettings
{
}
