namespace GallaTor.Monitoring;

/// <summary>
/// Compteur de progression : chaque <see cref="Report"/> ajoute un pas et prévient les abonnés.
/// </summary>
public sealed class TickProgress
{
	private long _ticks;

	/// <summary>
	/// Levé à chaque pas, avec le nombre de pas comptés.
	/// </summary>
	public event EventHandler<long>? Ticked;

	/// <summary>
	/// Nombre de pas comptés.
	/// </summary>
	public long Ticks => Interlocked.Read(ref _ticks);

	/// <summary>
	/// Compte un pas de progression.
	/// </summary>
	public void Report()
	{
		long ticks = Interlocked.Increment(ref _ticks);
		Ticked?.Invoke(this, ticks);
	}
}
