namespace GallaTor.Monitoring;

/// <summary>
/// Compteur de progression : chaque <see cref="Report"/> ajoute un pas.
/// </summary>
public sealed class TickProgress
{
	private long _ticks;

	/// <summary>
	/// Nombre de pas comptés.
	/// </summary>
	public long Ticks => Interlocked.Read(ref _ticks);

	/// <summary>
	/// Compte un pas de progression.
	/// </summary>
	public void Report() => Interlocked.Increment(ref _ticks);
}
