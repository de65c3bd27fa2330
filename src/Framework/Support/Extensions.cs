using System.Globalization;
using System.Text.RegularExpressions;

namespace GallaTor.Extensions;

/// <summary>
/// Extensions de mise en forme des chaînes et des nombres.
/// </summary>
public static partial class FormatExtensions
{
	/// <summary>
	/// <see cref="string.Format(IFormatProvider, string, object[])"/> dans la culture courante.
	/// </summary>
	public static string ToFormat(this string format, params object?[] args) => string.Format(CultureInfo.CurrentCulture, format, args);

	/// <summary>
	/// <see cref="string.Format(IFormatProvider, string, object[])"/> dans la culture invariante.
	/// </summary>
	public static string ToFormatInvariant(this string format, params object?[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

	/// <summary>
	/// Met le texte sur une ligne : chaque suite de blancs devient une espace, sans blancs aux extrémités.
	/// </summary>
	public static string Flatten(this string text) => Whitespaces().Replace(text ?? string.Empty, " ").Trim();

	/// <summary>
	/// Nombre avec séparateurs de milliers et <paramref name="decimals"/> décimales, dans la culture courante.
	/// </summary>
	public static string ToNumberString(this float value, int decimals = 2) => value.ToString("N" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.CurrentCulture);

	/// <summary>
	/// Nombre mis en forme selon <paramref name="format"/>, dans la culture courante.
	/// </summary>
	public static string ToCustomString(this float value, string format) => value.ToString(format, CultureInfo.CurrentCulture);

	[GeneratedRegex(@"\s+")]
	private static partial Regex Whitespaces();
}
