namespace GallaTor.Domain.Authorization.StrongIds;

/// <summary>
/// Identifiant fort d'un utilisateur.
/// </summary>
/// <param name="UsrId">Numéro de l'utilisateur.</param>
public readonly record struct UserId(int UsrId);
