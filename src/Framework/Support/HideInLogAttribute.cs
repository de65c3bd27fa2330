namespace GallaTor.Logging;

/// <summary>
/// Indique qu'une propriété ne doit pas apparaître dans les logs.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class HideInLogAttribute : Attribute
{
}
